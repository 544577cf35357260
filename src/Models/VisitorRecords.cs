/*
 * Stores one visit by a user's cookie to a location, optionally within a game.
 */
using System;

namespace HollywoodQuizServer.Models
{
    public class VisitorRecords
    {
        public int Id { get; set; }

        public DateTime Date { get; set; }

        public Users User { get; set; }
        public int? UserId { get; set; }
        public string CookieId { get; set; }

        public VisitorLocation VisitorLocation { get; set; }

        public Games Game { get; set; }
        public int? GameId { get; set; }

        public VisitorRecords()
        {
            // New records get the current UTC time; Entity Framework replaces it with the stored
            // value when loading.
            Date = DateTime.UtcNow;
        }
    }
}
