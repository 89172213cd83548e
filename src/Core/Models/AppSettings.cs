/*
 * Application-wide settings: file locations, company branding, the labor task list and default
 * pricing percentages. AppSettings is the root object that SettingsService reads from and writes
 * to JSON, so its nested CompanyBranding and LaborTasks travel in the same file. Percent values
 * are whole numbers, so 35m means 35 percent.
 */
using System.Collections.ObjectModel;

namespace JalroRex.Core.Models
{
    /// <summary>
    /// Paths start empty and are filled in by SettingsService.LoadOrCreateDefaults.
    /// </summary>
    public sealed class AppPaths
    {
        public string AppDataDir { get; set; } = "";
        public string SettingsFilePath { get; set; } = "";
        public string DatabasePath { get; set; } = "";
    }

    public sealed class CompanyBranding
    {
        public string CompanyName { get; set; } = "Sample Security Contractors";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string Website { get; set; } = "www.contractor.example";
        public string AddressLine { get; set; } = "";
        public string LogoPath { get; set; } = "";
    }

    public sealed class LaborTask
    {
        public string Name { get; set; } = "";
        public decimal DefaultHours { get; set; }
    }

    public sealed class AppSettings
    {
        public CompanyBranding Branding { get; set; } = new CompanyBranding();

        public decimal DefaultLaborRate { get; set; } = 125m;

        /// <summary>
        /// ObservableCollection raises change notifications, so bound lists update when tasks are
        /// added or removed. It starts empty, with no built-in tasks.
        /// </summary>
        public ObservableCollection<LaborTask> LaborTasks { get; set; } = new();

        public decimal DefaultMaterialMarkupPercent { get; set; } = 35m;

        public decimal DefaultTaxRatePercent { get; set; } = 0m;

        // Overhead and Profit defaults (percentages)
        public decimal DefaultOverheadPercent { get; set; } = 10m; // default overhead
        public decimal DefaultProfitPercent { get; set; } = 15m; // default profit
        public decimal DefaultTechPayoutPercent { get; set; } = 35m; // default technician payout %

        /// <summary>
        /// Stored as free text. "FollowSystem" is the only value named here.
        /// </summary>
        public string ThemeMode { get; set; } = "FollowSystem";

        public string RemoteBidApiUrl { get; set; } = "https://www.contractor.example/api/bids.php";
    }
}
