// Stand-in for the maker's bid server, which can't be had here. It keeps bid packages in memory, or
// as one JSON file a bid in the folder named by --store, and answers on loopback only.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BidServer;

public static class BidServerApp
{
    private sealed record StoredBid(JsonObject Package, DateTimeOffset UpdatedUtc);

    /// <summary>
    /// GET /api/bids lists the stored bids, GET /api/bids?bidId=... returns one (404 when unknown),
    /// POST /api/bids stores a package and answers {"bidId": "..."}. A request without a bearer
    /// token gets 401.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var app = builder.Build();

        var folder = app.Configuration["store"];
        var bids = new ConcurrentDictionary<string, StoredBid>();
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(folder, "*.json"))
                bids[Path.GetFileNameWithoutExtension(file)] = new StoredBid(
                    JsonNode.Parse(File.ReadAllText(file))!.AsObject(), File.GetLastWriteTimeUtc(file));
        }

        app.Use(async (context, next) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || header.Length <= "Bearer ".Length)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync("A bearer token is required.");
                return;
            }
            await next();
        });

        app.MapGet("/api/bids", (string? bidId) =>
        {
            if (bidId != null)
                return bids.TryGetValue(bidId, out var bid)
                    ? Results.Text(bid.Package.ToJsonString(), "application/json")
                    : Results.NotFound($"No bid with id {bidId}.");

            return Results.Json(bids.Select(b => new
            {
                bidId = b.Key,
                jobName = Text(b.Value.Package, "project", "jobName"),
                jobNumber = Text(b.Value.Package, "project", "jobNumber"),
                customerCompany = Text(b.Value.Package, "project", "customerCompany"),
                updatedUtc = b.Value.UpdatedUtc,
                revisionCount = (b.Value.Package["revisions"] as JsonArray)?.Count ?? 0
            }).OrderByDescending(b => b.updatedUtc));
        });

        app.MapPost("/api/bids", async (HttpRequest request) =>
        {
            JsonObject package;
            try
            {
                package = (await JsonNode.ParseAsync(request.Body))?.AsObject()
                    ?? throw new JsonException("The body is empty.");
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return Results.BadRequest("The body is not a bid package: " + ex.Message);
            }

            // A package without an id gets a new one; one with an id replaces the stored package.
            var bidId = package["bidId"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(bidId)) bidId = Guid.NewGuid().ToString("N");
            package["bidId"] = bidId;

            bids[bidId] = new StoredBid(package, DateTimeOffset.UtcNow);
            if (!string.IsNullOrEmpty(folder))
                await File.WriteAllTextAsync(Path.Combine(folder, Path.GetFileName(bidId) + ".json"), package.ToJsonString());

            return Results.Json(new { bidId });
        });

        return app;
    }

    private static string Text(JsonObject package, string section, string field) =>
        package[section]?[field]?.GetValue<string>() ?? "";
}
