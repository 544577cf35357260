/*
 * A SignalR hub, open only to authorized users, that passes each client call to the GameLogic
 * holding the caller, found by the player id in the caller's claims. When no pooled game holds
 * that player, calls do nothing, except CheckGameStatus, which replies NoGameFound. Connecting
 * joins the game's group and records an in-game visit; disconnecting records a disconnected visit.
 */
using System;
using System.Threading.Tasks;
using HollywoodQuizServer.Extensions;
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace HollywoodQuizServer.Sockets.QuestionSocket
{
    [Authorize]
    public class QuestionSocket: Hub
    {
        private VisitorRecordService _visitorRecord;
        public QuestionSocket(VisitorRecordService visitorRecord)
        {
            _visitorRecord = visitorRecord;
        }

        public override async Task OnConnectedAsync()
        {
            // A player whose game is not yet pooled, or has already ended, joins no group and does
            // not count toward the early start.
            var gameLogic = GameLogic.GetInstantByPlayer(Context.User.GetPlayerId());
            if (gameLogic != null)
            {
                await gameLogic.AssignPlayerToGroup(Context, Groups);
                _visitorRecord.AddRecord(Context.User.GetUserId(), VisitorLocation.InGame, gameLogic.Game.Id);
            }

        }

        /// <summary>
        /// Records the visit only; the game's connection count and group membership stay as they
        /// are.
        /// </summary>
        public async override Task OnDisconnectedAsync(Exception exception)
        {
            await Task.CompletedTask;
            var gameLogic = GameLogic.GetInstantByPlayer(Context.User.GetPlayerId());
            if (gameLogic != null)
            {
                _visitorRecord.AddRecord(Context.User.GetUserId(), VisitorLocation.InGameDisconnected, gameLogic.Game.Id);
            }
        }

        /// <summary>
        /// An answer from a player with no live game is dropped.
        /// </summary>
        public async Task PlayerSendAnswer(string answer)
        {
            var gameLogic = GameLogic.GetInstantByPlayer(Context.User.GetPlayerId());
            if (gameLogic != null)
            {
                await gameLogic.PlayerSendAnswer(Context.User.GetPlayerId(), answer);
            }
        }

        public async Task CheckGameStatus()
        {
            var game = GameLogic.GetInstantByPlayer(Context.User.GetPlayerId());
            if (game != null)
            {
                await Clients.Caller.SendAsync("GameInProgress");
            }
            else
            {
                await Clients.Caller.SendAsync("NoGameFound");
            }
        }

        /// <summary>
        /// Each call repeats the start check and queues another 10-second fallback.
        /// </summary>
        public async Task RequestToStartGame()
        {
            var game = GameLogic.GetInstantByPlayer(Context.User.GetPlayerId());
            if (game != null)
            {
                await game.PrepareToStartGame();
            }
        }

        public async Task GetMyPlayerId()
        {
            var game = GameLogic.GetInstantByPlayer(Context.User.GetPlayerId());
            if(game != null)
            {
                await game.MyPlayerId(Context);
            }
        }

        /// <summary>
        /// Passes the connection id so that the JokerStatus reply goes only to this connection.
        /// </summary>
        public async Task JokerPlay()
        {
            var game = GameLogic.GetInstantByPlayer(Context.User.GetPlayerId());
            if (game != null)
            {
                await game.JokerPlay(Context.User.GetPlayerId(), Context.ConnectionId);
            }
        }
    }
}
