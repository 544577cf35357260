/*
 * Runs the lobby before each quiz game. A singleton counts down once per second, gathers joining
 * players into the current Games record and, when the count reaches zero, either starts the game
 * on the question hub or cancels it. Initialize must be called once; it resolves both hub contexts
 * and then awaits an endless loop. The countdown, config and current game are static state shared
 * by the loop and by hub calls. _joinLock keeps joins apart from the rollover, so no player is
 * added to a game that is being closed. Players also get their session tokens here.
 */
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using HollywoodQuizServer.Sockets.EntrySocket;
using HollywoodQuizServer.Sockets.QuestionSocket;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HollywoodQuizServer.Sockets
{
    public class EntrySocketLogics
    {
        /// <summary>
        /// Stays null until Initialize runs, so hub calls that arrive earlier throw.
        /// </summary>
        public static EntrySocketLogics Instant { get; private set; } = null;
        private static GameConfig _gameConfig;
        /// <summary>
        /// Holds the seconds left. It starts at zero, so the loop's first pass goes straight to
        /// rollover with the first, empty game.
        /// </summary>
        private static int _elapsedTime;
        /// <summary>
        /// This first game has no StartTime, unlike those made by CreateNewSession.
        /// </summary>
        private static Games _currentGame = new Games { GameState = GameStateType.Current };
        private static readonly SemaphoreSlim _joinLock = new SemaphoreSlim(1, 1);

        private IHubContext<EntrySocket.EntrySocket> _entrySocket;
        private IHubContext<QuestionSocket.QuestionSocket> _questionSocket;

        private EntrySocketLogics() { }

        public static async Task Initialize(IServiceProvider provider, GameConfig gameConfig)
        {
            // A second call throws instead of starting a second loop.
            if (Instant == null)
            {
                _gameConfig = gameConfig;
                Instant = new EntrySocketLogics
                {
                    _entrySocket = provider.GetService<IHubContext<EntrySocket.EntrySocket>>(),
                    _questionSocket = provider.GetService<IHubContext<QuestionSocket.QuestionSocket>>()
                };
                // The loop never exits normally, so the returned task finishes only if the loop
                // throws.
                await Instant.LoopAsync();
            }
            else
            {
                throw new Exception("Singleton violated!");
            }
        }

        public async Task OnPlayerConnect() => await NotifyPlayerConnect();

        private async Task LoopAsync()
        {
            while (true)
            {
                // GAME END
                if (_elapsedTime <= 0)
                {
                    // joins wait until the closing game is handed on and a new one is open
                    await _joinLock.WaitAsync();
                    // The finally block frees the lock even when a database write or a send fails.
                    // That exception is not caught, so it ends the loop.
                    try
                    {
                        // reset timer
                        _elapsedTime = _gameConfig.MaxGameStartTime;
                        // game start
                        if (_currentGame.GamePlayers.Count >= _gameConfig.MaxPlayerCountToStartGame)
                        {
                            // set new session records
                            await ChangeCurrentSessionState();
                            // The state is saved before the game logic is built, and that logic
                            // then takes players by the saved game id.
                            await NotifyGameStart();
                        }
                        else
                        {
                            await RefundPlayer();
                            await NotifyGameCancel();
                        }
                        // game end
                        CreateNewSession();
                        // Clients see the fresh, empty session, with 0 players and a 0 jackpot.
                        await NotifyPlayerConnect();
                    }
                    finally
                    {
                        _joinLock.Release();
                    }
                }
                else
                {
                    // Worked example with MaxGameStartTime 30: the rollover pass sends 30, then
                    // the passes send 29 down to 0, and the next pass rolls over, so one cycle is
                    // 31 passes of about a second each.
                    _elapsedTime--;
                }
                // This broadcast runs outside the lock, so a join can change the count while the
                // payload is built.
                await _entrySocket.Clients.All
                    .SendAsync("NextGameStartTime",
                        new GameTime
                        {
                            Now = _elapsedTime,
                            TotalPlayers = _currentGame.GamePlayers.Count,
                            TotalJackpot = CalculateJackpot()
                        });
                await Task.Delay(TimeSpanService.OneSecond);
            }
        }

        private async Task NotifyGameCancel()
        {
            // Players are reached by the connection id they had when they joined.
            var connectedPlayers = _currentGame.GamePlayers.Select(t => t.LastSocketId).ToList();
            await _entrySocket.Clients.Clients(connectedPlayers).SendAsync("GameCanceled");
        }

        private async Task RefundPlayer()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// lets add the connection id for current game and subscribe for game socket
        /// </summary>
        public async Task AssignPlayerToNextGame(string connectionId, int userID)
        {
            // With Id 0, EF Core's Update treats the row as new and fills in the generated key on
            // save, and the token below reads that key.
            var playerGame = new GamePlayers
            {
                Id = 0,
                LastSocketId = connectionId,
                UserId = userID
            };
            // Serialises this add against other joins and against the rollover swapping
            // _currentGame.
            await _joinLock.WaitAsync();
            try
            {
                _currentGame.GamePlayers.Add(playerGame);
                _currentGame.Jackpot = CalculateJackpot();
                HollywoodQuizContext context = DatabaseContextPoolService.GetContext();
                // Update attaches the whole game graph, so the first save after a rollover inserts
                // the new game along with its player.
                context.Game.Update(_currentGame);
                context.SaveChanges();
            }
            finally
            {
                _joinLock.Release();
            }
            // These sends happen after the lock is released.
            await _entrySocket.Clients.Client(connectionId).SendAsync("AssignedToNextGame"); // enable game button & disable waiting icon

            // issue token and send it to user
            string jwt = HelperMethodService.CreateSessionToken(playerGame.Id.ToString(), userID.ToString(), UserRoles.Player);
            await _entrySocket.Clients.Client(connectionId).SendAsync("AuthResult", jwt);

            // send notification for all connected players about new player
            await NotifyPlayerConnect();
        }

        /// <summary>
        /// The jackpot is 0.9 per player, computed as a double and then converted. For example, 3
        /// players gives 2.7.
        /// </summary>
        private decimal CalculateJackpot()
        {
            return Convert.ToDecimal(_currentGame.GamePlayers.Count * 0.9);
        }

        // send notification for all connected players about new player
        private async Task NotifyPlayerConnect()
        {
            await _entrySocket.Clients.All.SendAsync("PlayerConnect", new PlayerJackpot { TotalPlayers = _currentGame.GamePlayers.Count, TotalJackpot = CalculateJackpot() });
        }

        private async Task NotifyGameStart()
        {
            var playerConnectionIds = _currentGame.GamePlayers.Select(t => t.LastSocketId).ToList();

            // The starting game is built on the question hub and loads its players by the id of
            // the game just saved.
            GameLogic game = await GameLogic.InitGame(_questionSocket, _gameConfig);
            game.AddPlayers(_currentGame.Id);

            await _entrySocket.Clients.Clients(playerConnectionIds).SendAsync("StartGame");
        }

        private async Task ChangeCurrentSessionState()
        {
            _currentGame.GameState = GameStateType.PendingInitData;
            HollywoodQuizContext context = DatabaseContextPoolService.GetContext();
            context.Update(_currentGame);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Only the static reference is replaced; the closed game object is left to any code that
        /// still holds it.
        /// </summary>
        private void CreateNewSession() => _currentGame = new Games { StartTime = DateTime.UtcNow, GameState = GameStateType.Current };

        internal async Task<Users> CreateUserIfNotAsync(string connectionId, string cookieId)
        {
            HollywoodQuizContext context = DatabaseContextPoolService.GetContext();
            // Takes the first user whose CookieId matches, and creates one only when none matches.
            var exittUser = context.User.Where(t => t.CookieId == cookieId).FirstOrDefault();
            if (exittUser == null)
            {
                exittUser = new Users
                {
                    CookieId = cookieId
                };
                context.User.Add(exittUser);
                context.SaveChanges();
            }
            // issue token and send it to user
            string jwt = HelperMethodService.CreateSessionToken("0", exittUser.Id.ToString(), UserRoles.Player);
            await _entrySocket.Clients.Client(connectionId).SendAsync("AuthResult", jwt);
            return exittUser;
        }
    }

    /// <summary>
    /// The payload of PlayerConnect broadcasts.
    /// </summary>
    public class PlayerJackpot
    {
        public int TotalPlayers { get; set; }
        public decimal TotalJackpot { get; set; }
    }
}
