/*
 * Each test starts a fresh bid server on a loopback port, exports a priced TestApp project through
 * ProjectRepository, and exchanges it with RemoteBidService. xUnit calls InitializeAsync before
 * each test, which sets _apiUrl, and afterwards DisposeAsync stops the server while Dispose
 * removes the test's data folder. One test covers the whole upload, list, download and import
 * trip, and the other covers rejected and failing requests.
 */
using System.Net;
using BidServer;
using JalroRex.Core.Models;
using JalroRex.Core.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace JalroRex.Tests;

/// <summary>
/// Bid exchange through ProjectRepository and RemoteBidService against the bid server stand-in,
/// started here on a free loopback port.
/// </summary>
public sealed class RemoteBidTests : IAsyncLifetime, IDisposable
{
    private const string Token = "session-token";
    private readonly TestApp _app = new();
    private readonly RemoteBidService _bids = new();
    private WebApplication _server = null!;
    private string _apiUrl = "";

    public async Task InitializeAsync()
    {
        // Port 0 makes the operating system pick a free port.
        _server = BidServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await _server.StartAsync();
        // The bound address, including the real port, is only known once StartAsync has finished.
        _apiUrl = _server.Urls.Single() + "/api/bids";
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task ProjectRoundTripsThroughTheServerAsANewLocalProject()
    {
        var (project, rev1) = _app.CreatePricedProject();
        var rev2 = _app.Projects.CreateRevisionFrom(project.ProjectId, rev1.RevisionId, "Rev 2");
        _app.Projects.UpsertScopeItem(new ScopeItem { RevisionId = rev2.RevisionId, Category = SystemCategory.Access, Description = "Card Reader", Quantity = 2 });

        var bidId = await _bids.UploadBidAsync(_apiUrl, Token, _app.Projects.ExportBidPackage(project, _app.Settings.Current));
        _app.Projects.SetRemoteBidId(project.ProjectId, bidId);

        var summary = Assert.Single(await _bids.ListBidsAsync(_apiUrl, Token));
        // RevisionCount is 2 because the project holds Rev 1 and Rev 2.
        Assert.Equal((bidId, "Riverside Clinic", "1042", "Acme Health", 2),
            (summary.BidId, summary.JobName, summary.JobNumber, summary.CustomerCompany, summary.RevisionCount));
        Assert.True(DateTimeOffset.UtcNow - summary.UpdatedUtc < TimeSpan.FromMinutes(1));

        var (copy, latest) = _app.Projects.ImportBidPackage(await _bids.DownloadBidAsync(_apiUrl, Token, bidId));

        Assert.NotEqual(project.ProjectId, copy.ProjectId);
        Assert.Equal(bidId, _app.Projects.GetProjects().Single(p => p.ProjectId == copy.ProjectId).RemoteBidId);
        Assert.Equal(new[] { "Rev 2", "Rev 1" }, _app.Projects.GetRevisions(copy.ProjectId).Select(r => r.RevisionName));
        Assert.Equal(
            _app.Projects.GetScopeItems(rev2.RevisionId).Select(i => (i.Description, i.Quantity)),
            _app.Projects.GetScopeItems(latest.RevisionId).Select(i => (i.Description, i.Quantity)));
        Assert.Equal(1012.40m, _app.Totals.ComputeTotals(copy, _app.Projects.GetRevisions(copy.ProjectId)[1]).GrandTotal);

        // The copy carries the same RemoteBidId, so uploading it replaces that bid rather than
        // adding a second one.
        var again = await _bids.UploadBidAsync(_apiUrl, Token, _app.Projects.ExportBidPackage(copy, _app.Settings.Current));
        Assert.Equal(bidId, again);
        Assert.Single(await _bids.ListBidsAsync(_apiUrl, Token));
    }

    [Fact]
    public async Task RequestWithoutTokenIsRejectedAndUnknownBidFailsWithItsStatus()
    {
        await Assert.ThrowsAsync<RemoteBidAuthenticationException>(() => _bids.ListBidsAsync(_apiUrl, ""));

        // A missing bid surfaces as an HttpRequestException that keeps the 404 status and mentions
        // it in the message.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => _bids.DownloadBidAsync(_apiUrl, Token, "no-such-bid"));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        Assert.Contains("404", error.Message);
    }
}
