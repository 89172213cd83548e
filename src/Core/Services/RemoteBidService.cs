using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using JalroRex.Core.Models;

namespace JalroRex.Core.Services;

/// <summary>
/// Exchanges bid packages with the bid server at AppSettings.RemoteBidApiUrl. Every request carries
/// the signed-in session's access token as a bearer token.
/// </summary>
public sealed class RemoteBidService
{
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A request that runs past 30 seconds ends in a TaskCanceledException, which callers handle
    /// like any other failure.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    private sealed class UploadResponse
    {
        public string? BidId { get; set; }
    }

    public async Task<IReadOnlyList<RemoteBidSummary>> ListBidsAsync(string apiUrl, string accessToken)
    {
        var body = await SendAsync(new HttpRequestMessage(HttpMethod.Get, apiUrl), accessToken);
        // A body of JSON null gives an empty list.
        return JsonSerializer.Deserialize<List<RemoteBidSummary>>(body, Json) ?? new List<RemoteBidSummary>();
    }

    public async Task<BidPackage> DownloadBidAsync(string apiUrl, string accessToken, string bidId)
    {
        // This keeps any query the configured URL already has. bidId is escaped, so it cannot add
        // parameters.
        var separator = apiUrl.Contains('?') ? "&" : "?";
        var url = $"{apiUrl}{separator}bidId={Uri.EscapeDataString(bidId)}";
        var body = await SendAsync(new HttpRequestMessage(HttpMethod.Get, url), accessToken);
        return JsonSerializer.Deserialize<BidPackage>(body, Json)
            ?? throw new InvalidOperationException("The bid server returned an empty bid package.");
    }

    /// <summary>
    /// Posts the package and returns its id on the server: a new one when the package had none.
    /// </summary>
    public async Task<string> UploadBidAsync(string apiUrl, string accessToken, BidPackage package)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
        {
            Content = new StringContent(JsonSerializer.Serialize(package, Json), Encoding.UTF8, "application/json")
        };
        var body = await SendAsync(request, accessToken);
        var response = JsonSerializer.Deserialize<UploadResponse>(body, Json);
        if (string.IsNullOrWhiteSpace(response?.BidId))
            throw new InvalidOperationException("The bid server did not return a bid id.");
        return response.BidId;
    }

    /// <summary>
    /// A 401 or 403 answer throws RemoteBidAuthenticationException; any other failure throws with
    /// the status and the body.
    /// </summary>
    private async Task<string> SendAsync(HttpRequestMessage request, string accessToken)
    {
        // The request is disposed after its one send, so every call builds its own.
        using (request)
        {
            // With no token, the request goes without an Authorization header.
            if (!string.IsNullOrWhiteSpace(accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _http.SendAsync(request);
            // The body is read before the status checks, so a failure message can include the
            // server's answer.
            var body = await response.Content.ReadAsStringAsync();

            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new RemoteBidAuthenticationException(
                    $"The bid server rejected your sign-in ({(int)response.StatusCode}). Sign in online again, then retry.");

            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"Bid server request failed ({(int)response.StatusCode} {response.ReasonPhrase}): {body}", null, response.StatusCode);

            return body;
        }
    }
}
