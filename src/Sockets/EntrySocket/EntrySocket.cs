/*
 * A SignalR hub that browsers use to register, join the next game and get lobby updates. Each
 * method only hands the connection id to the shared EntrySocketLogics singleton, along with the
 * cookie id for registration or, for a join, the user id from the caller's claims. A join is
 * logged as a game-entry visit once the player is assigned. GameTime is the payload of the
 * countdown that the singleton broadcasts every second.
 */
using HollywoodQuizServer.Extensions;
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using System.Threading.Tasks;

namespace HollywoodQuizServer.Sockets.EntrySocket
{
    public class EntrySocket : Hub
    {
        private VisitorRecordService _visitorRecord;

        public EntrySocket(VisitorRecordService visitorRecord)
        {
            _visitorRecord = visitorRecord;
        }

        /// <summary>
        /// Joining needs an authenticated caller, because the user id is read from its claims.
        /// </summary>
        [Authorize]
        public async Task AssignedToNextGame()
        {
            var userId = Context.User.GetUserId();
            // Until EntrySocketLogics.Initialize has run, Instant is null and this call throws.
            await EntrySocketLogics.Instant.AssignPlayerToNextGame(Context.ConnectionId, userId);
            _visitorRecord.AddRecord(userId, VisitorLocation.EnterGame);
        }

        public override async Task OnConnectedAsync()
        {
            // Every new connection makes all clients receive a fresh PlayerConnect count and
            // jackpot.
            await EntrySocketLogics.Instant.OnPlayerConnect();
        }

        /// <summary>
        /// Unique id for each playser for calculate users count. every user is created with a unique id inside localstorage specified by the broswer.
        /// </summary>
        public async Task RegisterUser(string uniqueBrowserCookieId)
        {
            // The user is found or created by the browser id, and an AuthResult token is sent back
            // to this connection only.
            await EntrySocketLogics.Instant.CreateUserIfNotAsync(Context.ConnectionId, uniqueBrowserCookieId);
        }
    }

    public class GameTime
    {
        public int Now { get; set; }
        public int TotalPlayers { get; internal set; }
        public decimal TotalJackpot { get; internal set; }
    }
}
