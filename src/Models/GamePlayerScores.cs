/*
 * Stores one scoring record for a game player, linked through GamePlayerId, with the question
 * cursor, the player's answer and the correct answer, recorded and maximum question times, a note
 * and a score type that defaults to Regular.
 */
using System;

namespace HollywoodQuizServer.Models
{
    public class GamePlayerScores
    {
        public int Id { get; set; }

        public int GamePlayerId { get; set; }
        public GamePlayers GamePlayer { get; set; }

        public int Score { get; set; }
        public int RecordedTime { get; set; }
        public int MaxQuestionTime { get; set; }

        public int QuestionCursor { get; set; }

        public string PlayerAnswer { get; set; }
        public string CorrectAnswer { get; set; }

        public string Note { get; set; }

        public GamePlayerScoreType Type { get; set; } = GamePlayerScoreType.Regular;
    }
}
