using System.Globalization;
using JalroRex.Core.Models;
using JalroRex.Core.Repo;
using Microsoft.Data.Sqlite;

// Every test points the app data folder (XDG_DATA_HOME on Linux) at its own folder, so they run one
// at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JalroRex.Tests;

/// <summary>
/// The services joined as AppServices.InitializeAsync joins them, on a fresh app data folder, with
/// the culture set to en-US.
/// </summary>
internal sealed class TestApp : IDisposable
{
    public string DataHome { get; } = Directory.CreateTempSubdirectory("jalrorex-").FullName;
    public SettingsService Settings { get; } = new();
    public ProjectRepository Projects { get; } = new();
    public TotalsService Totals { get; } = new();

    public TestApp()
    {
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Settings.LoadOrCreateDefaults();
        Directory.CreateDirectory(Settings.Paths.AppDataDir);
        Projects.Initialize(Settings.Paths.DatabasePath);
        Totals.Initialize(Projects, Settings);
    }

    public string PathFor(string fileName) => Path.Combine(DataHome, fileName);

    /// <summary>
    /// A project whose grand total is worked out by hand in CoreJobTests: CCTV 4 x 50 at 35% markup
    /// with 4 x 0.5 h at 125, General 1 x 100, flat travel 200, admin fee 10% of labor, tax 8% on
    /// materials.
    /// </summary>
    public (ProjectHeader Project, RevisionHeader Revision) CreatePricedProject()
    {
        var project = Projects.CreateProject(new ProjectHeader { JobName = "Riverside Clinic", JobNumber = "1042", CustomerCompany = "Acme Health" });
        var revision = Projects.GetRevisions(project.ProjectId).Single();
        Projects.UpsertScopeItem(new ScopeItem { RevisionId = revision.RevisionId, Category = SystemCategory.CCTV, Description = "IP Dome Camera", Quantity = 4, BaseMaterialCost = 50, MaterialMarkupPercent = 35, LaborHours = 0.5m, LaborRate = 125 });
        Projects.UpsertScopeItem(new ScopeItem { RevisionId = revision.RevisionId, Category = SystemCategory.General, Description = "Misc Material", Quantity = 1, BaseMaterialCost = 100 });

        var pricing = Projects.GetPricing(revision.RevisionId, Settings.Current);
        pricing.Adders.TravelEnabled = true;
        pricing.Adders.TravelFee = 200;
        pricing.Adders.AdminEnabled = true;
        pricing.Adders.AdminMode = FeeMode.Percent;
        pricing.Adders.AdminValue = 10;
        pricing.Tax.Enabled = true;
        pricing.Tax.TaxRatePercent = 8;
        Projects.SavePricing(revision.RevisionId, pricing);
        return (project, revision);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataHome, recursive: true); } catch (IOException) { }
    }
}
