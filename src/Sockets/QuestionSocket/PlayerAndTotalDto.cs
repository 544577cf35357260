/*
 * Small data holders: one pairs a game player with a total, the other pairs a name with a score.
 */
using HollywoodQuizServer.Models;

namespace HollywoodQuizServer.Sockets.QuestionSocket
{
    class PlayersAndTotalDto
    {
        internal int total;
        internal GamePlayers player;
    }

    public class TopPlayerDto
    {
        public string Name { get; set; }
        public int Score { get; set; }
    }
}
