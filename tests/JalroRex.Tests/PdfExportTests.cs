/*
 * Exports proposals and an internal breakdown from a priced TestApp job with PdfExporter, then
 * reads each PDF back as text to check what landed in it. Load gathers the pricing, scope and
 * totals the exporter needs for a revision. Pages returns one text string per page through the
 * project's PdfTextExtractor. The tests cover page breaks with a repeated item header, the split
 * into one file per category, the internal cost columns and logo placement.
 */
using JalroRex.Core.Models;
using JalroRex.Core.Repo;
using JalroRex.Core.Services;
using Xunit;

namespace JalroRex.Tests;

/// <summary>
/// The exports as ProposalPage calls them, each file read back through PdfTextExtractor.
/// </summary>
public sealed class PdfExportTests : IDisposable
{
    private readonly TestApp _app = new();
    private readonly PdfExporter _pdf = new();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Pricing, scope and totals are read fresh from storage, so scope items upserted before the
    /// call are included.
    /// </summary>
    private (ProjectHeader, RevisionHeader, RevisionPricing, IReadOnlyList<ScopeItem>, TotalsSnapshot) Load(ProjectHeader project, RevisionHeader revision) =>
        (project, revision,
         _app.Projects.GetPricing(revision.RevisionId, _app.Settings.Current),
         _app.Projects.GetScopeItems(revision.RevisionId),
         _app.Totals.ComputeTotals(project, revision));

    private static List<string> Pages(string path)
    {
        // The extractor is disposed only after ToList has read every page, so the file is not held
        // open afterwards.
        using var extractor = new PdfTextExtractor(path);
        return extractor.ExtractTextByPage().Select(p => p.Text).ToList();
    }

    [Fact]
    public void CustomerProposalHoldsTheJobItemsAndGrandTotalAndRepeatsTheItemHeaderOnEachPage()
    {
        _app.Settings.Current.Branding.CompanyName = "Northwind Security";
        var (project, revision) = _app.CreatePricedProject();
        // Forty extra lines push the item table past one page, which gives the header check a
        // second page to look at.
        for (int i = 1; i <= 40; i++)
            _app.Projects.UpsertScopeItem(new ScopeItem { RevisionId = revision.RevisionId, Category = SystemCategory.CCTV, Description = $"Bullet Camera {i:00}", Quantity = 1, BaseMaterialCost = 10 });
        var (p, r, pricing, scope, totals) = Load(project, revision);
        var output = _app.PathFor("customer.pdf");

        _pdf.ExportCustomerProposal(output, _app.Settings.Current, p, r, pricing, scope, totals);

        var pages = Pages(output);
        var text = string.Join("\n", pages);
        Assert.True(pages.Count >= 2);
        Assert.Contains(_app.Settings.Current.Branding.CompanyName, text);
        Assert.Contains("Riverside Clinic", text);
        Assert.All(scope, item => Assert.Contains(item.Description, text));
        // C2 uses the current culture's currency format, so the test matches whatever the culture
        // produces.
        Assert.Contains(totals.GrandTotal.ToString("C2"), text);
        Assert.All(pages.Take(2), page => Assert.Contains("Qty Description Material Labor Total", page));
    }

    [Fact]
    public void SplitProposalWritesOneFilePerCategoryPlusGeneralConditions()
    {
        var (project, revision) = _app.CreatePricedProject();
        _app.Projects.UpsertScopeItem(new ScopeItem { RevisionId = revision.RevisionId, Category = SystemCategory.Access, Description = "Card Reader", Quantity = 2, BaseMaterialCost = 90 });
        var (p, r, pricing, scope, totals) = Load(project, revision);
        // The flag is set only on the loaded copy, not saved, and the exporter reads it from the
        // pricing object passed in.
        pricing.ProposalDisplay.SplitProposalsByCategory = true;
        var output = _app.PathFor("split.pdf");

        var message = _pdf.ExportCustomerProposal(output, _app.Settings.Current, p, r, pricing, scope, totals);

        // Three files are written, for CCTV, Access and general conditions, each named from the
        // output path plus a suffix, while the base path itself is never written.
        Assert.Equal("Created 3 category-specific proposals", message);
        Assert.False(File.Exists(output));
        var cctv = string.Join("\n", Pages(_app.PathFor("split-CCTV.pdf")));
        var access = string.Join("\n", Pages(_app.PathFor("split-Access.pdf")));
        var general = string.Join("\n", Pages(_app.PathFor("split-GeneralConditions.pdf")));
        Assert.Contains("IP Dome Camera", cctv);
        Assert.DoesNotContain("Card Reader", cctv);
        Assert.Contains("Card Reader", access);
        Assert.DoesNotContain("IP Dome Camera", access);
        Assert.Contains("Misc Material", general);
        Assert.DoesNotContain("Card Reader", general);
    }

    [Fact]
    public void InternalBreakdownShowsOverheadProfitAndTechnicianPayout()
    {
        var (project, revision) = _app.CreatePricedProject();
        var (p, r, pricing, scope, totals) = Load(project, revision);
        var output = _app.PathFor("internal.pdf");

        _pdf.ExportInternalBreakdown(output, _app.Settings.Current, p, r, pricing, scope, totals);

        var text = string.Join("\n", Pages(output));
        // One CCTV row: 520 subtotal, 52 overhead, 85.80 profit, 30.03 technician payout and
        // 657.80 total, the same figures the core totals test works out by hand.
        Assert.Contains("CCTV $520.00 $52.00 $85.80 $30.03 $657.80", text);
        Assert.Contains("Overhead & Profit Summary (Internal)", text);
    }

    [Fact]
    public void LogoLandsInTheProposalAndAMissingLogoFileIsLeftOut()
    {
        var (project, revision) = _app.CreatePricedProject();
        var (p, r, pricing, scope, totals) = Load(project, revision);
        var logo = _app.PathFor("logo.png");
        // The two images are written as .png and .bmp files, so the logo is checked with both
        // extensions.
        File.WriteAllBytes(logo, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAECAIAAAA8r+mnAAAAEUlEQVR4nGM4ISeHFTFQTwIAbv4ggUBHKgEAAAAASUVORK5CYII="));
        var bmpLogo = _app.PathFor("logo.bmp");
        File.WriteAllBytes(bmpLogo, Convert.FromBase64String(
            "Qk1GAAAAAAAAADYAAAAoAAAAAgAAAAIAAAABABgAAAAAABAAAAATCwAAEwsAAAAAAAAAAAAAAAD//wAAAAAAAP//AAAAAA=="));

        // Points the shared branding at the given logo, exports to a file named after that logo,
        // and returns the images found on page 1.
        List<UglyToad.PdfPig.Content.IPdfImage> FirstPageImages(string logoPath)
        {
            var output = _app.PathFor(Path.GetFileName(logoPath) + ".pdf");
            _app.Settings.Current.Branding.LogoPath = logoPath;
            _pdf.ExportCustomerProposal(output, _app.Settings.Current, p, r, pricing, scope, totals);
            using var document = UglyToad.PdfPig.PdfDocument.Open(output);
            return document.GetPage(1).GetImages().ToList();
        }

        Assert.Single(FirstPageImages(logo));
        Assert.Single(FirstPageImages(bmpLogo));
        // A logo path with no file behind it still exports, just with no image on the page.
        Assert.Empty(FirstPageImages(_app.PathFor("missing.png")));
    }
}
