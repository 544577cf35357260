using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using HollywoodQuizServer.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace HollywoodQuizServer.Tests
{
    /// <summary>One test a job of ../shared/JOBS.md, each called as its users call it.</summary>
    [Collection("server")]
    public class JobTests
    {
        readonly ServerFixture _server;
        public JobTests(ServerFixture server) => _server = server;

        [Fact]
        public async Task ServerStatusAnswersItsText()
        {
            Assert.Equal("Hollywood Quiz Server Up V.1.0", await _server.Http.GetStringAsync("api/ServerStatus"));
        }

        async Task<string> AdminToken()
        {
            using (var db = ServerFixture.Db())
            {
                if (!db.User.Any(t => t.Username == "admin"))
                {
                    var hash = new PasswordHasher<Users>().HashPassword(null, "secret");
                    db.User.Add(new Users { Username = "admin", Password = hash, UserRole = UserRoles.Admin });
                    db.User.Add(new Users { Username = "player", Password = hash, UserRole = UserRoles.Player });
                    db.SaveChanges();
                }
            }
            var response = await _server.Post("api/admin/AdminAuth", new { username = "admin", password = "secret" });
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString();
        }

        [Fact]
        public async Task AdminLoginGivesATokenToAnAdminOnly()
        {
            var token = await AdminToken();
            Assert.Equal("Administrator", new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(token).Payload["role"]);
            foreach (var wrong in new[] { new { username = "admin", password = "wrong" }, new { username = "player", password = "secret" } })
            {
                var response = await _server.Post("api/admin/AdminAuth", wrong);
                Assert.Equal("{\"error\":\"auth_failed\"}", await response.Content.ReadAsStringAsync());
            }
            Assert.Equal(HttpStatusCode.BadRequest, (await _server.Post("api/admin/AdminAuth", new { username = "admin" })).StatusCode);
        }

        [Fact]
        public async Task AnalyticsRoutesCountTheRecordsOfEachDay()
        {
            DateTime day1 = new DateTime(2026, 1, 10, 9, 0, 0), day2 = new DateTime(2026, 1, 11, 15, 0, 0);
            using (var db = ServerFixture.Db())
            {
                Games Game(DateTime start, int players, decimal jackpot) => new Games
                {
                    StartTime = start, Jackpot = jackpot, GameState = GameStateType.Finishied,
                    GamePlayers = Enumerable.Range(0, players).Select(_ => new GamePlayers()).ToList()
                };
                var games = new[] { Game(day1, 3, 2.7m), Game(day1, 2, 1.8m), Game(day2, 2, 1.8m) };
                db.Game.AddRange(games);
                void Record(DateTime date, string cookie, VisitorLocation location, int game) =>
                    db.VisitorRecord.Add(new VisitorRecords { Date = date, CookieId = "an-" + cookie, VisitorLocation = location, Game = games[game] });
                foreach (var cookie in new[] { "c1", "c2", "c3" })
                {
                    Record(day1, cookie, VisitorLocation.EnterGame, 0);
                    Record(day1, cookie, VisitorLocation.InGame, 0);
                }
                Record(day1, "c1", VisitorLocation.VisitorChat, 0);
                Record(day1, "c2", VisitorLocation.InGameDisconnected, 0);
                Record(day1, "c3", VisitorLocation.EnterGame, 1);
                foreach (var cookie in new[] { "c1", "c4" })
                {
                    Record(day2, cookie, VisitorLocation.EnterGame, 2);
                    Record(day2, cookie, VisitorLocation.InGame, 2);
                }
                Record(day2, "c4", VisitorLocation.InGameDisconnected, 2);
                db.SaveChanges();
            }
            var range = new { fromDate = "2026-01-10T12:00:00", toDate = "2026-01-11T08:00:00" };
            Assert.Equal(HttpStatusCode.Unauthorized, (await _server.Post("api/admin/VisitorRecords/analytics", range)).StatusCode);
            var playerToken = await ServerFixture.Register("an-player");
            Assert.Equal(HttpStatusCode.Forbidden, (await _server.Post("api/admin/VisitorRecords/analytics", range, playerToken)).StatusCode);

            var admin = await AdminToken();
            async Task<string> Rows(string route, params string[] fields)
            {
                var response = await _server.Post("api/admin/VisitorRecords/" + route, range, admin);
                var rows = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.EnumerateArray();
                return string.Join(" | ", rows.Select(r => string.Join(",", fields.Select(f => r.GetProperty(f).GetDouble().ToString(CultureInfo.InvariantCulture)))));
            }
            Assert.Equal("3,3,3,0,1,2,5,4.5 | 2,2,1,1,1,1,2,1.8", await Rows("analytics", "uniquePlayerEntered", "uniquePlayerInGameDay",
                "firstTimePlayers", "repeatPlayers", "disconnectedGameDay", "totalGamePlayed", "totalGamePlayers", "totalJackpot"));
            Assert.Equal("5,1,4,1,1 | 2,1,1,0,0", await Rows("funnelTracking", "totalGamePlayers", "playersDisconnected",
                "playersPlayFullGame", "playMoreThanOneGame", "playerUseGameChat"));

            var response = await _server.Post("api/admin/VisitorRecords/playerCount", range, admin);
            var counts = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.EnumerateArray()
                .OrderBy(p => p.GetProperty("playerId").GetString())
                .Select(p => p.GetProperty("playerId").GetString() + ":" + string.Join(",", p.GetProperty("playerDayDetail").EnumerateArray().Select(d => d.GetProperty("count"))));
            Assert.Equal("an-c1:1,1 an-c2:1,0 an-c3:2,0 an-c4:0,1", string.Join(" ", counts));
        }

        [Fact]
        public async Task RegisterUserKeepsOneUserPerCookie()
        {
            var first = await ServerFixture.Register("register-cookie");
            var second = await ServerFixture.Register("register-cookie");
            Assert.Equal(ServerFixture.Claim(first, "unique_name"), ServerFixture.Claim(second, "unique_name"));
            using var db = ServerFixture.Db();
            Assert.Equal(1, db.User.Count(t => t.CookieId == "register-cookie"));
        }

        /// <summary>Joins the players of these cookies to the next game at the start of a countdown.</summary>
        static async Task<List<(Client Entry, string Token)>> JoinNextGame(params string[] cookies)
        {
            var players = new List<(Client Entry, string Token)>();
            foreach (var cookie in cookies)
            {
                var entry = await Client.Connect("/hub/entry", await ServerFixture.Register(cookie),
                    "NextGameStartTime", "PlayerConnect", "AssignedToNextGame", "AuthResult", "StartGame", "GameCanceled");
                players.Add((entry, null));
            }
            await players[0].Entry.Next("NextGameStartTime", t => t.GetProperty("now").GetInt32() == ServerFixture.LobbySeconds);
            for (int i = 0; i < players.Count; i++)
            {
                await players[i].Entry.Conn.InvokeAsync("AssignedToNextGame");
                await players[i].Entry.Next("AssignedToNextGame");
                players[i] = (players[i].Entry, (await players[i].Entry.Next("AuthResult")).GetString());
            }
            var jackpot = await players[0].Entry.Next("PlayerConnect", t => t.GetProperty("totalPlayers").GetInt32() == cookies.Length);
            Assert.Equal(cookies.Length * 0.9m, jackpot.GetProperty("totalJackpot").GetDecimal());
            return players;
        }

        [Fact]
        public async Task FewerPlayersThanNeededGetGameCanceled()
        {
            var players = await JoinNextGame("cancel-cookie");
            await players[0].Entry.Next("GameCanceled", seconds: ServerFixture.LobbySeconds + 3);
            Assert.False(players[0].Entry.Received("StartGame"));
            await players[0].Entry.DisposeAsync();
        }

        [Fact]
        public async Task PlayersWhoRegisterAndJoinAtOnceAreEachInTheLobbyOnce()
        {
            var cookies = Enumerable.Range(0, 4).Select(i => "rush-" + i).ToList();
            var tokens = await Task.WhenAll(cookies.Select(ServerFixture.Register));
            var entries = await Task.WhenAll(tokens.Select(t => Client.Connect("/hub/entry", t, "NextGameStartTime", "AuthResult")));
            await entries[0].Next("NextGameStartTime", t => t.GetProperty("now").GetInt32() == ServerFixture.LobbySeconds);
            await Task.WhenAll(entries.Select(e => e.Conn.InvokeAsync("AssignedToNextGame")));
            var ids = (await Task.WhenAll(entries.Select(async e => ServerFixture.Claim((await e.Next("AuthResult")).GetString(), "nameid")))).ToList();
            using var db = ServerFixture.Db();
            var gameId = db.GamePlayer.Where(t => ids.Contains(t.Id)).Select(t => t.GameId).Distinct().Single();
            Assert.Equal(ids.OrderBy(t => t), db.GamePlayer.Where(t => t.GameId == gameId).Select(t => t.Id).OrderBy(t => t).ToList());
            // Each join's EnterGame record is written before its call returns.
            Assert.Equal(4, db.VisitorRecord.Count(t => cookies.Contains(t.CookieId) && t.VisitorLocation == VisitorLocation.EnterGame));
            foreach (var entry in entries) await entry.DisposeAsync();
        }

        [Fact]
        public async Task PlayersWhoJoinAsTheLobbyClosesAreEachInOneGameOrTheNext()
        {
            var tokens = await Task.WhenAll(Enumerable.Range(0, 16).Select(i => ServerFixture.Register("closing-" + i)));
            var entries = await Task.WhenAll(tokens.Select(t => Client.Connect("/hub/entry", t, "NextGameStartTime", "AuthResult", "StartGame")));
            // Two join first so the game starts; the lobby closes a second after its countdown shows 0,
            // and the others join from just before that to just after.
            await Task.WhenAll(entries.Take(2).Select(e => e.Conn.InvokeAsync("AssignedToNextGame")));
            await entries[0].Next("NextGameStartTime", t => t.GetProperty("now").GetInt32() == 0);
            await Task.Delay(900);
            var joins = new List<Task>();
            foreach (var entry in entries.Skip(2))
            {
                joins.Add(entry.Conn.InvokeAsync("AssignedToNextGame"));
                await Task.Delay(10);
            }
            await Task.WhenAll(joins);
            await entries[0].Next("NextGameStartTime", t => t.GetProperty("now").GetInt32() == ServerFixture.LobbySeconds - 1);
            var ids = (await Task.WhenAll(entries.Select(async e => ServerFixture.Claim((await e.Next("AuthResult")).GetString(), "nameid")))).ToList();
            using var db = ServerFixture.Db();
            var games = db.GamePlayer.Where(t => ids.Contains(t.Id)).ToList().GroupBy(t => t.GameId);
            // The players of the game that started all got StartGame; those of the next lobby not yet.
            foreach (var game in games) Assert.Single(game.Select(p => entries[ids.IndexOf(p.Id)].Received("StartGame")).Distinct());
            Assert.Equal(16, games.Sum(t => t.Count()));
            foreach (var entry in entries) await entry.DisposeAsync();
        }

        static Dictionary<string, string> StubQuestions()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            var file = File.ReadAllText(Path.Combine(dir.FullName, "stubs", "MarshalApi", "questions.json"));
            return JsonDocument.Parse(file).RootElement.EnumerateArray()
                .ToDictionary(q => q.GetProperty("questionText").GetString(), q => q.GetProperty("correctAnswerText").GetString());
        }

        [Fact]
        public async Task TwoPlayersPlayAWholeGame()
        {
            var correctAnswers = StubQuestions();
            var players = await JoinNextGame("game-winner", "game-loser");
            var hubs = new List<Client>();
            foreach (var player in players)
            {
                await player.Entry.Next("StartGame", seconds: ServerFixture.LobbySeconds + 3);
                hubs.Add(await Client.Connect("/hub/question", player.Token, "GamePlayers", "Question", "Answers",
                    "AnswerResult", "JokerStatus", "YourPlayerId", "FinalScore", "GameInProgress", "NoGameFound"));
            }
            Client winner = hubs[0], loser = hubs[1];
            await winner.Conn.InvokeAsync("GetMyPlayerId");
            Assert.Equal(ServerFixture.Claim(players[0].Token, "nameid"), (await winner.Next("YourPlayerId")).GetInt32());
            await winner.Conn.InvokeAsync("CheckGameStatus");
            await winner.Next("GameInProgress");
            foreach (var hub in hubs) await hub.Conn.InvokeAsync("RequestToStartGame");

            for (int question = 0; question < ServerFixture.QuestionsPerGame; question++)
            {
                Assert.Equal(2, (await winner.Next("GamePlayers")).GetArrayLength());
                var text = (await winner.Next("Question")).GetProperty("content").GetString();
                var answers = (await winner.Next("Answers")).EnumerateArray().Select(a => a.GetString()).ToList();
                await loser.Next("Answers");
                Assert.Contains(correctAnswers[text], answers);
                await winner.Conn.InvokeAsync("PlayerSendAnswer", correctAnswers[text]);
                await loser.Conn.InvokeAsync("PlayerSendAnswer", answers.First(a => a != correctAnswers[text]));
                if (question == 0)
                {
                    await winner.Conn.InvokeAsync("JokerPlay");
                    Assert.True((await winner.Next("JokerStatus")).GetBoolean());
                }
                Assert.True((await winner.Next("AnswerResult")).GetProperty("score").GetDecimal() > 0);
                Assert.Equal(0, (await loser.Next("AnswerResult")).GetProperty("score").GetDecimal());
            }
            var winnerFinal = await winner.Next("FinalScore");
            var loserFinal = await loser.Next("FinalScore");
            Assert.Equal((1, 1.8m), (winnerFinal.GetProperty("tier").GetInt32(), winnerFinal.GetProperty("winPrice").GetDecimal()));
            Assert.Equal((0, 0m), (loserFinal.GetProperty("tier").GetInt32(), loserFinal.GetProperty("winPrice").GetDecimal()));
            // The game is saved and leaves the pool just after FinalScore is sent.
            await UntilNoGameFound(winner);

            // A later lobby's join must not write an older state back over the finished game.
            var later = await JoinNextGame("game-later");
            await later[0].Entry.DisposeAsync();

            using var db = ServerFixture.Db();
            var ids = players.Select(p => ServerFixture.Claim(p.Token, "nameid")).ToList();
            var stored = db.GamePlayer.Include(t => t.Game).Include(t => t.GamePlayerScores).Include(t => t.User)
                .Where(t => ids.Contains(t.Id)).OrderBy(t => t.Id).ToList();
            Assert.Equal(GameStateType.Finishied, stored[0].Game.GameState);
            Assert.Equal((1.8m, WonTierType.FirstTierCashPrice), (stored[0].WonPrice, stored[0].WonTier));
            Assert.Equal((0m, WonTierType.NoCashPrice), (stored[1].WonPrice, stored[1].WonTier));
            // The winner's joker doubled its first answer; the loser's was played for it on the last question.
            var winnerFirst = stored[0].GamePlayerScores.Where(t => t.QuestionCursor == 0).ToList();
            Assert.Equal(winnerFirst[0].Score, winnerFirst.Single(t => t.Type == GamePlayerScoreType.Joker).Score);
            Assert.Equal(ServerFixture.QuestionsPerGame - 1, stored[1].GamePlayerScores.Single(t => t.Type == GamePlayerScoreType.Joker).QuestionCursor);
            var cookies = stored.Select(t => t.User.CookieId).ToList();
            var records = db.VisitorRecord.Where(t => cookies.Contains(t.CookieId)).Select(t => t.VisitorLocation).ToList();
            Assert.Equal(2, records.Count(t => t == VisitorLocation.EnterGame));
            Assert.Equal(2, records.Count(t => t == VisitorLocation.InGame));
            foreach (var hub in hubs) await hub.DisposeAsync();
            foreach (var player in players) await player.Entry.DisposeAsync();
        }

        static async Task UntilNoGameFound(Client hub)
        {
            for (int i = 0; i < 20 && !hub.Received("NoGameFound"); i++)
            {
                await Task.Delay(250);
                await hub.Conn.InvokeAsync("CheckGameStatus");
            }
            await hub.Next("NoGameFound", seconds: 1);
        }

        [Fact]
        public async Task AGameWhoseContentApiFailsLeavesThePool()
        {
            var players = await JoinNextGame("broken-1", "broken-2");
            // The game made when the lobby closes asks a content API that is not there.
            var contentApi = Environment.GetEnvironmentVariable("MARSHAL_API_URL");
            Environment.SetEnvironmentVariable("MARSHAL_API_URL", "http://127.0.0.1:9/");
            try
            {
                foreach (var player in players) await player.Entry.Next("StartGame", seconds: ServerFixture.LobbySeconds + 3);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MARSHAL_API_URL", contentApi);
            }
            var hubs = new List<Client>();
            foreach (var player in players) hubs.Add(await Client.Connect("/hub/question", player.Token, "GamePlayers", "GameInProgress", "NoGameFound"));
            foreach (var hub in hubs) await hub.Conn.InvokeAsync("RequestToStartGame");
            await hubs[0].Next("GamePlayers");
            await UntilNoGameFound(hubs[0]);
            foreach (var hub in hubs) await hub.DisposeAsync();
            foreach (var player in players) await player.Entry.DisposeAsync();
        }

        [Fact]
        public async Task LobbyChatReachesEveryoneAndIsRecordedOnce()
        {
            var token = await ServerFixture.Register("chat-cookie");
            using (var db = ServerFixture.Db())
            {
                db.VisitorRecord.Add(new VisitorRecords { CookieId = "chat-cookie", VisitorLocation = VisitorLocation.EnterGame });
                db.SaveChanges();
            }
            await using var sender = await Client.Connect("/hub/chat", token, "ReceiveMessageToLobby");
            await using var other = await Client.Connect("/hub/chat", null, "ReceiveMessageToLobby");
            for (int i = 0; i < 2; i++)
            {
                await sender.Conn.InvokeAsync("SendMessageToLobby", "hello " + i);
                Assert.Equal("You", (await sender.Next("ReceiveMessageToLobby")).GetProperty("name").GetString());
                var received = await other.Next("ReceiveMessageToLobby");
                Assert.Equal(("User", "hello " + i), (received.GetProperty("name").GetString(), received.GetProperty("body").GetString()));
            }
            using var check = ServerFixture.Db();
            Assert.Equal(1, check.VisitorRecord.Count(t => t.CookieId == "chat-cookie" && t.VisitorLocation == VisitorLocation.VisitorChat));
        }
    }
}
