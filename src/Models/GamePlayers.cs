/*
 * Links a game to a user, or to no user because UserId is nullable, and holds that player's score
 * rows, last socket id and winnings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using HollywoodQuizServer.Sockets.QuestionSocket.PlayerLogic;

namespace HollywoodQuizServer.Models
{
    public class GamePlayers
    {
        public int Id { get; set; }
        public Games Game { get; set; }
        public int GameId { get; set; }
        public List<GamePlayerScores> GamePlayerScores { get; set; }
        public string LastSocketId { get; set; }

        public decimal WonPrice { get; set; }
        public WonTierType WonTier { get; set; }
        public string WonNote { get; set; }

        public Users User { get; set; }
        public int? UserId { get; set; }

        /// <summary>
        /// NotMapped keeps PlayerLogic out of the database, so it lives only on this in-memory
        /// instance and is null on entities freshly loaded by Entity Framework.
        /// </summary>
        [NotMapped]
        public PlayerLogic PlayerLogic { get; set; }

        public GamePlayers()
        {
            this.GamePlayerScores = new List<GamePlayerScores>();
        }

    }
}
