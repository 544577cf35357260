/*
 * Player entry with name, position and score; PlayerScore can be set only within this assembly.
 */
namespace HollywoodQuizServer.Dto
{
    public class GamePlayersDto
    {
        public int GamePlayerId { get; set; }
        public string PlayerName { get; set; }
        public int GamePosition { get; set; }
        public int PlayerScore { get; internal set; }

    }
}
