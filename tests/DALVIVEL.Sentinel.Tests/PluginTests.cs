using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;
using Xunit;

// The stand-in game is one static game, as the real server is: tests that load the plugin take
// turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALVIVEL.Sentinel.Tests;

/// <summary>GalvoRoPlugin loaded into the stand-in game, against a small listener on 127.0.0.1
/// that stands in for the platform.</summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Carol never joins in the command test, so commands aimed at her find no online player.
    /// </summary>
    private const ulong Alice = 76561198000000001, Bob = 76561198000000002, Carol = 76561198000000003;
    private readonly Platform _platform = new();
    private readonly ListLogger _log = new();
    private readonly GalvoRoPlugin _plugin = new();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The short intervals and 4 Hz sampling let a test see several flushes, polls and samples
    /// within RunUntil's limit. The config goes in through OnConfigParsed, and the logger and
    /// folder are set before Game.Load.
    /// </summary>
    private void Load(string? url = null, string key = "dalvivel_test")
    {
        _plugin.OnConfigParsed(new SentinelConfig
        {
            ApiBaseUrl = url ?? _platform.Url, CollectorKey = key, FlushIntervalSeconds = 0.25f,
            CommandPollSeconds = 0.25f, HeartbeatSeconds = 0.5f, AimSampleHz = 4, MovementSampleHz = 4,
        });
        _plugin.Logger = _log;
        _plugin.ModuleDirectory = _dir;
        Game.Load(_plugin, false);
    }

    /// <summary>Runs frames until the condition holds; the plugin's requests run in the background.</summary>
    private static void RunUntil(Func<bool> done)
    {
        // Allows at most 1000 frames with a 5 ms pause each, roughly five seconds, before the
        // final assertion fails the test.
        for (var i = 0; i < 1000 && !done(); i++)
        {
            Game.Frame();
            Thread.Sleep(5);
        }

        Assert.True(done());
    }

    private List<JsonNode> Of(string type) => _platform.Events.Where(e => (string)e["event_type"]! == type).ToList();

    private static JsonNode Data(JsonNode e) => e["data"]!;

    /// <summary>
    /// A null url means the platform's own URL, so in the last case only the key is wrong.
    /// </summary>
    [Theory]
    [InlineData("", "dalvivel_test", "ApiBaseUrl is empty.")]
    [InlineData("http://example.com", "dalvivel_test", "ApiBaseUrl must use https (plain http is accepted only for localhost).")]
    [InlineData(null, "x", "CollectorKey is missing or malformed.")]
    public void BadConfigStartsNothing(string? url, string key, string problem)
    {
        Load(url, key);
        Game.Join(Alice, "Alice");
        // Two seconds of game time outlast every interval that Load sets, and the sleep gives
        // background requests time to arrive, so an empty request list means nothing was started.
        for (var t = 0.0; t < 2; t += Game.FrameSeconds)
        {
            Game.Frame();
        }

        Thread.Sleep(300);

        Assert.Equal("Collector disabled: " + problem, Assert.Single(_log.Messages));
        Assert.Empty(_platform.Requests);
    }

    [Fact]
    public void LoadAnnouncesCapabilitiesAndPresentPlayers()
    {
        Game.Join(Alice, "Alice"); // connected before the plugin loads, as in a hot reload
        Load();
        // The first two events are the capabilities announcement and the join of the player who
        // was already present.
        RunUntil(() => _platform.Events.Count() >= 2);

        Assert.Contains(" started (instance ", Assert.Single(_log.Messages));
        var events = _platform.Events.Take(2).ToList();
        Assert.False((bool)Data(events[0])["signals"]!["economy_transfer"]!["available"]!);
        Assert.Equal(("player.join", $"{Alice}", "Alice"),
            ((string)events[1]["event_type"]!, (string)events[1]["player_id"]!, (string)Data(events[1])["display_name"]!));
    }

    [Fact]
    public void PlayerEventsAndSamplesReachBatchesWithTheBearerKey()
    {
        Load();
        Game.MapName = "de_test";
        Game.Join(Alice, "Alice");
        Game.Fire(Alice, "weapon_ak47");
        Game.Fire(Alice, "weapon_ak47");
        Game.Aim(Alice, 120, 45);
        Game.Move(Alice, new Vector(100, 200, 300), -50, false, MoveType_t.MOVETYPE_LADDER);
        RunUntil(() => Of("movement.sample").Count > 0 && _platform.Requests.Any(r => r.Path == "/collector/heartbeat"));
        Game.Spawn(Alice);
        RunUntil(() => Of("movement.sample").Any(e => (string)Data(e)["movement_state"]! == "respawn"));
        Game.Leave(Alice);
        Game.Join(Alice, "Alice");
        Game.Fire(Alice, "weapon_ak47"); // the rejoined player's shot has no interval
        RunUntil(() => Of("combat.action").Count == 3);

        Assert.All(_platform.Requests, r => Assert.Equal("Bearer dalvivel_test", r.Auth));
        Assert.Equal(1, (int)_platform.Requests.First(r => r.Path == "/collector/heartbeat").Body!["online_players"]!);
        Assert.Equal(new[] { "player.join", "player.leave", "player.join" },
            _platform.Events.Select(e => (string)e["event_type"]!).Where(t => t.StartsWith("player.")));
        var shots = Of("combat.action").Select(Data).ToList();
        Assert.Equal("ak47", (string)shots[0]["weapon_id"]!);
        // Only the second shot has interval_ms: the first has no earlier shot, and the shot after
        // the rejoin does not count the one fired before the leave.
        Assert.Equal(new[] { false, true, false }, shots.Select(s => s.AsObject().ContainsKey("interval_ms")));
        var aim = Data(Of("aim.sample")[0]);
        // A sample interval of 250 ms is one period at AimSampleHz 4.
        Assert.Equal((45.0, 90.0, 250.0), ((double)aim["yaw_deg"]!, (double)aim["pitch_deg"]!, (double)aim["sample_interval_ms"]!));
        var move = Data(Of("movement.sample")[0]);
        // Coordinates are scaled by 0.01905, so 100 gives 1.905 and -50 gives -0.9525. The
        // vector's y of 200 and z of 300 come out as z and y.
        Assert.Equal(1.905, (double)move["x"]!, 6);
        Assert.Equal(5.715, (double)move["y"]!, 6);
        Assert.Equal(3.81, (double)move["z"]!, 6);
        Assert.Equal(-0.9525, (double)move["vertical_velocity"]!, 6);
        Assert.Equal((false, "ladder", "de_test"), ((bool)move["grounded"]!, (string)move["movement_state"]!, (string)move["world_id"]!));
    }

    /// <summary>
    /// The platform hands out all nine commands in one poll. Kicking Alice and banning Bob leave no
    /// players. u1 lifts Carol's ban from b3, so u2 finds none, and bans.json ends with Bob's
    /// permanent ban only, while commands.json keeps all nine outcomes.
    /// </summary>
    [Fact]
    public void CommandsKickBanAndUnban_AndReportTheirFailures()
    {
        Load();
        var alice = Game.Join(Alice, "Alice");
        var bob = Game.Join(Bob, "Bob");
        // target is an object, so both SteamIDs and the malformed "abc" can be passed.
        static string Command(string id, string type, object target, string parameters) =>
            $$"""{"command_id":"{{id}}","command_type":"{{type}}","target":{"player_id":"{{target}}"},"parameters":{{parameters}}}""";
        _platform.Commands = "[" + string.Join(',',
            Command("k1", "kick", Alice, """{"reason":"aim \"bot\"; bye"}"""),
            Command("k2", "kick", Carol, """{"reason":"r"}"""),
            Command("b1", "ban", Bob, """{"reason":"cheat"}"""),
            Command("b2", "ban", Carol, """{"reason":"r","permanent":false,"duration_seconds":59}"""),
            Command("b3", "ban", Carol, """{"reason":"r","permanent":false,"duration_seconds":3600}"""),
            Command("u1", "unban", Carol, """{"reason":"r"}"""),
            Command("u2", "unban", Carol, """{"reason":"r"}"""),
            Command("x1", "kick", "abc", """{"reason":"r"}"""),
            Command("x2", "mute", Alice, """{"reason":"r"}""")) + "]";
        RunUntil(() => _platform.Results.Count == 9);

        Assert.Equal(new[]
        {
            "k1 succeeded ", "k2 failed PLAYER_NOT_ONLINE", "b1 succeeded ", "b2 failed INVALID_PARAMETERS",
            "b3 succeeded ", "u1 succeeded ", "u2 failed NOT_BANNED", "x1 failed INVALID_TARGET", "x2 failed COMMAND_UNSUPPORTED",
        }, _platform.Results);
        // The kick reason's double quotes become single quotes and its semicolon becomes a comma,
        // and a ban kicks with "Banned: " in front of the reason.
        Assert.Equal(new[] { $"kickid {alice.UserId} \"aim 'bot', bye\"", $"kickid {bob.UserId} \"Banned: cheat\"" }, Game.Commands.TakeLast(2));
        Assert.Empty(Game.Players);
        Assert.Equal($$$"""{"{{{Bob}}}":{"Reason":"cheat","ExpiresUtc":null}}""", File.ReadAllText(Path.Combine(_dir, "bans.json")));
        Assert.Equal(9, JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "commands.json")))!.AsObject().Count);
    }

    /// <summary>
    /// Bob's ban never expires, and Carol's expired in the past. Both players are let in on join,
    /// and the next frame kicks Bob and deletes Carol's entry from the file.
    /// </summary>
    [Fact]
    public void BannedPlayerIsKickedOnTheNextFrame_ExpiredBanIsRemoved()
    {
        var bans = Path.Combine(_dir, "bans.json");
        File.WriteAllText(bans, $$$"""
            {"{{{Bob}}}":{"Reason":"cheat","ExpiresUtc":null},"{{{Carol}}}":{"Reason":"old","ExpiresUtc":"2020-01-01T00:00:00Z"}}
            """);
        Load();
        var bob = Game.Join(Bob, "Bob");
        Game.Join(Carol, "Carol");
        Assert.Equal(2, Game.Players.Count);
        Game.Frame();

        Assert.Equal(new[] { Carol }, Game.Players.Select(p => p.SteamID));
        Assert.Equal($"kickid {bob.UserId} \"Banned: cheat\"", Game.Commands.Last());
        Assert.DoesNotContain($"{Carol}", File.ReadAllText(bans));
    }

    /// <summary>
    /// After a hot unload and one frame, no timer is left; a hot reload then sends capabilities and
    /// the present player's join again.
    /// </summary>
    [Fact]
    public void UnloadStopsTheTimers_ReloadAnnouncesPresentPlayersAgain()
    {
        Load();
        Game.Join(Alice, "Alice");
        RunUntil(() => Of("player.join").Count == 1);
        Game.Unload(_plugin, true);
        Game.Frame();
        Assert.Empty(Game.Timers);

        Game.Load(_plugin, true);
        RunUntil(() => Of("player.join").Count == 2 && Of("collector.capabilities").Count == 2);
    }

    /// <summary>
    /// Leaves the static game unloaded and empty for the next test.
    /// </summary>
    public void Dispose()
    {
        Game.Unload(_plugin, false);
        foreach (var player in Game.Players.ToList())
        {
            Game.Leave(player.SteamID);
        }

        _platform.Dispose();
    }

    /// <summary>
    /// Keeps only the formatted message, whatever the level, so tests compare message text.
    /// </summary>
    private sealed class ListLogger : ILogger
    {
        public ConcurrentQueue<string> Messages { get; } = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => Messages.Enqueue(formatter(state, exception));
    }

    /// <summary>Records every request; the next command poll hands out Commands once.</summary>
    private sealed class Platform : IDisposable
    {
        private readonly HttpListener _listener = new();

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which the probe then releases for the
        /// HttpListener; serving runs in the background until Dispose.
        /// </summary>
        public Platform()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }
        /// <summary>
        /// Commands is a field so that Interlocked.Exchange can swap it for "[]" when a command
        /// poll arrives, which hands each list out once.
        /// </summary>
        public string Commands = "[]";
        public ConcurrentQueue<(string Path, string? Auth, JsonNode? Body)> Requests { get; } = new();

        public IEnumerable<JsonNode> Events => Requests.Where(r => r.Path == "/collector/telemetry/batches")
            .SelectMany(r => r.Body!["events"]!.AsArray()).Select(e => e!);

        /// <summary>
        /// Splitting "/collector/commands/k1/result" on '/' gives "", collector, commands, k1 and
        /// result, so index 3 is the command id.
        /// </summary>
        public List<string> Results => Requests.Where(r => r.Path.EndsWith("/result"))
            .Select(r => $"{r.Path.Split('/')[3]} {r.Body!["status"]} {r.Body["error_code"]}").ToList();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener in Dispose makes this call throw, which ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }

                var path = context.Request.Url!.AbsolutePath;
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // An empty body, as on the GET poll, is recorded as null.
                Requests.Enqueue((path, context.Request.Headers["Authorization"], body.Length > 0 ? JsonNode.Parse(body) : null));
                var reply = path == "/collector/commands" ? $$"""{"commands":{{Interlocked.Exchange(ref Commands, "[]")}}}""" : "{}";
                // Batches are answered with 202 and every other path with 200.
                context.Response.StatusCode = path == "/collector/telemetry/batches" ? 202 : 200;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
