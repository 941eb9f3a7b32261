// Stand-in for the platform's collector API that the plugin talks to: a small working replacement
// that checks the bearer key, prints each accepted batch's events, heartbeats and command results,
// and hands out the moderation commands of the --commands file until each has a result.
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var key = app.Configuration["key"] ?? "";
var commands = app.Configuration["commands"] is { } file
    ? JsonNode.Parse(File.ReadAllText(file))!.AsArray()
    : new JsonArray();
var gate = new object();
var acceptedBatches = new HashSet<string>();
var handedOut = new HashSet<string>();
var reported = new HashSet<string>();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != "Bearer " + key)
    {
        await Error(401, "UNAUTHORIZED").ExecuteAsync(context);
        return;
    }

    await next(context);
});

app.MapPost("/collector/telemetry/batches", async (HttpRequest request) =>
{
    var batch = await ReadAsync(request);
    if (batch?["schema_version"]?.ToJsonString() != "1"
        || batch["batch_id"] is not JsonValue batchId || batchId.GetValueKind() != JsonValueKind.String
        || batch["events"] is not JsonArray events)
    {
        return Error(400, "INVALID_BATCH");
    }

    lock (gate)
    {
        // A retried batch keeps its id: acknowledged again, printed once.
        if (!acceptedBatches.Add(batchId.ToString()))
        {
            return Results.Ok();
        }

        var sequence = batch["collector"]?["sequence_number"];
        foreach (var e in events)
        {
            Console.WriteLine($"{sequence} {e?["event_type"]} {e?["player_id"]?.ToString() ?? "-"} {e?["data"]?.ToJsonString()}");
        }
    }

    return Results.Accepted();
});

app.MapPost("/collector/heartbeat", async (HttpRequest request) =>
{
    var heartbeat = (await ReadAsync(request)) as JsonObject ?? new JsonObject();
    Console.WriteLine("heartbeat " + string.Join(' ', heartbeat.Select(p => $"{p.Key}={p.Value}")));
    return Results.Ok();
});

app.MapGet("/collector/commands", () =>
{
    lock (gate)
    {
        var pending = commands.Where(c => !reported.Contains(c?["command_id"]?.ToString() ?? "")).ToList();
        foreach (var command in pending)
        {
            if (command?["command_id"]?.ToString() is { } id)
            {
                handedOut.Add(id);
            }
        }

        return Results.Json(new JsonObject { ["commands"] = new JsonArray(pending.Select(c => c?.DeepClone()).ToArray()) });
    }
});

app.MapPost("/collector/commands/{id}/result", async (string id, HttpRequest request) =>
{
    var result = await ReadAsync(request);
    lock (gate)
    {
        if (!handedOut.Contains(id))
        {
            return Error(404, "COMMAND_NOT_FOUND");
        }

        reported.Add(id);
    }

    Console.WriteLine($"result {id} {result?["status"]} {result?["error_code"]?.ToString() ?? "-"} {result?["result"]?["message"]}");
    return Results.Ok();
});

app.Run();

static IResult Error(int status, string code) => Results.Json(new { error = new { code } }, statusCode: status);

static async Task<JsonNode?> ReadAsync(HttpRequest request)
{
    try
    {
        return await JsonNode.ParseAsync(request.Body);
    }
    catch (JsonException)
    {
        return null;
    }
}
