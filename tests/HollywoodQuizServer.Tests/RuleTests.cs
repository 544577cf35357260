using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using HollywoodQuizServer.Sockets;
using HollywoodQuizServer.Sockets.QuestionSocket;
using HollywoodQuizServer.Sockets.QuestionSocket.PlayerLogic;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HollywoodQuizServer.Tests
{
    /// <summary>The rules the jobs rest on: scoring, the prize split and the visitor and crash records.</summary>
    [Collection("server")]
    public class RuleTests
    {
        readonly ServerFixture _server;
        public RuleTests(ServerFixture server) => _server = server;

        IHubContext<QuestionSocket> Socket => _server.Host.Services.GetRequiredService<IHubContext<QuestionSocket>>();

        /// <summary>A stored game of players whose scores so far are these, each one row.</summary>
        static int NewGame(decimal jackpot, params int[] scores)
        {
            using var db = ServerFixture.Db();
            var game = new Games
            {
                GameState = GameStateType.Started,
                Jackpot = jackpot,
                GamePlayers = scores.Select(s => new GamePlayers
                {
                    LastSocketId = "gone",
                    GamePlayerScores = s == 0 ? new List<GamePlayerScores>() : new List<GamePlayerScores> { new GamePlayerScores { Score = s } }
                }).ToList()
            };
            db.Game.Add(game);
            db.SaveChanges();
            return game.Id;
        }

        PlayerLogic NewPlayer()
        {
            using var db = ServerFixture.Db();
            var gameId = NewGame(0, 0);
            return new PlayerLogic(db.GamePlayer.Single(t => t.GameId == gameId), Socket);
        }

        static List<int> Scores(PlayerLogic player)
        {
            using var db = ServerFixture.Db();
            return db.GamePlayerScores.Where(t => t.GamePlayerId == player.Player.Id).OrderBy(t => t.Id).Select(t => t.Score).ToList();
        }

        [Fact]
        public async Task RightAnswersScoreByQuestionTierAndTimeLeftOncePerQuestion()
        {
            var player = NewPlayer();
            await player.PlayerSendAnswer("Jaws", "Jaws", 5, 0, 11);
            await player.PlayerSendAnswer("Jaws", "Jaws", 10, 4, 11);
            await player.PlayerSendAnswer("Jaws", "Jaws", 2, 9, 11);
            await player.PlayerSendAnswer("Jaws", "Jaws", 10, 0, 11);
            Assert.Equal(new[] { 100, 300, 100 }, Scores(player));
        }

        [Fact]
        public async Task WrongAndLateAnswersDeductNoMoreThanThePlayerHas()
        {
            var player = NewPlayer();
            await player.PlayerSendAnswer("Jaws", "Jaws", 10, 0, 11);
            await player.AutoAnswerEveryAfterTimeout(1, 11);
            await player.AutoAnswerEveryAfterTimeout(0, 11);
            await player.PlayerSendAnswer("Orca", "Jaws", 10, 4, 11);
            await player.PlayerSendAnswer("Orca", "Jaws", 10, 8, 11);
            Assert.Equal(new[] { 200, -100, -100, 0 }, Scores(player));
            Assert.Contains("did not answer on time", player.Player.GamePlayerScores[1].Note);
        }

        [Fact]
        public async Task JokerDoublesTheLastScoreOnceAndNotBelowZero()
        {
            var player = NewPlayer();
            await player.PlayerSendAnswer("Jaws", "Jaws", 10, 0, 11);
            await player.PlayJoker(0);
            await player.PlayerSendAnswer("Jaws", "Jaws", 10, 1, 11);
            await player.PlayJoker(1);
            Assert.Equal(new[] { 200, 200, 200 }, Scores(player));

            var loser = NewPlayer();
            await loser.PlayerSendAnswer("Jaws", "Jaws", 10, 0, 11);
            await loser.PlayerSendAnswer("Orca", "Jaws", 10, 4, 11);
            await loser.PlayJoker(4);
            Assert.Equal(new[] { 200, -150, -50 }, Scores(loser));
        }

        async Task<string> Settle(decimal jackpot, params int[] scores)
        {
            var gameId = NewGame(jackpot, scores);
            var game = await GameLogic.InitGame(Socket, new GameConfig
            {
                MaxGameStartTime = ServerFixture.LobbySeconds,
                MaxQuestionDisplayTime = ServerFixture.QuestionSeconds,
                MaxPlayerCountToStartGame = 2,
                QuestionsPerGame = ServerFixture.QuestionsPerGame
            });
            game.AddPlayers(gameId);
            await game.GameEnd();
            using var db = ServerFixture.Db();
            Assert.Equal(GameStateType.Finishied, db.Game.Single(t => t.Id == gameId).GameState);
            return string.Join(" ", db.GamePlayer.Where(t => t.GameId == gameId).OrderBy(t => t.Id).ToList()
                .Select(t => $"{t.WonPrice:0.##}/{t.WonTier}"));
        }

        [Fact]
        public async Task GameEndSplitsTheJackpotByTier()
        {
            Assert.Equal("2.7/FirstTierCashPrice 0/NoCashPrice 0/NoCashPrice", await Settle(2.7m, 300, 100, 0));
            Assert.Equal("4.59/FirstTierCashPrice 0.81/SecondTierCashPrice 0/NoCashPrice 0/NoCashPrice 0/NoCashPrice 0/NoCashPrice",
                await Settle(5.4m, 200, 180, 100, 50, 0, 0));
            Assert.Equal(string.Join(" ", Enumerable.Repeat("0.9/FirstTierCashPrice", 5)), await Settle(4.5m, 100, 100, 100, 100, 100));
            // Two leaders and one close player: the first tier, also in the second tier, is not counted twice.
            Assert.Equal("4.05/FirstTierCashPrice 4.05/FirstTierCashPrice 0.9/SecondTierCashPrice 0/NoCashPrice 0/NoCashPrice",
                await Settle(9m, 200, 200, 180, 0, 0));
            Assert.Equal("0/NoCashPrice 0/NoCashPrice", await Settle(1.8m, 0, 0));
        }

        [Fact]
        public void VisitorRecordsAreKeptOncePerLocationAndGame()
        {
            using var db = ServerFixture.Db();
            var user = new Users { CookieId = "records-cookie" };
            db.User.Add(user);
            db.SaveChanges();
            var gameId = NewGame(0);
            using var scope = _server.Host.Services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<VisitorRecordService>();
            var before = db.VisitorRecord.Count();
            service.AddRecord(user.Id, VisitorLocation.InGame, gameId);
            service.AddRecord(user.Id, VisitorLocation.InGame, gameId);
            service.AddRecord(user.Id, VisitorLocation.InGameDisconnected, gameId);
            service.AddRecord(-1, VisitorLocation.InGame, gameId);
            Assert.Equal(new[] { VisitorLocation.InGame, VisitorLocation.InGameDisconnected },
                db.VisitorRecord.Where(t => t.CookieId == "records-cookie").OrderBy(t => t.Id).Select(t => t.VisitorLocation).ToArray());
            Assert.Equal(before + 2, db.VisitorRecord.Count());
        }

        [Fact]
        public void RestartMarksOnlyStartedGamesCrashed()
        {
            int started = NewGame(0), finished = NewGame(0);
            using (var db = ServerFixture.Db())
            {
                db.Game.Single(t => t.Id == finished).GameState = GameStateType.Finishied;
                db.SaveChanges();
            }
            using var scope = _server.Host.Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<SeedService>().HandleGameCrash();
            using var check = ServerFixture.Db();
            Assert.Equal(GameStateType.CrashedAfterStarted, check.Game.Single(t => t.Id == started).GameState);
            Assert.Equal(GameStateType.Finishied, check.Game.Single(t => t.Id == finished).GameState);
        }
    }
}
