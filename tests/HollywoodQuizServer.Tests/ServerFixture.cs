/*
 * Runs the real quiz server in-process for the tests and gives them ways to reach it over HTTP and
 * SignalR. The fixture's constructor drops the test database, builds the host with short game
 * timings, and starts it before any test runs. Client opens a hub connection and queues each
 * listened-for message in its own channel, so a test can await them in order with a timeout.
 * Register and Claim obtain a user token from the entry hub and read its numeric claims.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using HollywoodQuizServer.Models;
using HollywoodQuizServer.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace HollywoodQuizServer.Tests
{
    /// <summary>
    /// Starts the real server once, in-process, on a fresh test database: the entry loop and the
    /// game pool are static, so one server serves every test of the collection.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:5059";
        /// <summary>
        /// The lobby and question times are in seconds, so a two-question game with two players
        /// finishes within seconds of a test.
        /// </summary>
        public const int LobbySeconds = 4, QuestionSeconds = 3, QuestionsPerGame = 2;
        public IWebHost Host { get; }
        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri(Url) };

        public ServerFixture()
        {
            var connection = "Server=127.0.0.1;Port=3306;Database=hollywoodquiz_test;User=hollywoodquiz;Password=hollywoodquiz";
            var options = new DbContextOptionsBuilder<HollywoodQuizContext>()
                .UseMySql(connection, ServerVersion.AutoDetect(connection)).Options;
            // The database is dropped before the host starts, so no users or games from earlier
            // runs remain.
            new HollywoodQuizContext(options).Database.EnsureDeleted();
            Host = Program.CreateWebHostBuilder(new string[0])
                .UseEnvironment("Development")
                .UseUrls(Url)
                .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["ConnectionString"] = connection,
                    ["Logging:LogLevel:Default"] = "Warning",
                    ["GameConfig:MaxGameStartTime"] = LobbySeconds.ToString(),
                    ["GameConfig:MaxQuestionDisplayTime"] = QuestionSeconds.ToString(),
                    ["GameConfig:MaxPlayerCountToStartGame"] = "2",
                    ["GameConfig:QuestionsPerGame"] = QuestionsPerGame.ToString(),
                }))
                .Build();
            // Start returns once the server is listening, so tests may connect as soon as the
            // fixture exists.
            Host.Start();
        }

        public static HollywoodQuizContext Db() => DatabaseContextPoolService.GetContext();

        public async Task<HttpResponseMessage> Post(string path, object body, string token = null)
        {
            // The body is serialized to JSON; the bearer header is added only when a token is
            // passed.
            var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await Http.SendAsync(request);
        }

        /// <summary>The user token that RegisterUser answers for this cookie.</summary>
        public static async Task<string> Register(string cookieId)
        {
            // No token is sent, and only AuthResult is listened for, so that is the only message
            // Next can read on this connection.
            await using var entry = await Client.Connect("/hub/entry", null, "AuthResult");
            await entry.Conn.InvokeAsync("RegisterUser", cookieId);
            // The AuthResult payload is read as a JSON string; any other kind of value makes
            // GetString throw.
            return (await entry.Next("AuthResult")).GetString();
        }

        /// <summary>A claim of a token the server issued: "nameid" is the player id, "unique_name" the user id.</summary>
        public static int Claim(string token, string name) =>
            int.Parse((string)new JwtSecurityTokenHandler().ReadJwtToken(token).Payload[name]);

        public void Dispose()
        {
            // Shutdown waits at most five seconds, so a hung stop cannot block the test run.
            Host.StopAsync().Wait(TimeSpan.FromSeconds(5));
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>A SignalR client that keeps every message of the names it listens to, in order.</summary>
    public sealed class Client : IAsyncDisposable
    {
        /// <summary>
        /// Messages that carry no payload; their handlers take no argument and queue a default
        /// JsonElement just to mark the arrival.
        /// </summary>
        static readonly string[] NoArguments = { "StartGame", "GameCanceled", "AssignedToNextGame", "GameInProgress", "NoGameFound" };
        /// <summary>
        /// One unbounded channel per message name keeps every arrival until Next reads it.
        /// </summary>
        readonly ConcurrentDictionary<string, Channel<JsonElement>> _inbox = new ConcurrentDictionary<string, Channel<JsonElement>>();
        public HubConnection Conn { get; private set; }

        public static async Task<Client> Connect(string path, string token, params string[] messages)
        {
            var client = new Client();
            client.Conn = new HubConnectionBuilder()
                .WithUrl(ServerFixture.Url + path, o => o.AccessTokenProvider = () => Task.FromResult(token))
                .Build();
            foreach (var message in messages)
            {
                var channel = client._inbox[message] = Channel.CreateUnbounded<JsonElement>();
                if (NoArguments.Contains(message)) client.Conn.On(message, () => channel.Writer.TryWrite(default));
                else client.Conn.On<JsonElement>(message, e => channel.Writer.TryWrite(e));
            }
            // All handlers are registered before the connection starts, so a message sent right
            // after connecting is not lost.
            await client.Conn.StartAsync();
            return client;
        }

        /// <summary>The next message of that name that matches, failing after the given seconds.</summary>
        public async Task<JsonElement> Next(string message, Func<JsonElement, bool> match = null, int seconds = 20)
        {
            // The timeout covers the whole wait, skipped messages included; when it fires,
            // ReadAsync throws OperationCanceledException.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            while (true)
            {
                // A name not passed to Connect has no channel, and the indexer throws
                // KeyNotFoundException.
                var element = await _inbox[message].Reader.ReadAsync(timeout.Token);
                // Messages that fail the match are consumed and dropped, so later calls never see
                // them.
                if (match == null || match(element)) return element;
            }
        }

        /// <summary>
        /// Checks for a queued message without consuming it.
        /// </summary>
        public bool Received(string message) => _inbox[message].Reader.Count > 0;

        public ValueTask DisposeAsync() => Conn.DisposeAsync();
    }
}
