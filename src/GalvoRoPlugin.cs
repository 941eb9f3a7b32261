/*
 * A CounterStrikeSharp plugin that, once its settings pass checks, queues player presence,
 * weapon-fire intervals, and periodic aim and movement samples into a CollectorCore that ships
 * them over HTTP. It also executes kick, ban and unban commands polled from the same service. Load
 * builds the HttpClient and core, queues a capabilities event and joins for players already
 * present, then starts repeating timers. The samplers run on the game thread. Flush, command
 * polling and heartbeat are handed to the thread pool through Task.Run, with a Server.NextFrame
 * delegate passed alongside Execute. Bans live in a dictionary persisted to bans.json and are
 * enforced at client authorization, while command outcomes persist to commands.json through
 * FileLedger.
 */
namespace DALVIVEL.Sentinel;

using System.Net.Http.Json;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Timers;
using CounterStrikeSharp.API.Modules.Utils;
using Microsoft.Extensions.Logging;

/// <summary>
/// Settings bound from the plugin's JSON config. Batch sizes and sample rates are clamped where
/// Load and SampleAim use them; the flush, poll, heartbeat and timeout values are used as given.
/// </summary>
public sealed class SentinelConfig : BasePluginConfig
{
    [JsonPropertyName("ApiBaseUrl")] public string ApiBaseUrl { get; set; } = "";
    [JsonPropertyName("CollectorKey")] public string CollectorKey { get; set; } = "";
    [JsonPropertyName("FlushIntervalSeconds")] public float FlushIntervalSeconds { get; set; } = 1f;
    [JsonPropertyName("MaxBatchEvents")] public int MaxBatchEvents { get; set; } = 400;
    [JsonPropertyName("MaxQueuedEvents")] public int MaxQueuedEvents { get; set; } = 20000;
    [JsonPropertyName("AimSampleHz")] public float AimSampleHz { get; set; } = 16f;
    [JsonPropertyName("MovementSampleHz")] public float MovementSampleHz { get; set; } = 4f;
    [JsonPropertyName("CommandPollSeconds")] public float CommandPollSeconds { get; set; } = 3f;
    [JsonPropertyName("HeartbeatSeconds")] public float HeartbeatSeconds { get; set; } = 30f;
    [JsonPropertyName("RequestTimeoutSeconds")] public float RequestTimeoutSeconds { get; set; } = 15f;
}

public sealed class GalvoRoPlugin : BasePlugin, IPluginConfig<SentinelConfig>
{
    public SentinelConfig Config { get; set; } = new();

    private const string Version = "1.0.0";
    /// <summary>
    /// Worked example: 100 units times 0.01905 gives 1.905 m.
    /// </summary>
    private const double UnitsToMetres = 0.01905; // 1 CS2 unit is 1.905 cm

    public override string ModuleName => "DALVIVEL SENTINEL";
    public override string ModuleVersion => Version;
    public override string ModuleAuthor => "DALVIVEL";
    public override string ModuleDescription =>
        "Behavioural anti-cheat collector: server-side telemetry and confirmed moderation commands.";

    /// <summary>
    /// Keyed by SteamID, this holds the last fire time for each weapon name and feeds interval_ms
    /// in OnWeaponFire. The entry is removed on disconnect.
    /// </summary>
    private readonly Dictionary<ulong, Dictionary<string, DateTime>> _lastShot = new();
    /// <summary>
    /// Holds a one-shot movement_state override set on spawn, which the next movement sample
    /// consumes.
    /// </summary>
    private readonly Dictionary<ulong, string> _exemptNextSample = new();
    /// <summary>
    /// Keyed by the SteamID64 as a decimal string, matching both the bans.json keys and
    /// OnClientAuthorized lookups.
    /// </summary>
    private Dictionary<string, BanRecord> _bans = new();
    /// <summary>
    /// Kept so Unload can kill every repeating timer that Load started.
    /// </summary>
    private readonly List<Timer> _timers = new();

    public void OnConfigParsed(SentinelConfig config) => Config = config;

    private CollectorCore? _core;
    private HttpClient? _client;

    public override void Load(bool hotReload)
    {
        // On a bad config this returns before _core and _client are created. Every handler that
        // enqueues then does nothing, because each one checks _core for null.
        var problem = ConfigurationProblem();
        if (problem is not null)
        {
            Logger.LogCollector("Collector disabled: " + problem + ".");
            return;
        }

        _client = new HttpClient
        {
            BaseAddress = new Uri(Config.ApiBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(Config.RequestTimeoutSeconds),
        };
        _client.DefaultRequestHeaders.Add("Authorization", "Bearer " + Config.CollectorKey);

        // Limits are clamped here: MaxBatchEvents 0 becomes 1 and 10000 becomes 5000, and
        // MaxQueuedEvents 50 becomes 100.
        _core = new CollectorCore(
            platform: "cs2",
            version: Version,
            http: SendAsync,
            maxBatchEvents: Math.Clamp(Config.MaxBatchEvents, 1, 5000),
            maxQueuedEvents: Math.Clamp(Config.MaxQueuedEvents, 100, 1_000_000),
            ledgerStore: new FileLedger(Path.Combine(ModuleDirectory, "commands.json")),
            warn: m => Logger.LogCollector(m));

        _bans = LoadBans();

        // The player id is null because this describes the collector itself: which signal kinds it
        // emits and which it marks unavailable, with a reason.
        _core.Enqueue("collector.capabilities", null, new Dictionary<string, object?>
        {
            // CS2 has no resource economy and no bidirectional player transfers.
            ["signals"] = new Dictionary<string, object?>
            {
                ["presence"] = true,
                ["aim"] = true,
                ["combat_interval"] = true,
                ["movement"] = true,
                ["economy_transfer"] = new Dictionary<string, object?>
                {
                    ["available"] = false,
                    ["reason"] = "CS2 has no persistent player economy.",
                },
                ["resource_lifecycle"] = new Dictionary<string, object?>
                {
                    ["available"] = false,
                    ["reason"] = "CS2 has no persistent player economy.",
                },
            },
            ["features"] = new Dictionary<string, object?>(),
        });

        // Covers players already connected when the plugin loads, for whom OnPlayerConnectFull has
        // already fired.
        foreach (var p in HumanPlayers())
            _core.Enqueue("player.join", p.SteamID.ToString(), new Dictionary<string, object?>
            { ["display_name"] = p.PlayerName });

        RegisterListener<Listeners.OnClientAuthorized>(OnClientAuthorized);

        // This local copy is captured by the timer lambdas, so the background tasks use the core
        // created in this Load.
        var core = _core;
        // The period is the inverse of the clamped rate. At 16 Hz it is 0.0625 s; a setting of 100
        // clamps to 64 Hz, about 0.0156 s.
        _timers.Add(AddTimer(1f / Math.Clamp(Config.AimSampleHz, 1f, 64f), SampleAim, TimerFlags.REPEAT));
        _timers.Add(AddTimer(1f / Math.Clamp(Config.MovementSampleHz, 1f, 16f),
            SampleMovement, TimerFlags.REPEAT));
        // Network work runs through Task.Run so that flushing, polling and heartbeats do not block
        // the game-thread timer callback.
        _timers.Add(AddTimer(Config.FlushIntervalSeconds,
            () => _ = Task.Run(() => core.FlushAsync(DateTime.UtcNow)), TimerFlags.REPEAT));
        _timers.Add(AddTimer(Config.CommandPollSeconds,
            () => _ = Task.Run(() => core.PollCommandsAsync(Execute, a => Server.NextFrame(a))), TimerFlags.REPEAT));
        _timers.Add(AddTimer(Config.HeartbeatSeconds, () =>
        {
            // The player count is read on the timer callback before the handoff, because
            // HumanPlayers queries game entities.
            var online = HumanPlayers().Count;
            _ = Task.Run(() => core.HeartbeatAsync(online));
        }, TimerFlags.REPEAT));

        Logger.LogCollector($"DALVIVEL SENTINEL collector {Version} started (instance {_core.InstanceId}).");
    }

    public override void Unload(bool hotReload)
    {
        // Killing the timers stops the sampling and all further flush, poll and heartbeat
        // dispatches.
        foreach (var timer in _timers) timer.Kill();
        _timers.Clear();
        _client?.Dispose();
    }

    private string? ConfigurationProblem()
    {
        // The checks run in order (empty URL, then scheme, then key prefix), and the first failure
        // becomes the logged reason. A null result means the collector may start.
        var url = Config.ApiBaseUrl.Trim();
        if (url.Length == 0) return "ApiBaseUrl is empty";
        if (!url.StartsWith("https://")
            && !url.StartsWith("http://localhost")
            && !url.StartsWith("http://127.0.0.1"))
            return "ApiBaseUrl must use https (plain http is accepted only for localhost)";
        if (!Config.CollectorKey.StartsWith("dalvivel_")) return "CollectorKey is missing or malformed";
        return null;
    }

    /// <summary>
    /// Adapts HttpClient to the (status, body) shape that CollectorCore expects. Transport failures
    /// and timeouts surface as TaskCanceledException and become status 0 with an empty body.
    /// </summary>
    private async Task<CollectorCore.Response> SendAsync(string method, string path, string? body)
    {
        try
        {
            // The leading slash is stripped so the path stays relative to BaseAddress instead of
            // replacing its path.
            using var request = new HttpRequestMessage(new HttpMethod(method), path.TrimStart('/'));
            if (body is not null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _client!.SendAsync(request).ConfigureAwait(false);
            return new CollectorCore.Response((int)response.StatusCode,
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new CollectorCore.Response(0, "");
        }
    }

    /// <summary>
    /// Excludes bots, HLTV and controllers whose SteamID is still 0. The samplers, heartbeat and
    /// command targeting all share this filter.
    /// </summary>
    private static List<CCSPlayerController> HumanPlayers() =>
        Utilities.GetPlayers()
            .Where(p => p is not null && p.IsValid && !p.IsBot && !p.IsHLTV
                        && p.SteamID != 0)
            .ToList();

    // --- Player and combat events ---

    [GameEventHandler(HookMode.Post)]
    public HookResult OnPlayerConnectFull(EventPlayerConnectFull @event, GameEventInfo info)
    {
        var p = @event.Userid;
        if (p is not null && p.IsValid && !p.IsBot)
            _core?.Enqueue("player.join", p.SteamID.ToString(), new Dictionary<string, object?>
            { ["display_name"] = p.PlayerName });
        return HookResult.Continue;
    }

    [GameEventHandler(HookMode.Post)]
    public HookResult OnPlayerDisconnect(EventPlayerDisconnect @event, GameEventInfo info)
    {
        var p = @event.Userid;
        if (p is not null && p.IsValid && !p.IsBot)
        {
            _core?.Enqueue("player.leave", p.SteamID.ToString(), new Dictionary<string, object?>
            { ["reason"] = "disconnect" });
            // Removing per-player state keeps both dictionaries limited to connected players.
            _lastShot.Remove(p.SteamID);
            _exemptNextSample.Remove(p.SteamID);
        }
        return HookResult.Continue;
    }

    [GameEventHandler(HookMode.Post)]
    public HookResult OnPlayerSpawn(EventPlayerSpawn @event, GameEventInfo info)
    {
        var p = @event.Userid;
        // The next movement sample reports "respawn" instead of a derived state, so the position
        // jump caused by spawning is labelled.
        if (p is not null && p.IsValid)
            _exemptNextSample[p.SteamID] = "respawn";
        return HookResult.Continue;
    }

    [GameEventHandler(HookMode.Post)]
    public HookResult OnWeaponFire(EventWeaponFire @event, GameEventInfo info)
    {
        var player = @event.Userid;
        if (_core is null || player is null || !player.IsValid || player.IsBot)
            return HookResult.Continue;

        // For example, "weapon_ak47" becomes "ak47", and an empty name becomes "unknown".
        var weapon = string.IsNullOrEmpty(@event.Weapon) ? "unknown" : @event.Weapon.Replace("weapon_", "");
        var now = DateTime.UtcNow;
        if (!_lastShot.TryGetValue(player.SteamID, out var perPlayer))
            _lastShot[player.SteamID] = perPlayer = new Dictionary<string, DateTime>();

        var parameters = new Dictionary<string, object?> { ["action_type"] = "weapon_fire", ["weapon_id"] = weapon };
        // An interval is sent only when the same weapon fired within the last 600,000 ms (10
        // minutes). Shots 120 ms apart give interval_ms 120; a first shot or a longer gap omits
        // the field.
        if (perPlayer.TryGetValue(weapon, out var prev) && (now - prev).TotalMilliseconds <= 600_000)
            parameters["interval_ms"] = (now - prev).TotalMilliseconds;
        // The time is always updated, so after a long gap the following shot measures from this
        // one.
        perPlayer[weapon] = now;

        _core.Enqueue("combat.action", player.SteamID.ToString(), parameters);
        return HookResult.Continue;
    }

    // --- Bounded per-player sampling ---

    private void SampleAim()
    {
        if (_core is null) return;
        // This is the nominal interval in milliseconds from the clamped rate, so 16 Hz gives 62.5
        // ms. It is reported with every sample.
        var actual = 1000.0 / Math.Clamp(Config.AimSampleHz, 1f, 64f);
        foreach (var player in HumanPlayers())
        {
            if (!player.PawnIsAlive) continue;
            var pawn = player.PlayerPawn.Value;
            if (pawn is null || !pawn.IsValid) continue;
            // EyeAngles Y is sent as yaw and X as pitch, with pitch clamped to the range -90 to
            // 90.
            var angles = pawn.EyeAngles;
            _core.Enqueue("aim.sample", player.SteamID.ToString(), new Dictionary<string, object?>
            {
                ["yaw_deg"] = (double)angles.Y,
                ["pitch_deg"] = Math.Clamp((double)angles.X, -90, 90),
                ["sample_interval_ms"] = actual,
            });
        }
    }

    private void SampleMovement()
    {
        if (_core is null) return;
        foreach (var player in HumanPlayers())
        {
            if (!player.PawnIsAlive) continue;
            var pawn = player.PlayerPawn.Value;
            var origin = pawn?.AbsOrigin;
            if (pawn is null || !pawn.IsValid || origin is null) continue;
            var grounded = (pawn.Flags & (uint)PlayerFlags.FL_ONGROUND) != 0;
            // A pending exemption takes precedence and is removed by Remove, so it labels exactly
            // one sample. Otherwise the state comes from MoveType, where both observer and noclip
            // map to admin_noclip.
            var state = _exemptNextSample.Remove(player.SteamID, out var exempt)
                ? exempt
                : pawn.MoveType switch
                {
                    MoveType_t.MOVETYPE_LADDER => "ladder",
                    MoveType_t.MOVETYPE_OBSERVER => "admin_noclip",
                    MoveType_t.MOVETYPE_NOCLIP => "admin_noclip",
                    _ => grounded ? "walking" : "airborne",
                };
            // CS2 is Z-up; the canonical telemetry convention is Y-up, so map axes.
            _core.Enqueue("movement.sample", player.SteamID.ToString(), new Dictionary<string, object?>
            {
                ["x"] = origin.X * UnitsToMetres,
                ["y"] = origin.Z * UnitsToMetres,
                ["z"] = origin.Y * UnitsToMetres,
                ["grounded"] = grounded,
                ["vertical_velocity"] = pawn.AbsVelocity.Z * UnitsToMetres,
                ["movement_state"] = state,
                ["world_id"] = Server.MapName,
            });
        }
    }

    // --- Moderation command execution ---

    private void OnClientAuthorized(int slot, CounterStrikeSharp.API.Modules.Entities.SteamID steamId)
    {
        // Expired bans are purged lazily here and the file is rewritten. An active ban schedules a
        // kick for the next frame.
        var key = steamId.SteamId64.ToString();
        if (!_bans.TryGetValue(key, out var ban)) return;
        if (ban.ExpiresUtc is { } expires && expires <= DateTime.UtcNow)
        {
            _bans.Remove(key);
            SaveBans();
            return;
        }
        // In-game kick must happen outside the network handshake callback.
        var player = Utilities.GetPlayerFromSlot(slot);
        if (player is not null && player.IsValid)
            Server.NextFrame(() => Kick(player, "Banned: " + ban.Reason));
    }

    /// <summary>
    /// Quotes, semicolons and line breaks are replaced so the reason stays one quoted argument of a
    /// single console command.
    /// </summary>
    private static void Kick(CCSPlayerController player, string reason)
    {
        var sanitized = reason.Replace("\"", "'").Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
        Server.ExecuteCommand($"kickid {player.UserId} \"{sanitized}\"");
    }

    // Ban state is owned by and persisted in this plugin.
    private string BanFile => Path.Combine(ModuleDirectory, "bans.json");

    /// <summary>
    /// A missing file or JSON null yields an empty dictionary. Read or parse errors are logged, and
    /// the plugin then starts with no bans.
    /// </summary>
    private Dictionary<string, BanRecord> LoadBans()
    {
        try
        {
            return File.Exists(BanFile)
                ? JsonSerializer.Deserialize<Dictionary<string, BanRecord>>(File.ReadAllText(BanFile)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Logger.LogCollector("Could not read bans.json: " + ex.Message);
            return new();
        }
    }

    /// <summary>
    /// The whole dictionary is rewritten on every change. A write failure is only logged, so the
    /// in-memory bans still apply until the plugin reloads.
    /// </summary>
    private void SaveBans()
    {
        try
        {
            File.WriteAllText(BanFile, JsonSerializer.Serialize(_bans));
        }
        catch (IOException ex)
        {
            Logger.LogCollector("Could not write bans.json: " + ex.Message);
        }
    }

    /// <summary>
    /// Maps one polled command onto a kick, ban or unban and returns an Outcome with a code and
    /// message. It reads command_type, parameters and target.player_id.
    /// </summary>
    private CollectorCore.Outcome Execute(JsonObject command)
    {
        var type = command["command_type"]?.GetValue<string>();
        var payload = command["parameters"] as JsonObject ?? new JsonObject();
        var reason = payload["reason"]!.GetValue<string>();
        var targetId = command["target"]?["player_id"]?.GetValue<string>();

        // The target is validated before dispatch, so a non-numeric target reports INVALID_TARGET
        // even for an unsupported command type.
        if (!ulong.TryParse(targetId, out var steamId64))
            return CollectorCore.Outcome.Fail("INVALID_TARGET", "Target is not a SteamID64.");

        // This is null when the player is offline. Only kick requires an online target; ban and
        // unban act on the stored record.
        var target = HumanPlayers().FirstOrDefault(p => p.SteamID == steamId64);

        switch (type)
        {
            case "kick":
                if (target is null)
                    return CollectorCore.Outcome.Fail("PLAYER_NOT_ONLINE", "Player is not connected to this server.");
                Kick(target, reason);
                return CollectorCore.Outcome.Ok("Player kicked.");

            case "ban":
                // An absent "permanent" field means a permanent ban. A temporary ban needs at
                // least 60 seconds; for example, 3600 expires one hour from now (UTC).
                var permanent = payload["permanent"]?.GetValue<bool>() ?? true;
                DateTime? expires = null;
                if (!permanent)
                {
                    var seconds = payload["duration_seconds"]?.GetValue<long>() ?? 0;
                    if (seconds < 60)
                        return CollectorCore.Outcome.Fail("INVALID_PARAMETERS", "Temporary ban needs duration_seconds >= 60.");
                    expires = DateTime.UtcNow.AddSeconds(seconds);
                }
                // This overwrites any existing ban for the same id, replacing its reason and
                // expiry.
                _bans[steamId64.ToString()] = new BanRecord(reason, expires);
                SaveBans();
                // Kick if present; otherwise the OnClientAuthorized gate denies re-entry.
                if (target is not null) Kick(target, "Banned: " + reason);
                return CollectorCore.Outcome.Ok(permanent
                    ? "Permanent ban stored by the plugin and enforced on connect."
                    : $"Temporary ban until {expires:u}.");

            case "unban":
                // Remove returns false when no record exists, which is reported as NOT_BANNED
                // without touching the file.
                if (!_bans.Remove(steamId64.ToString()))
                    return CollectorCore.Outcome.Fail("NOT_BANNED", "Player is not banned on this server.");
                SaveBans();
                return CollectorCore.Outcome.Ok("Ban removed.");

            default:
                return CollectorCore.Outcome.Fail("COMMAND_UNSUPPORTED",
                    $"Command type '{type}' is not supported by this collector.");
        }
    }

    /// <summary>
    /// A null ExpiresUtc marks a permanent ban, which OnClientAuthorized never purges.
    /// </summary>
    private sealed record BanRecord(string Reason, DateTime? ExpiresUtc);

    /// <summary>Per-command outcome ledger persisted across restarts.</summary>
    private sealed class FileLedger : CollectorCore.ILedgerStore
    {
        /// <summary>
        /// Both methods swallow failures. Load falls back to an empty map, and Save ignores I/O
        /// errors, so the outcomes are then kept only in memory.
        /// </summary>
        private readonly string _file;
        public FileLedger(string file) => _file = file;

        public Dictionary<string, string> Load()
        {
            try
            {
                return File.Exists(_file)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_file)) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                return new();
            }
        }

        public void Save(Dictionary<string, string> outcomes)
        {
            try
            {
                File.WriteAllText(_file, JsonSerializer.Serialize(outcomes));
            }
            catch (IOException)
            {
            }
        }
    }
}

/// <summary>
/// All collector messages go out at warning level through a fixed template, so braces in the
/// message text are not read as placeholders.
/// </summary>
internal static class LoggerExtensions
{
    public static void LogCollector(this ILogger logger, string message) => logger.LogWarning("{Message}", message);
}
