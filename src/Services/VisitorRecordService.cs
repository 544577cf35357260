/*
 * Records that a user visited a location, optionally within a game, and skips repeats. AddRecord
 * looks the user up by id, checks existing records by that user's cookie id, and saves a new row
 * only when no matching record exists.
 */
using HollywoodQuizServer.Models;
using System.Linq;

namespace HollywoodQuizServer.Services
{
    public class VisitorRecordService
    {

        private readonly HollywoodQuizContext _context;

        public VisitorRecordService(HollywoodQuizContext context)
        {
            this._context = context;
        }

        public void AddRecord(int userId, VisitorLocation location, int? gameId = null)
        {
            var user = _context.User.Where(t => t.Id == userId).FirstOrDefault();

            // An unknown user id adds nothing and raises no error.
            if (user == null)
            {
                // No user
            }
            else
            {

                if (gameId.HasValue)
                {
                    // When a game id is given, only one record is kept per cookie, location and
                    // game.
                    VisitorRecords hasRecord = _context.VisitorRecord.Where(t => t.CookieId == user.CookieId).Where(t => t.VisitorLocation == location).Where(t => t.GameId == gameId).FirstOrDefault();
                    if (hasRecord != null)
                    {
                        return;
                    }
                }

                if (location == VisitorLocation.VisitorChat)
                {
                    // Only one chat record is kept per cookie, whatever the game: a chat visit in
                    // game 5 blocks a later chat record for game 6.
                    VisitorRecords hasChatRecord = _context.VisitorRecord.Where(t => t.CookieId == user.CookieId).Where(t => t.VisitorLocation == VisitorLocation.VisitorChat).FirstOrDefault();
                    if (hasChatRecord != null)
                    {
                        return;
                    }
                }
                
                
                // Without a game id and outside chat, no duplicate check runs, so each call adds a
                // row.
                VisitorRecords record = new VisitorRecords
                {
                    UserId = user?.Id,
                    CookieId = user?.CookieId,
                    VisitorLocation = location,
                    GameId = gameId
                };

                this._context.VisitorRecord.Add(record);

                this._context.SaveChanges();
            }
        }
    }
}
