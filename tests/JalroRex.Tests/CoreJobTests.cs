/*
 * Tests the core job services through a TestApp fixture: settings persistence, offline sign-in,
 * project and revision storage, scope items, pricing defaults, totals and the device library. Each
 * test works against the repositories and services that TestApp exposes. Several tests build on
 * its CreatePricedProject job, whose figures the totals tests trace by hand. xUnit creates a new
 * instance of the class for every test, so each test gets its own TestApp, and Dispose tears it
 * down afterwards.
 */
using JalroRex.AppCore.Auth;
using JalroRex.Core.Models;
using JalroRex.Core.Repo;
using JalroRex.Core.Services;
using Xunit;

namespace JalroRex.Tests;

public sealed class CoreJobTests : IDisposable
{
    private readonly TestApp _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public void FirstRunWritesDefaultsAndSavedSettingsAreReadBack()
    {
        // The fixture's startup alone must create both the settings file and the database, and 125
        // is the default labor rate written on first run.
        Assert.True(File.Exists(_app.Settings.Paths.SettingsFilePath));
        Assert.True(File.Exists(_app.Settings.Paths.DatabasePath));
        Assert.Equal(125m, _app.Settings.Current.DefaultLaborRate);

        _app.Settings.Current.DefaultLaborRate = 140m;
        _app.Settings.Current.Branding.CompanyName = "Northwind Security";
        _app.Settings.Save();

        // A fresh service built with no arguments finds the same settings file, so the values
        // checked here come from disk rather than from the first instance.
        var reloaded = new SettingsService();
        reloaded.LoadOrCreateDefaults();
        Assert.Equal(140m, reloaded.Current.DefaultLaborRate);
        Assert.Equal("Northwind Security", reloaded.Current.Branding.CompanyName);
    }

    [Fact]
    public async Task OfflineSignInWithNothingCachedFailsAndLeavesNoSession()
    {
        // A new AuthService has no cached session, so the offline path must report the failure in
        // its result rather than throw, and must leave CurrentSession unset.
        var auth = new AuthService();

        var result = await auth.TryOfflineSignInAsync();

        Assert.False(result.IsSuccess);
        Assert.Equal("No cached session.", result.Error);
        Assert.Null(auth.CurrentSession);
    }

    [Fact]
    public void CreatedProjectStartsWithRev1AndUpdatesAreReadBack()
    {
        // Creating a project also creates its first revision, named "Rev 1", so GetRevisions
        // returns exactly one entry.
        var project = _app.Projects.CreateProject(new ProjectHeader { JobName = "Warehouse" });
        Assert.Equal("Rev 1", _app.Projects.GetRevisions(project.ProjectId).Single().RevisionName);

        project.CustomerCompany = "Contoso";
        project.SiteCity = "Tulsa";
        _app.Projects.UpdateProject(project);

        // Reading back through GetProjects checks that the job name survives UpdateProject
        // alongside the two new fields.
        var stored = _app.Projects.GetProjects().Single();
        Assert.Equal(("Warehouse", "Contoso", "Tulsa"), (stored.JobName, stored.CustomerCompany, stored.SiteCity));
    }

    [Fact]
    public void RevisionFromSourceCopiesItemsAndPricingWithTheNextNumber()
    {
        // CreatePricedProject returns a job whose source revision already carries scope items and
        // a stored travel fee of 200.
        var (project, source) = _app.CreatePricedProject();

        var copy = _app.Projects.CreateRevisionFrom(project.ProjectId, source.RevisionId, "Rev 2");

        // The revision number comes out as the next one after the source's 1, while the name is
        // whatever the caller passes.
        Assert.Equal(2, copy.RevisionNumber);
        Assert.Equal(
            _app.Projects.GetScopeItems(source.RevisionId).Select(i => i.Description),
            _app.Projects.GetScopeItems(copy.RevisionId).Select(i => i.Description));
        Assert.Equal(200m, _app.Projects.GetPricing(copy.RevisionId, _app.Settings.Current).Adders.TravelFee);
        // GetRevisions lists the newest revision first, so index 0 is the copy.
        Assert.Equal(copy.RevisionId, _app.Projects.GetRevisions(project.ProjectId)[0].RevisionId);
    }

    [Fact]
    public void ScopeItemIsInsertedThenUpdatedInPlaceThenDeleted()
    {
        var project = _app.Projects.CreateProject(new ProjectHeader { JobName = "Scope" });
        var revision = _app.Projects.GetRevisions(project.ProjectId).Single();
        var item = new ScopeItem { RevisionId = revision.RevisionId, Description = "Card Reader", Category = SystemCategory.Access };

        // The first upsert inserts the item and writes the new ItemId back into the same object.
        // The second upsert, with that id set, updates the row instead of adding another, so
        // Single still holds.
        _app.Projects.UpsertScopeItem(item);
        Assert.True(item.ItemId > 0);
        item.Quantity = 3;
        _app.Projects.UpsertScopeItem(item);
        var stored = _app.Projects.GetScopeItems(revision.RevisionId).Single();
        Assert.Equal((item.ItemId, 3m), (stored.ItemId, stored.Quantity));

        _app.Projects.DeleteScopeItem(item.ItemId);
        Assert.Empty(_app.Projects.GetScopeItems(revision.RevisionId));
    }

    [Fact]
    public void PricingWithoutStoredRowTakesSettingsDefaultsAndSavedPricingRoundTrips()
    {
        // These are set before the revision exists, because with no stored pricing row GetPricing
        // fills tax and overhead from the current settings.
        _app.Settings.Current.DefaultOverheadPercent = 12m;
        _app.Settings.Current.DefaultTaxRatePercent = 7m;
        var project = _app.Projects.CreateProject(new ProjectHeader { JobName = "Pricing" });
        var revision = _app.Projects.GetRevisions(project.ProjectId).Single();

        var pricing = _app.Projects.GetPricing(revision.RevisionId, _app.Settings.Current);
        Assert.Equal(7m, pricing.Tax.TaxRatePercent);
        // All eight category operations take the 12 overhead from settings, while the 15 profit
        // and 35 technician payout are defaults that this test never sets.
        Assert.All(new[] { pricing.OpCctv, pricing.OpAccess, pricing.OpIntrusion, pricing.OpFireAlarm, pricing.OpData, pricing.OpAudio, pricing.OpCustom, pricing.OpGeneral },
            op => Assert.Equal((12m, 15m, 35m), (op.OverheadPercent, op.ProfitPercent, op.TechnicianPayoutPercent)));

        pricing.OpAccess.ProfitPercent = 22m;
        pricing.Adders.Rentals.Add(new RentalLine { Name = "Scissor lift", Amount = 450m });
        pricing.ProposalMode = ProposalMode.Itemized;
        _app.Projects.SavePricing(revision.RevisionId, pricing);

        // Once SavePricing has run, the stored row wins over the settings defaults, and
        // RentalsTotal sums the rental lines, here the single 450.
        var stored = _app.Projects.GetPricing(revision.RevisionId, _app.Settings.Current);
        Assert.Equal(22m, stored.OpAccess.ProfitPercent);
        Assert.Equal(450m, stored.Adders.RentalsTotal);
        Assert.Equal(ProposalMode.Itemized, stored.ProposalMode);
    }

    [Fact]
    public void GrandTotalMatchesTheHandWorkedFigure()
    {
        var (project, revision) = _app.CreatePricedProject();

        var totals = _app.Totals.ComputeTotals(project, revision);

        // CCTV: 4 x 50 x 1.35 = 270 material, 4 x 0.5 x 125 = 250 labor; overhead 10% of 520 = 52,
        // profit 15% of 572 = 85.80, so 657.80. General: 100 + travel 200 = 300. Admin fee 10% of
        // labor = 25. Tax 8% of materials (270 + 100) = 29.60.
        Assert.Equal(657.80m, totals.CategoryTotals[SystemCategory.CCTV]);
        Assert.Equal(300m, totals.CategoryTotals[SystemCategory.General]);
        Assert.Equal(25m, totals.AdminFee);
        Assert.Equal(29.60m, totals.Tax);
        // 1012.40 = 657.80 CCTV + 300 General + 25 admin fee + 29.60 tax. The 30.03 payout equals
        // 35% of the 85.80 CCTV profit.
        Assert.Equal(1012.40m, totals.GrandTotal);
        Assert.Equal(30.03m, totals.CategoryTechPayout[SystemCategory.CCTV]);
    }

    [Fact]
    public void DeviceLibraryChangesAreReadBackByANewService()
    {
        // The service points at the app data directory, so the second instance further down reads
        // the same stored library.
        var devices = new DeviceService(_app.Settings.Paths.AppDataDir);
        devices.Initialize();
        devices.Add(new SavedDevice("Dome Camera", "CCTV", 180m, 35m, "Mount", 1.5m, 125m));
        devices.Add(new SavedDevice("Card Reader", "Access", 95m, 35m, "Install", 1m, 125m));

        var reader = devices.GetAll().Single(d => d.Name == "Card Reader");
        // Ids follow insertion order starting at 1, so the dome camera is 1 and the card reader is
        // 2.
        Assert.Equal(2, reader.Id);
        reader.MaterialBaseCost = 110m;
        devices.Update(reader);
        devices.Delete(1);

        var reloaded = new DeviceService(_app.Settings.Paths.AppDataDir);
        reloaded.Initialize();
        var stored = Assert.Single(reloaded.GetAll());
        Assert.Equal(("Card Reader", 110m), (stored.Name, stored.MaterialBaseCost));

        reloaded.Add(new SavedDevice { Name = "Keypad" });
        // After id 1 is deleted and the library reloaded, the next device gets 3, so ids are not
        // reused.
        Assert.Equal(3, reloaded.GetAll().Single(d => d.Name == "Keypad").Id);
    }
    [Fact]
    public void CorruptSettingsFileFallsBackToDefaultsWithoutOverwritingIt()
    {
        // The file the fixture created is overwritten with text that is not valid JSON.
        File.WriteAllText(_app.Settings.Paths.SettingsFilePath, "{ not json");

        var settings = new SettingsService();
        settings.LoadOrCreateDefaults();

        Assert.Equal(125m, settings.Current.DefaultLaborRate);
        // Loading falls back to in-memory defaults and leaves the unreadable file on disk exactly
        // as it was.
        Assert.Equal("{ not json", File.ReadAllText(settings.Paths.SettingsFilePath));
    }

    [Fact]
    public void AdderModesMultiplyByTheirCountsAndDisabledTaxAddsNothing()
    {
        var (project, revision) = _app.CreatePricedProject();
        var pricing = _app.Projects.GetPricing(revision.RevisionId, _app.Settings.Current);
        // Per-visit travel and per-night lodging multiply their fees by these counts, and a
        // Percent ladder fee takes a share of labor.
        pricing.Adders.TravelMode = "PerVisit";
        pricing.Adders.TravelVisits = 3;
        pricing.Adders.LodgingEnabled = true;
        pricing.Adders.LodgingMode = "PerNight";
        pricing.Adders.LodgingNights = 2;
        pricing.Adders.LodgingFee = 150;
        pricing.Adders.LadderEnabled = true;
        pricing.Adders.LadderMode = FeeMode.Percent;
        pricing.Adders.LadderValue = 4;
        pricing.Adders.CadEnabled = true;
        pricing.Adders.CadValue = 80;
        pricing.Tax.Enabled = false;
        _app.Projects.SavePricing(revision.RevisionId, pricing);

        var totals = _app.Totals.ComputeTotals(project, revision);

        // Travel 3 x 200, lodging 2 x 150, ladder 4% of 250 labor; CAD flat 80; admin 25.
        Assert.Equal((600m, 300m, 10m), (totals.TravelFee, totals.LodgingFee, totals.LadderFee));
        // 1010 = 100 material + 600 travel + 300 lodging + 10 ladder. The CAD 80 sits outside
        // General and is added to the grand total on its own, while disabled tax removes the
        // 29.60.
        Assert.Equal(1010m, totals.CategoryTotals[SystemCategory.General]);
        Assert.Equal(0m, totals.Tax);
        Assert.Equal(657.80m + 1010m + 80m + 25m, totals.GrandTotal);
    }

    [Fact]
    public void BidPackageOfAnotherFormatIsRejectedBeforeAnythingIsWritten()
    {
        // FormatVersion 2 is refused, and the throw must come before any project row is written,
        // which GetProjects then checks.
        var package = new BidPackage { FormatVersion = 2, Project = new ProjectHeader { JobName = "Future" } };

        Assert.Throws<InvalidOperationException>(() => _app.Projects.ImportBidPackage(package));
        Assert.Empty(_app.Projects.GetProjects());
    }
}
