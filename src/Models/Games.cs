/*
 * Stores a game's state, start and end times, jackpot and current question cursor with its
 * players; the constructor supplies an empty player list so players can be added without a null
 * check.
 */
using System;
using System.Collections.Generic;

namespace HollywoodQuizServer.Models
{
    public class Games
    {
        public int Id { get; set; }
        public GameStateType GameState { get; set;}
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public virtual List<GamePlayers> GamePlayers { get; set; }
        public decimal Jackpot { get; set; }
        public int QuestionCursor { get; set; }

        public Games() {
            this.GamePlayers = new List<GamePlayers>();
        }
    }
}
