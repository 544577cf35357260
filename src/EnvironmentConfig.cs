/*
 * Holds the database connection string and game settings that Startup reads from configuration.
 */
using HollywoodQuizServer.Sockets;

namespace HollywoodQuizServer
{
    public class EnvironmentConfig
    {
        public string ConnectionString { get; set; }
        public GameConfig GameConfig { get; set; }
    }
}
