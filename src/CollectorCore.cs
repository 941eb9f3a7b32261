/*
 * Buffers telemetry events in a bounded in-memory queue, ships them to the collector endpoint one
 * batch at a time, posts heartbeats, and polls for commands whose results can be posted back.
 * Enqueue appends events under the shared lock. FlushAsync turns the oldest events into a single
 * in-flight batch and resends that same batch until the server accepts it or permanently rejects
 * it. The _sending and _polling flags stop concurrent callers from overlapping a flush or a poll.
 * ExecuteChecked checks a command's reason and deadline before the executor runs, and turns thrown
 * exceptions into failure outcomes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALVIVEL.Sentinel;

/// <summary>
/// The collector: batch sends with stable identities and bounded exponential backoff,
/// heartbeats, and platform-action command polling with idempotent execution. Transport
/// and clock are injected so this logic is unit-testable without a game server. The
/// core is thread-safe (called from the game thread and timers).
/// </summary>
public sealed partial class CollectorCore
{
    /// <summary>
    /// FlushAsync treats Status 0 like 429 and 5xx, so a transport can report a connection failure
    /// as 0 to get a retry.
    /// </summary>
    public sealed record Response(int Status, string Body);
    /// <summary>
    /// A null ErrorCode marks success; Fail always carries a code.
    /// </summary>
    public sealed record Outcome(string? ErrorCode, string Message)
    {
        public static Outcome Ok(string message) => new(null, message);
        public static Outcome Fail(string code, string message) => new(code, message);
    }

    /// <summary>
    /// Callers pass a null jsonBody for requests without a body, as the command poll does.
    /// </summary>
    public delegate Task<Response> Http(string method, string path, string? jsonBody);

    public string InstanceId { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Durable command-outcome ledger: loaded at construction, saved on every new outcome.
    /// </summary>
    public interface ILedgerStore
    {
        Dictionary<string, string> Load();
        void Save(Dictionary<string, string> outcomes);
    }

    public const int SchemaVersion = 1;
    /// <summary>
    /// With Never, null values such as player_id or platform_action_id are written as explicit JSON
    /// nulls rather than left out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Guards the queue, the sequence and dropped counters, the in-flight batch, the retry state
    /// and both busy flags.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _platform;
    private readonly string _version;
    private readonly Http _http;
    private readonly int _maxBatchEvents;
    private readonly int _maxQueuedEvents;
    private readonly ILedgerStore _ledgerStore;
    private readonly Dictionary<string, string> _ledger;
    private readonly Action<string> _warn;

    private readonly LinkedList<Dictionary<string, object?>> _queue = new();
    private long _sequence;
    private long _dropped;
    /// <summary>
    /// While this is non-null no new batch is formed, so a retry reuses the same batch_id,
    /// sequence_number and events.
    /// </summary>
    private Dictionary<string, object?>? _inFlight;
    private int _attempts;
    /// <summary>
    /// MinValue lets a freshly built batch go out on the same call.
    /// </summary>
    private DateTime _nextAttemptUtc = DateTime.MinValue;
    private bool _sending;
    private bool _polling;

    public CollectorCore(
        string platform,
        string version,
        Http http,
        int maxBatchEvents,
        int maxQueuedEvents,
        ILedgerStore ledgerStore,
        Action<string> warn)
    {
        _platform = platform;
        _version = version;
        _http = http;
        _maxBatchEvents = maxBatchEvents;
        _maxQueuedEvents = maxQueuedEvents;
        _ledgerStore = ledgerStore;
        // The loaded outcomes are copied into a new dictionary, so later changes here do not touch
        // the store's instance.
        _ledger = new Dictionary<string, string>(ledgerStore.Load());
        _warn = warn;
    }

    public int QueueDepth { get { lock (_lock) return _queue.Count; } }
    public long DroppedEvents { get { lock (_lock) return _dropped; } }

    public void Enqueue(string eventType, string? playerId, Dictionary<string, object?> data)
    {
        lock (_lock)
        {
            // Drop-oldest policy: with a limit of 3 and 3 events queued, a fourth event evicts the
            // first and DroppedEvents becomes 1.
            if (_queue.Count >= _maxQueuedEvents)
            {
                _queue.RemoveFirst();
                _dropped++;
            }

            _queue.AddLast(new Dictionary<string, object?>
            {
                ["event_id"] = Guid.NewGuid().ToString(),
                ["event_type"] = eventType,
                ["occurred_at"] = DateTime.UtcNow.ToString("o"),
                ["player_id"] = playerId,
                ["data"] = data ?? new Dictionary<string, object?>(),
            });
        }
    }

    /// <summary>
    /// Sends at most one batch per call. A retryable failure holds the same batch (same ids,
    /// bounded jittered backoff); success or a permanent rejection frees the flight slot for
    /// the next call.
    /// </summary>
    public async Task FlushAsync(DateTime nowUtc)
    {
        Dictionary<string, object?> payload;
        lock (_lock)
        {
            if (_sending)
            {
                return;
            }

            if (_inFlight is null)
            {
                if (_queue.Count == 0)
                {
                    return;
                }

                var events = new List<Dictionary<string, object?>>();
                // With a batch limit of 100 and 250 events queued, the first batch takes the
                // oldest 100 and leaves 150 for later calls.
                while (events.Count < _maxBatchEvents && _queue.Count > 0)
                {
                    events.Add(_queue.First!.Value);
                    _queue.RemoveFirst();
                }

                // The sequence only advances when a new batch is built, so a retried batch keeps
                // its number.
                _sequence++;
                _inFlight = new Dictionary<string, object?>
                {
                    ["batch_id"] = Guid.NewGuid().ToString(),
                    ["schema_version"] = SchemaVersion,
                    ["collector"] = new Dictionary<string, object?>
                    {
                        ["platform"] = _platform,
                        ["version"] = _version,
                        ["instance_id"] = InstanceId,
                        ["sequence_number"] = _sequence,
                    },
                    ["sent_at"] = DateTime.UtcNow.ToString("o"),
                    ["events"] = events,
                };
                _attempts = 0;
                _nextAttemptUtc = DateTime.MinValue;
            }

            // The backoff gate is checked only after the batch exists, so a waiting batch still
            // holds its slot and blocks newer events.
            if (nowUtc < _nextAttemptUtc)
            {
                return;
            }

            // The flag is set and the payload reference captured inside the lock, so the HTTP call
            // can run outside it without a second flush sending in parallel.
            _sending = true;
            payload = _inFlight;
        }

        Response response;
        try
        {
            response = await _http("POST", "/collector/telemetry/batches", JsonSerializer.Serialize(payload, Json))
                .ConfigureAwait(false);
        }
        catch
        {
            // Cleared here too so a throwing send cannot block all future flushes. The batch stays
            // in flight for the next call.
            lock (_lock)
            {
                _sending = false;
            }

            // A throw sets no backoff and leaves _attempts unchanged, so the next call resends at
            // once.
            throw;
        }

        lock (_lock)
        {
            _sending = false;
            if (response.Status is >= 200 and < 300)
            {
                _inFlight = null; // accepted (or duplicate acknowledged)
                return;
            }

            if (response.Status == 0 || response.Status == 429 || response.Status >= 500)
            {
                _attempts++;
                // Attempt 1 gives 2 s times a factor in [0.5, 1.5), so 1 to 3 s. Attempt 6 gives
                // 64, capped to 60, so 30 to 90 s.
                var backoff = Math.Min(60, Math.Pow(2, _attempts)) * (0.5 + Random.Shared.NextDouble());
                _nextAttemptUtc = DateTime.UtcNow.AddSeconds(backoff);
                _warn($"Telemetry send failed (HTTP {response.Status}); retrying the same batch in {backoff:F1}s.");
            }
            else
            {
                // Every other non-2xx status, such as 400, drops the batch, and its events are not
                // sent again.
                _inFlight = null; // permanent rejection: never retry, never replay a batch with new IDs
                _warn($"Telemetry batch rejected (HTTP {response.Status}): {ErrorCode(response.Body)}");
            }
        }
    }

    /// <summary>
    /// Queue depth and dropped count are read under separate locks, so they are not one atomic
    /// snapshot. An exception thrown by the transport reaches the caller.
    /// </summary>
    public async Task HeartbeatAsync(int onlinePlayers)
    {
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["collector_version"] = _version,
            ["instance_id"] = InstanceId,
            ["online_players"] = onlinePlayers,
            ["queue_depth"] = QueueDepth,
            ["dropped_events"] = DroppedEvents,
        }, Json);
        var response = await _http("POST", "/collector/heartbeat", payload).ConfigureAwait(false);
        // A failed heartbeat is only logged and is not retried.
        if (response.Status is < 200 or >= 300)
        {
            _warn($"Heartbeat failed (HTTP {response.Status}): {ErrorCode(response.Body)}");
        }
    }

    public async Task PollCommandsAsync(Func<JsonObject, Outcome> executor, Action<Action> onGameThread)
    {
        lock (_lock)
        {
            // A second caller returns at once while a poll is still running.
            if (_polling)
            {
                return;
            }

            _polling = true;
        }

        try
        {
            var response = await _http("GET", "/collector/commands", null).ConfigureAwait(false);
            if (response.Status is < 200 or >= 300)
            {
                // A 429 response ends the poll without a warning.
                if (response.Status != 429)
                {
                    _warn($"Command poll failed (HTTP {response.Status}).");
                }

                return;
            }

            JsonArray commands;
            try
            {
                // A body of null, or one whose commands field is missing or not an array, yields
                // an empty list.
                commands = (JsonNode.Parse(response.Body)?["commands"] as JsonArray) ?? new JsonArray();
            }
            catch (JsonException)
            {
                _warn("Command poll returned an unparseable response.");
                return;
            }

            // Entries that are not objects are skipped. Commands are awaited one after another in
            // server order.
            foreach (var node in commands)
            {
                if (node is JsonObject command)
                {
                    await HandleCommandAsync(command, executor, onGameThread).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so polling is never left
            // blocked.
            lock (_lock)
            {
                _polling = false;
            }
        }
    }

    /// <summary>
    /// The error fields are added only when errorCode is set. platform_action_id is always sent as
    /// null.
    /// </summary>
    private async Task ReportAsync(string id, string status, string message, string? errorCode)
    {
        var body = new Dictionary<string, object?>
        {
            ["status"] = status,
            ["executed_at"] = DateTime.UtcNow.ToString("o"),
            ["result"] = new Dictionary<string, object?> { ["platform_action_id"] = null, ["message"] = message },
        };
        if (errorCode is not null)
        {
            body["error_code"] = errorCode;
            body["error_message"] = message;
        }

        var response = await _http(
                "POST",
                $"/collector/commands/{id}/result",
                JsonSerializer.Serialize(body, Json))
            .ConfigureAwait(false);
        if (response.Status is < 200 or >= 300)
        {
            _warn($"Result for command {id} not accepted (HTTP {response.Status}).");
        }
    }

    /// <summary>Runs one command through the safety guards (parameters, deadline) and the
    /// executor, converting failures into outcomes — execution cannot block the queue.</summary>
    public static Outcome ExecuteChecked(JsonObject command, Func<JsonObject, Outcome> executor)
    {
        // A missing or non-object parameters field becomes an empty object, which then fails the
        // reason check.
        var parameters = command["parameters"] as JsonObject ?? new JsonObject();
        if (string.IsNullOrWhiteSpace(parameters["reason"]?.GetValue<string>()))
        {
            return Outcome.Fail("INVALID_PARAMETERS", "Command has no reason.");
        }

        // expires_at is optional, and a command without it has no deadline.
        if (command["expires_at"]?.GetValue<string>() is { } expiresText)
        {
            // A timestamp without an offset is read as UTC. One with an offset is converted, so
            // +02:00 moves it back two hours.
            if (!DateTime.TryParse(expiresText, null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out var expiresAt))
            {
                return Outcome.Fail("INVALID_PARAMETERS", "expires_at is not an ISO-8601 instant.");
            }

            // A deadline equal to the current time already counts as expired.
            if (expiresAt <= DateTime.UtcNow)
            {
                return Outcome.Fail("COMMAND_EXPIRED", "Command deadline passed before execution.");
            }
        }

        try
        {
            // Reached only after both guards pass, so the executor never sees a command without a
            // reason or one that has expired.
            return executor(command);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is reported, not its message.
            return Outcome.Fail("EXECUTION_FAILED", $"Game server raised {ex.GetType().Name} while executing the command.");
        }
    }

    private static string ErrorCode(string body)
    {
        try
        {
            // Reads error.code from the body. An empty body is parsed as {} and gives unknown.
            return JsonNode.Parse(string.IsNullOrEmpty(body) ? "{}" : body)?["error"]?["code"]?.GetValue<string>() ?? "unknown";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return "unparseable response";
        }
    }
}
