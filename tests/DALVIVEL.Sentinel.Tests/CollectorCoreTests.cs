/*
 * Tests CollectorCore through a fake Http delegate that records each request with its parsed body.
 * The delegate answers with the status codes the test queues, 200 once the queue is empty, and a
 * negative entry throws IOException as if the transport had failed. GET requests get the commands
 * JSON, and every other request gets an error body with code X, which the expected warnings quote.
 * MemoryLedger stands in for the ledger, so a second core built on the same ledger behaves as it
 * would after a restart.
 */
namespace DALVIVEL.Sentinel.Tests;

using System.Text.Json.Nodes;
using Xunit;

/// <summary>CollectorCore through its injected Http delegate.</summary>
public class CollectorCoreTests
{
    /// <summary>
    /// Guarded by the lock in Http, which also covers the dequeue from _statuses, so each recorded
    /// request is paired with the status it was given.
    /// </summary>
    private readonly List<(string Method, string Path, JsonNode? Body)> _requests = new();
    /// <summary>
    /// Holds one status for each coming request, used in order; -1 makes Http throw instead of
    /// answering.
    /// </summary>
    private readonly Queue<int> _statuses = new();
    private readonly List<string> _warnings = new();
    private string _commands = """{"commands":[]}""";

    /// <summary>
    /// maxBatch caps the events sent in one batch, and maxQueued caps the events held before the
    /// oldest are dropped, as the first two tests show.
    /// </summary>
    private CollectorCore Core(int maxBatch = 10, int maxQueued = 100, MemoryLedger? ledger = null) =>
        new("cs2", "1.0.0", Http, maxBatch, maxQueued, ledger ?? new MemoryLedger(), w => { lock (_warnings) _warnings.Add(w); });

    private Task<CollectorCore.Response> Http(string method, string path, string? body)
    {
        lock (_requests)
        {
            _requests.Add((method, path, body is null ? null : JsonNode.Parse(body)));
            var status = _statuses.Count > 0 ? _statuses.Dequeue() : 200;
            if (status < 0) throw new IOException("transport down");
            return Task.FromResult(new CollectorCore.Response(status, method == "GET" ? _commands : """{"error":{"code":"X"}}"""));
        }
    }

    /// <summary>
    /// The event data carries i = 0, 1 and 2, so Numbers can show which events a batch carried and
    /// in what order.
    /// </summary>
    private static void EnqueueThree(CollectorCore core)
    {
        for (var i = 0; i < 3; i++)
        {
            core.Enqueue("test", null, new() { ["i"] = i });
        }
    }

    private static IEnumerable<int> Numbers(JsonNode batch) =>
        batch["events"]!.AsArray().Select(e => (int)e!["data"]!["i"]!);

    /// <summary>
    /// With maxBatch 2, events 0 and 1 form the first batch. That batch survives the thrown send
    /// and the 503, and the third flush falls inside the backoff and sends nothing. Two minutes on,
    /// the identical body goes out again, is refused with 400 and is dropped. The fourth request
    /// then carries event 2, with sequence number 2.
    /// </summary>
    [Fact]
    public async Task RetriedBatchKeepsItsIdentityAfterBackoff_RejectedBatchIsDropped()
    {
        var core = Core(maxBatch: 2);
        EnqueueThree(core);

        _statuses.Enqueue(-1);
        _statuses.Enqueue(503);
        _statuses.Enqueue(400);
        await Assert.ThrowsAsync<IOException>(() => core.FlushAsync(DateTime.UtcNow)); // the transport throws
        await core.FlushAsync(DateTime.UtcNow); // 503: held for a retry
        await core.FlushAsync(DateTime.UtcNow); // still in backoff: nothing is sent
        Assert.Equal(2, _requests.Count);
        await core.FlushAsync(DateTime.UtcNow.AddMinutes(2)); // the same batch again, now rejected
        await core.FlushAsync(DateTime.UtcNow.AddMinutes(2)); // the next batch

        var batches = _requests.Select(r => r.Body!).ToList();
        Assert.Equal(4, batches.Count);
        Assert.Single(batches.Take(3).Select(b => b.ToJsonString()).Distinct());
        Assert.Equal(new[] { 0, 1 }, Numbers(batches[0]));
        Assert.Equal(new[] { 2 }, Numbers(batches[3]));
        Assert.Equal(2, (long)batches[3]["collector"]!["sequence_number"]!);
        Assert.Contains(_warnings, w => w.StartsWith("Telemetry send failed (HTTP 503)"));
        Assert.Contains("Telemetry batch rejected (HTTP 400): X", _warnings);
    }

    /// <summary>
    /// With room for two events, the third pushes out event 0. The heartbeat is the first request
    /// and takes the queued 500, reporting 4 players, a depth of 2 and 1 drop. The flush after it
    /// still sends events 1 and 2.
    /// </summary>
    [Fact]
    public async Task FullQueueDropsTheOldest_HeartbeatReportsDepthAndDrops()
    {
        var core = Core(maxQueued: 2);
        EnqueueThree(core);

        _statuses.Enqueue(500);
        await core.HeartbeatAsync(4);
        await core.FlushAsync(DateTime.UtcNow);

        var heartbeat = _requests[0].Body!;
        Assert.Equal("/collector/heartbeat", _requests[0].Path);
        Assert.Equal((4, 2, 1), ((int)heartbeat["online_players"]!, (int)heartbeat["queue_depth"]!, (int)heartbeat["dropped_events"]!));
        Assert.Contains("Heartbeat failed (HTTP 500): X", _warnings);
        Assert.Equal(new[] { 1, 2 }, Numbers(_requests[1].Body!));
    }

    [Fact]
    public async Task CommandRunsOnceOnTheGameThread_AndIsReportedAgainFromTheLedger()
    {
        _commands = """
            {"commands":[{"command_id":"c1","parameters":{"reason":"r"}},{"command_id":"c2","parameters":{"reason":"r"}},
                         {"parameters":{"reason":"r"}}]}
            """;
        var ledger = new MemoryLedger();
        var runs = new List<string>();
        var onGameThread = false;
        // Fails the test when called off the game thread; the first run succeeds and every later
        // run fails with NOPE.
        CollectorCore.Outcome Execute(JsonObject command)
        {
            Assert.True(onGameThread);
            runs.Add((string)command["command_id"]!);
            return runs.Count == 1 ? CollectorCore.Outcome.Ok("done") : CollectorCore.Outcome.Fail("NOPE", "not done");
        }

        void GameThread(Action action)
        {
            onGameThread = true;
            action();
            onGameThread = false;
        }

        var core = Core(ledger: ledger);
        await core.PollCommandsAsync(Execute, GameThread);
        await core.PollCommandsAsync(Execute, GameThread);
        await Core(ledger: ledger).PollCommandsAsync(Execute, GameThread); // as after a restart

        // Each command ran once although every poll handed it out. The later polls, including the
        // one from the new core, post the stored outcomes again, so the same two results appear
        // three times. A succeeded result has no error code, hence the double space.
        Assert.Equal(new[] { "c1", "c2" }, runs);
        Assert.Equal(new[] { "c1", "c2" }, ledger.Saved.Keys);
        var results = _requests.Where(r => r.Method == "POST")
            .Select(r => $"{r.Path} {r.Body!["status"]} {r.Body["error_code"]} {r.Body["result"]!["message"]}").ToList();
        var once = new[]
        {
            "/collector/commands/c1/result succeeded  done",
            "/collector/commands/c2/result failed NOPE not done",
        };
        Assert.Equal(once.Concat(once).Concat(once), results);
        Assert.Contains("Command without a command_id skipped.", _warnings);
    }

    [Fact]
    public async Task ExceptionOnTheGameThreadEndsThePoll_TheNextPollRuns()
    {
        // A reason that is not a string throws inside ExecuteChecked.
        _commands = """{"commands":[{"command_id":"c1","parameters":{"reason":5}}]}""";
        var core = Core();
        Task Poll() => core.PollCommandsAsync(_ => CollectorCore.Outcome.Ok("done"), action => Task.Run(action));

        await Assert.ThrowsAsync<InvalidOperationException>(Poll);
        await Assert.ThrowsAsync<InvalidOperationException>(Poll);
        // Each throwing poll still made its GET, so a failed poll does not keep the next one from
        // asking for commands.
        Assert.Equal(2, _requests.Count(r => r.Method == "GET"));
    }

    [Fact]
    public void ExecuteCheckedGuardsTheExecutor()
    {
        var ran = 0;
        CollectorCore.Outcome Check(string json, Func<JsonObject, CollectorCore.Outcome>? executor = null) =>
            CollectorCore.ExecuteChecked(JsonNode.Parse(json)!.AsObject(), executor ?? (_ =>
            {
                ran++;
                return CollectorCore.Outcome.Ok("done");
            }));

        // A blank reason, an unparsable expires_at and a past one are each refused before the
        // executor runs, so the count stays at zero.
        Assert.Equal("INVALID_PARAMETERS", Check("""{"parameters":{"reason":" "}}""").ErrorCode);
        Assert.Equal("INVALID_PARAMETERS", Check("""{"parameters":{"reason":"r"},"expires_at":"soon"}""").ErrorCode);
        Assert.Equal("COMMAND_EXPIRED", Check("""{"parameters":{"reason":"r"},"expires_at":"2020-01-01T00:00:00Z"}""").ErrorCode);
        Assert.Equal(0, ran);
        Assert.Null(Check("""{"parameters":{"reason":"r"},"expires_at":"2099-01-01T00:00:00"}""").ErrorCode);
        // An executor that throws gives EXECUTION_FAILED, and the exception's own text does not
        // reach the message.
        var failed = Check("""{"parameters":{"reason":"r"}}""", _ => throw new IOException("secret"));
        Assert.Equal("EXECUTION_FAILED", failed.ErrorCode);
        Assert.DoesNotContain("secret", failed.Message);
    }

    /// <summary>
    /// Load and Save both copy the dictionary, so the core never shares an instance with Saved, and
    /// Saved holds exactly what was last saved.
    /// </summary>
    private sealed class MemoryLedger : CollectorCore.ILedgerStore
    {
        public Dictionary<string, string> Saved { get; private set; } = new();

        public Dictionary<string, string> Load() => new(Saved);

        public void Save(Dictionary<string, string> outcomes) => Saved = new(outcomes);
    }
}
