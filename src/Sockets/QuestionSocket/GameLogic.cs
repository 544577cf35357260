/*
 * Runs one live quiz round per instance and keeps every running instance in a static pool that the
 * hub searches by player id. InitGame creates an instance and adds it to the pool. AddPlayers then
 * loads the game row with its players and scores and gives each player a PlayerLogic, and each
 * connecting client is counted and added to a SignalR group named after the game id. Once all
 * players are connected, or 10 seconds after a start request, LoopAsync takes each question
 * through a fixed sequence: standings, timer, question, answer options, a per-second countdown,
 * scoring and reveal. After the last question GameEnd splits the jackpot into tiers, sends each
 * player a final result and saves the players. Answers and jokers arrive from hub calls on other
 * threads and read the cursor, timer and correct answer that the loop writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HollywoodQuizServer.Dto;
using HollywoodQuizServer.Extensions;
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using HollywoodQuizServer.Sockets.QuestionSocket.PlayerLogic;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using PlayerFinalScoreType = HollywoodQuizServer.Sockets.QuestionSocket.PlayerLogic.PlayerFinalScoreType;

namespace HollywoodQuizServer.Sockets.QuestionSocket
{
    public class GameLogic
    {
        /// <summary>
        /// Shared by every hub connection and every game loop, so every add, remove and search
        /// holds its lock.
        /// </summary>
        private static readonly List<GameLogic> InstancePool = new List<GameLogic>();
        /// <summary>
        /// Supplies question ids, question text, answer options and correct answers, and receives
        /// the answer counts for each question; each game has its own.
        /// </summary>
        private readonly MarshalAPI _marshal = new MarshalAPI();
        private bool _isLoopInitialized;
        /// <summary>
        /// Static, so each InitGame call replaces the settings that every pooled game reads,
        /// including question count and display time.
        /// </summary>
        private static GameConfig _gameConfig;
        /// <summary>
        /// _marshalId is the current question's id, _questionCursor its zero-based index,
        /// _questionTimeLeft counts down from MaxQuestionDisplayTime to 0 for each question, and
        /// _correctAnswer holds the value fetched for the current question.
        /// </summary>
        private int _marshalId = 0;
        private int _questionCursor = 0;
        private int _questionTimeLeft = 0;
        /// <summary>
        /// Incremented atomically on each connection and compared with the player count to decide
        /// an early start; nothing in this class decrements it.
        /// </summary>
        private int _connectedPlayerCount = 0;
        private string _correctAnswer;
        private IHubContext<QuestionSocket> _socket;

        /// <summary>
        /// Null until AddPlayers runs; the loop, the hub handlers and GameEnd all read its
        /// GamePlayers list.
        /// </summary>
        public Games Game;
        private GameLogic() { }

        /// <summary>
        /// Marks pending games as started and then pools the new instance; _socket is assigned only
        /// after the instance is in the pool, and AddPlayers must still run before the hub can find
        /// the instance by player.
        /// </summary>
        public static async Task<GameLogic> InitGame(IHubContext<QuestionSocket> questionSocket, GameConfig gameConfig)
        {
            _gameConfig = gameConfig;
            var instant = new GameLogic();
            await instant.InitializedAllPendingSession();
            lock (InstancePool) InstancePool.Add(instant);
            instant._socket = questionSocket;
            return instant;
        }

        /// <summary>
        /// Scans every pooled game's players under the lock; if a player appears in several games,
        /// the match latest in pool order is returned, and null is returned when nothing matches.
        /// </summary>
        public static GameLogic GetInstantByPlayer(int playerId)
        {
            GameLogic instant = null;
            lock (InstancePool)
            {
                foreach (var game in InstancePool)
                {
                    // A game enters the pool before AddPlayers loads it.
                    if (game.Game == null) { continue; }
                    foreach (var player in game.Game.GamePlayers)
                    {
                        if (player.Id == playerId)
                        {
                            instant = game;
                        }
                    }
                }
            }
            return instant;
        }

        /// <summary>
        /// Reads the cursor, time left and correct answer once, before awaiting, so the loop moving
        /// on in the meantime does not change what this answer is judged against. The earlier the
        /// answer, the higher the time value: with MaxQuestionDisplayTime 10 it is 10 while the
        /// question and options are shown and 9 after the first countdown tick.
        /// </summary>
        public async Task PlayerSendAnswer(int playerId, string answer)
        {
            int cursor = _questionCursor;
            int time = _questionTimeLeft;
            var player = Game.GamePlayers.Where(t => t.Id == playerId).FirstOrDefault();
            var correctAnswer = _correctAnswer;
            await player?.PlayerLogic.PlayerSendAnswer(answer, correctAnswer, time, cursor, _gameConfig.MaxQuestionDisplayTime);
        }

        /// <summary>
        /// Plays the joker for the current cursor and then confirms to the calling connection with
        /// JokerStatus true; the confirmation does not depend on what PlayJoker did.
        /// </summary>
        public async Task JokerPlay(int playerId, string connectionId)
        {
            int cursor = _questionCursor;
            var player = Game.GamePlayers.Where(t => t.Id == playerId).FirstOrDefault();
            await player?.PlayerLogic.PlayJoker(cursor);
            await _socket.Clients.Client(connectionId).SendAsync("JokerStatus", true);
        }

        /// <summary>
        /// Loads the game with its players and their score rows in one query through a pooled
        /// context; each PlayerLogic receives the hub context, so this must run after InitGame has
        /// set _socket.
        /// </summary>
        public void AddPlayers(int gameId)
        {
            var context = DatabaseContextPoolService.GetContext();
            Game = context
                .Game
                .Where(t => t.Id == gameId)
                .Include(t => t.GamePlayers)
                .ThenInclude(t => t.GamePlayerScores)
                .FirstOrDefault();

            foreach (var gamePlayer in Game.GamePlayers)
            {
                gamePlayer.PlayerLogic = new PlayerLogic.PlayerLogic(gamePlayer,_socket);
            }

        }

        /// <summary>
        /// The flag makes this idempotent, since both PrepareToStartGame and its 10s fallback call
        /// it. The loop is started without await so this returns at once; a loop that fails takes
        /// its game out of the pool and writes its error to the console.
        /// </summary>
        public async Task StartGame()
        {
            if (!_isLoopInitialized)
            {
                _isLoopInitialized = true;
                LoopAsync().ContinueWith(t =>
                {
                    lock (InstancePool) InstancePool.Remove(this);
                    Console.Error.WriteLine(t.Exception);
                }, TaskContinuationOptions.OnlyOnFaulted);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// First requires the caller to belong to this game; the hub calls this only after finding
        /// the game by that same player id. Each connection, reconnects included, adds one to the
        /// count, and LastSocketId is overwritten so it tracks the newest connection.
        /// </summary>
        public async Task AssignPlayerToGroup(HubCallerContext context, IGroupManager group)
        {
            System.Threading.Interlocked.Increment(ref _connectedPlayerCount);
            Game.GamePlayers.Where(t => t.Id == context.User.GetPlayerId()).First().LastSocketId = context.ConnectionId;
            await group.AddToGroupAsync(context.ConnectionId, Game.Id.ToString());
        }

        public async Task MyPlayerId(HubCallerContext context)
        {
            await _socket.Clients.Client(context.ConnectionId).SendAsync("YourPlayerId", context.User.GetPlayerId());
        }

        /// <summary>
        /// Starts at once when the connection count equals the player count, and in every case
        /// queues a task that starts the game after 10 seconds if the loop is still not running;
        /// StartGame's flag makes a later call do nothing once the loop has started.
        /// </summary>
        public async Task PrepareToStartGame()
        {
            if (_connectedPlayerCount == Game.GamePlayers.Count)
            {
                await StartGame();
            }

            // The task is not awaited, so the hub call returns while the wait runs on a pool
            // thread, and Thread.Sleep holds that thread for the full 10 seconds.
            Task.Factory.StartNew(async () =>
            {
                //if not everybody has joined the game within 10s, start the game anyway
                System.Threading.Thread.Sleep(10000);

                if (!_isLoopInitialized)
                {
                    await StartGame();
                }
            });
        }

        /// <summary>
        /// Each pass handles the question at _questionCursor, and the loop ends only at the
        /// final-question check or on an exception. About two seconds pass between the question and
        /// its options (one here, one inside SendAnswers), then the countdown runs
        /// MaxQuestionDisplayTime seconds, and one more second follows the reveal.
        /// </summary>
        private async Task LoopAsync()
        {
            while (true)
            {
                // Standings go out before each question and are built from the score rows that
                // AddPlayers loaded.
                await NotifyPlayersPosition();

                _marshalId = await _marshal.GetQuestionIdentifierAsync();
                // Reset before the first QuestionTimer broadcast, so clients see the full time
                // while the question and options are shown.
                _questionTimeLeft = _gameConfig.MaxQuestionDisplayTime;

                await CountQuestionTime();

                await SendQuestion();
                await Task.Delay(TimeSpanService.OneSecond);

                List<string> answers = await GetAnswer();
                // Set before the options go out, so an answer sent after a client sees the options
                // is judged against this question's answer.
                _correctAnswer = await _marshal.GetCorrectAnswersAsync(_marshalId);

                await SendAnswers(answers);


                // Runs once per remaining second: with MaxQuestionDisplayTime 10 it broadcasts 9,
                // 8, ... 0 at one-second intervals, so the countdown lasts 10 seconds.
                for (int i = _questionTimeLeft; i > 0; i--)
                {
                    _questionTimeLeft--;
                    await CountQuestionTime();
                    await Task.Delay(TimeSpanService.OneSecond);
                }

                // Players who did not answer in time are passed to their PlayerLogic for this
                // cursor before the answer counts are taken.
                foreach (var player in Game.GamePlayers)
                {
                    await player.PlayerLogic.AutoAnswerEveryAfterTimeout(_questionCursor, _gameConfig.MaxQuestionDisplayTime);
                }
                await SendStatus();

                // Here the cursor is not yet incremented: the last question is at QuestionsPerGame - 1.
                if (_questionCursor + 1 >= _gameConfig.QuestionsPerGame)
                {
                    // On the final question, each player's PlayJoker is called with that cursor.
                    foreach (var player in Game.GamePlayers)
                    {
                        await player.PlayerLogic.PlayJoker(_questionCursor);
                    }
                }

                foreach (var player in Game.GamePlayers)
                {
                    await player.PlayerLogic.AnswerReveal(_correctAnswer);
                }

                
                // Advanced only after scoring and reveal, so both of them used the finished
                // question's index.
                _questionCursor++;


                await Task.Delay(TimeSpanService.OneSecond);


                // With QuestionsPerGame 10, the pass with cursor 9 advances it to 10 and ends the
                // game; the instance then leaves the pool, and hub lookups for its players return
                // null.
                if (_questionCursor >= _gameConfig.QuestionsPerGame)
                {
                    _questionCursor = 0;
                    await GameEnd();
                    lock (InstancePool) InstancePool.Remove(this);
                    break;
                }

            }
        }

        /// <summary>
        /// Counts this question's Regular score rows from the database, not from the loaded Game: a
        /// score above 0 counts as correct and 0 or below as wrong, so rows 5, 0 and -2 give 1
        /// correct and 2 wrong. It must run before _questionCursor is advanced.
        /// </summary>
        private async Task SendStatus()
        {
            var context = DatabaseContextPoolService.GetContext();

            var gamePlayerIds = Game.GamePlayers.Select(t => t.Id).ToList();
            var playerAnswers = context.GamePlayerScores
                .Where(t => gamePlayerIds.Contains(t.GamePlayerId))
                .Where(t => t.Type == GamePlayerScoreType.Regular)
                .Where(t => t.QuestionCursor == _questionCursor);            

            var correctAnswerCount = playerAnswers.Where(t => t.Score > 0).Count();
            var wrongAnswerCount = playerAnswers.Where(t => t.Score <= 0).Count();

            await _marshal.UpdateMarshalApi(_marshalId, correctAnswerCount, wrongAnswerCount);
        }

        /// <summary>
        /// Sums each player's loaded score rows, sorts by total descending and numbers the list
        /// from 1. The sort is stable, so tied players keep their GamePlayers order but get
        /// different positions: totals 30, 50, 50 give positions 3, 1, 2.
        /// </summary>
        private async Task NotifyPlayersPosition()
        {
            var gamePlayerDto = new List<GamePlayersDto>();
            foreach (var gamePlayer in Game.GamePlayers)
            {
                int playerTotalScore = gamePlayer.GamePlayerScores.Sum(t => t.Score);
                gamePlayerDto.Add(new GamePlayersDto()
                {
                    GamePlayerId = gamePlayer.Id,
                    PlayerName = "User",
                    GamePosition = 0,
                    PlayerScore = playerTotalScore
                });
            }

            gamePlayerDto = gamePlayerDto.OrderByDescending(t=>t.PlayerScore).ToList();
            int i = 0;
            foreach (var item in gamePlayerDto)
            {
                item.GamePosition = ++i;
            }

            await _socket.Clients.Group(Game.Id.ToString()).SendAsync("GamePlayers", gamePlayerDto);
        }

        /// <summary>
        /// Splits the jackpot by player count. With fewer than 5 players the top tier takes 100%
        /// and no second tier forms. With 5 to 20, top scorers share 70% and 30% is shared by
        /// everyone at or above 85% of the top score, top scorers included. With more than 20, the
        /// top tier takes 100% and a second tier at 75% is paid 0.
        /// </summary>
        public async Task GameEnd()
        {
            var gamePlayers = Game.GamePlayers;
            var jackpot = Game.Jackpot;
            var secondTierWonPlayers = new List<GamePlayers>();
            var otherPlayers = new List<GamePlayers>();

            var playerAndTotal = new List<PlayersAndTotalDto>();
            foreach (var player in gamePlayers)
            {
                var playerTotal = player.GamePlayerScores.Sum(t => t.Score);
                playerAndTotal.Add(new PlayersAndTotalDto() { total = playerTotal, player = player });
            }

            // The top three are ranked by the loaded score rows, while maxScore, the tiers and the
            // positions below use PlayerLogic.GetTotalScore; the Name field holds the player's
            // last connection id.
            var topPlayerOrder = playerAndTotal.OrderByDescending(t => t.total).ToList();
            var top3Players = new List<TopPlayerDto>();
            for (int i = 0; i < 3; i++)
            {
                if(i >= topPlayerOrder.Count) { break; }
                top3Players.Add(new TopPlayerDto()
                {
                    Name=topPlayerOrder[i].player.LastSocketId.ToString(),
                    Score = topPlayerOrder[i].total
                });
            }

            int firstTierPriceDevision = 100;
            int secondTierPriceDevision = 0;
            int minScorePresentageToEnterScondTier = 0;
            var firstTierWonPlayers = new List<GamePlayers>();

            if (gamePlayers.Count >= 5 && gamePlayers.Count <= 20)
            {
                firstTierPriceDevision = 70;
                secondTierPriceDevision = 30;
                minScorePresentageToEnterScondTier = 85;
            }
            else if (gamePlayers.Count > 20)
            {
                minScorePresentageToEnterScondTier = 75;
            }

            int maxScore = 0;
            foreach (var player in gamePlayers)
            {
                if (maxScore < player.PlayerLogic.GetTotalScore())
                {
                    maxScore = player.PlayerLogic.GetTotalScore();
                }
            }

            firstTierWonPlayers = gamePlayers.Where(t => t.PlayerLogic.GetTotalScore() == maxScore).ToList();
            // With 85% and maxScore 40 the threshold is 34; a 0 percentage or a maxScore of 0
            // gives 0, and then no second tier forms.
            float secondTierMinScore = (((float)minScorePresentageToEnterScondTier) / 100) * maxScore;
            if (secondTierMinScore > 0)
            {
                secondTierWonPlayers = gamePlayers.Where(t => t.PlayerLogic.GetTotalScore() >= secondTierMinScore).ToList();
            }

            //no one won: the second tier holds the first tier's players too, so the tiers cover
            //every player once only when the second tier is empty and all are in the first
            if (secondTierWonPlayers.Count == 0 && firstTierWonPlayers.Count == gamePlayers.Count)
            {
                // Reached when every player ties on the top score and no second tier formed, such
                // as fewer than 5 players on the same total; nobody is paid.
                firstTierWonPlayers = new List<GamePlayers>();
                secondTierWonPlayers = new List<GamePlayers>();
                firstTierPriceDevision = 0;
                secondTierPriceDevision = 0;
            }
            //every one won
            if (firstTierWonPlayers.Count - secondTierWonPlayers.Count == gamePlayers.Count - secondTierWonPlayers.Count)
            {
                // The condition reduces to every player being in the first tier, and the whole
                // jackpot then goes to that tier.
                secondTierWonPlayers = new List<GamePlayers>();
                firstTierPriceDevision = 100;
                secondTierPriceDevision = 0;
            }

            // With jackpot 1000, 5 to 20 players and maxScore 100, one player at 100 and two more
            // at 85 or above form a second tier of 3 that gets 300/3 = 100 each. The top player
            // gets 700/1 + 100 = 800, because first-tier players also sit in the second-tier list.
            decimal secondTierWonPricePerPlayer = ((secondTierPriceDevision != 0 && secondTierWonPlayers.Count != 0) ? ((jackpot / 100) * secondTierPriceDevision) / secondTierWonPlayers.Count : 0);
            decimal firstTierWonPricePrePlayer = ((firstTierPriceDevision != 0) ? ((jackpot / 100) * firstTierPriceDevision) / firstTierWonPlayers.Count + secondTierWonPricePerPlayer : 0);
            foreach (var player in gamePlayers)
            {
                var playerPosition = 0;
                foreach (var otherPlayer in gamePlayers)
                {
                    if (otherPlayer.PlayerLogic.GetTotalScore() > player.PlayerLogic.GetTotalScore())
                    {
                        playerPosition++;
                    }
                }

                // The share of players with a strictly higher total, as a truncated percentage:
                // with 10 players and 3 above, it is 30, and the leader gets 0.
                var playerPositionPresentage = (int)(((float)playerPosition / gamePlayers.Count) * 100);

                // The first tier is checked first, so a top scorer who is also in the second-tier
                // list is reported as tier 1 with the combined prize.
                if (firstTierWonPlayers.Contains(player))
                {
                    await player.PlayerLogic.SendPlayerFinalScores(new PlayerFinalScoreType()
                    {
                        FinalScore = player.PlayerLogic.GetTotalScore(),
                        Tier = 1,
                        Position = playerPositionPresentage,
                        WinPrice = firstTierWonPricePrePlayer,
                        Top3Players = top3Players
                    });
                    player.WonPrice = firstTierWonPricePrePlayer;
                    player.WonTier = WonTierType.FirstTierCashPrice;
                }
                else if (secondTierWonPlayers.Contains(player))
                {
                    await player.PlayerLogic.SendPlayerFinalScores(new PlayerFinalScoreType()
                    {
                        FinalScore = player.PlayerLogic.GetTotalScore(),
                        Tier = 2,
                        Position = playerPositionPresentage,
                        WinPrice = secondTierWonPricePerPlayer,
                        Top3Players = top3Players
                    });
                    player.WonPrice = secondTierWonPricePerPlayer;
                    player.WonTier = WonTierType.SecondTierCashPrice;
                }
                else
                {
                    await player.PlayerLogic.SendPlayerFinalScores(new PlayerFinalScoreType()
                    {
                        FinalScore = player.PlayerLogic.GetTotalScore(),
                        Tier = 0,
                        Position = playerPositionPresentage,
                        WinPrice = 0,
                        Top3Players = top3Players
                    });
                    player.WonPrice = 0;
                    player.WonTier = WonTierType.NoCashPrice;
                }
            }
            // The players' prize and tier fields are written through a fresh pooled context with
            // UpdateRange.
            Game.GameState = GameStateType.Finishied;
            var dbContext = DatabaseContextPoolService.GetContext();
            dbContext.GamePlayer.UpdateRange(gamePlayers);
            await dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Broadcasts _questionTimeLeft to the game's group; the loop calls this once before each
        /// question and once per countdown second.
        /// </summary>
        private async Task CountQuestionTime()
        {
            await _socket.Clients.Group(Game.Id.ToString()).SendAsync("QuestionTimer", _questionTimeLeft);
        }

        /// <summary>
        /// Level is the zero-based cursor, and IsLastQuestion is set when the cursor is
        /// QuestionsPerGame - 1, such as 9 of 10.
        /// </summary>
        private async Task SendQuestion()
        {
            bool isLastQuestion = false;
            if (_questionCursor + 1 == _gameConfig.QuestionsPerGame)
            {
                isLastQuestion = true;
            }

            var question = await _marshal.GetQuestionAsync(_marshalId);
            await _socket.Clients.Group(Game.Id.ToString()).SendAsync("Question", new QuestionsDto()
            {
                Content = question,
                Level = _questionCursor,
                IsLastQuestion = isLastQuestion
            });
        }

        /// <summary>
        /// This one-second wait comes on top of the loop's own one-second pause after the question.
        /// </summary>
        private async Task SendAnswers(List<string> answers)
        {
            await Task.Delay(TimeSpanService.OneSecond);
            await _socket.Clients.Group(Game.Id.ToString()).SendAsync("Answers", answers);
        }

        private async Task<List<string>> GetAnswer()
        {
            var answers = await _marshal.GetAnswersAsync(_marshalId);
            return answers;
        }

        /// <summary>
        /// Moves every game in PendingInitData to Started, not only this instance's game, and
        /// saves; this runs on each InitGame call.
        /// </summary>
        public async Task InitializedAllPendingSession()
        {
            //find all pending game and set state to started;
            var context = DatabaseContextPoolService.GetContext();
            var pendingSessions = context.Game.Where(t => t.GameState == GameStateType.PendingInitData);
            foreach (var pendingSession in pendingSessions)
            {
                pendingSession.GameState = GameStateType.Started;
            }
            context.UpdateRange(pendingSessions);
            await context.SaveChangesAsync();
        }
    }
}
