/*
 * Holds game tuning values; Startup binds them from configuration and passes them to
 * EntrySocketLogics.Initialize.
 */
namespace HollywoodQuizServer.Sockets
{
    public class GameConfig
    {
        public int MaxGameStartTime { get; set; }
        public int MaxQuestionDisplayTime { get; set; }
        public int MaxPlayerCountToStartGame { get; set; }
        public int QuestionsPerGame { get; set; }
    }
}
