using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALVIVEL.Sentinel;

public sealed partial class CollectorCore
{
    /// <summary>
    /// Runs one polled command at most once and reports its outcome. The ledger keeps every
    /// outcome by command id, so a command seen before (perhaps before a restart) is reported
    /// again from the ledger and never run twice.
    /// </summary>
    private async Task HandleCommandAsync(JsonObject command, Func<JsonObject, Outcome> executor, Action<Action> onGameThread)
    {
        // The result is posted under the command's id, so a command without one cannot be
        // reported and is skipped.
        if (command["command_id"] is not JsonValue idValue || !idValue.TryGetValue<string>(out var id))
        {
            _warn("Command without a command_id skipped.");
            return;
        }

        string? stored;
        lock (_lock)
        {
            _ledger.TryGetValue(id, out stored);
        }

        Outcome outcome;
        if (stored is not null)
        {
            outcome = JsonSerializer.Deserialize<Outcome>(stored, Json)!;
        }
        else
        {
            // The command runs on the game thread. An exception there is handed to this await,
            // so the poll ends instead of waiting for ever.
            var done = new TaskCompletionSource<Outcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            onGameThread(() =>
            {
                try
                {
                    done.SetResult(ExecuteChecked(command, executor));
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            outcome = await done.Task.ConfigureAwait(false);

            // The outcome is saved before it is reported, so a restart after this point reports it
            // again instead of running the command twice.
            lock (_lock)
            {
                _ledger[id] = JsonSerializer.Serialize(outcome, Json);
                _ledgerStore.Save(_ledger);
            }
        }

        await ReportAsync(id, outcome.ErrorCode is null ? "succeeded" : "failed", outcome.Message, outcome.ErrorCode)
            .ConfigureAwait(false);
    }
}
