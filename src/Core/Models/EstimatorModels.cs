/*
 * The data model for one estimate: the project header, numbered revisions, scope line items, and a
 * revision's pricing setup (tax switches, per-category overhead, profit and payout percentages,
 * adders and proposal display flags). ScopeItem works out its own extended material and labor
 * amounts from quantity, cost, markup, hours and rate. TotalsSnapshot only holds results that a
 * calculator sets from outside. Per-category values are reached through RevisionPricing's fixed Op
 * properties and AddersSettings.GetProgrammingFeeForCategory, both keyed by SystemCategory.
 * CategoryNames turns a category into display text, and Custom can carry the project's own name.
 */
using System;
using System.Collections.Generic;

namespace JalroRex.Core.Models
{
    /// <summary>
    /// All three percentages default to 0 until they are set. A value of 10 means 10 percent.
    /// </summary>
    public sealed class CategoryOverheadProfit
    {
        public SystemCategory Category { get; set; }
        // Overhead and Profit for this category
        public decimal OverheadPercent { get; set; }
        public decimal ProfitPercent { get; set; }

        // Technician payout percentage for this category
        public decimal TechnicianPayoutPercent { get; set; }
    }

    public static class CategoryNames
    {
        /// <summary>
        /// Passes null, so Custom always displays as "Custom".
        /// </summary>
        public static string ToDisplay(SystemCategory cat)
            => ToDisplay(cat, null);

        /// <summary>
        /// Custom with a null or whitespace name gives "Custom", while a name such as "Paging" is
        /// returned as given. Enum values not listed fall back to the enum member's name.
        /// </summary>
        public static string ToDisplay(SystemCategory cat, string? customCategoryName)
        {
            return cat switch
            {
                SystemCategory.CCTV => "CCTV",
                SystemCategory.Access => "Access",
                SystemCategory.Intrusion => "Intrusion",
                SystemCategory.FireAlarm => "Fire Alarm",
                SystemCategory.Data => "Data",
                SystemCategory.Audio => "Audio",
                SystemCategory.Custom => string.IsNullOrWhiteSpace(customCategoryName) ? "Custom" : customCategoryName!,
                SystemCategory.General => "General",
                _ => cat.ToString()
            };
        }
    }


    public sealed class ProjectHeader
    {
        public long ProjectId { get; set; }

        public string RemoteBidId { get; set; } = "";

        public string JobName { get; set; } = "";
        public string JobNumber { get; set; } = "";
        public string Estimator { get; set; } = "";

        public string CustomerCompany { get; set; } = "";
        public string CustomerContact { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string CustomerEmail { get; set; } = "";

        // Site
        public string SiteAddress { get; set; } = "";
        public string SiteCity { get; set; } = "";
        public string SiteState { get; set; } = "";
        public string SiteZip { get; set; } = "";

        // Site contact
        public string SiteName { get; set; } = "";
        public string SiteContactName { get; set; } = "";
        public string SiteContactPhone { get; set; } = "";

        public string AssumptionsNotes { get; set; } = "";

        // Custom category name (when SystemCategory.Custom)
        public string CustomCategoryName { get; set; } = "Custom";

        /// <summary>
        /// Both timestamps default to construction time. Nothing in these models advances
        /// UpdatedUtc.
        /// </summary>
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    }

    public sealed class RevisionHeader
    {
        public long RevisionId { get; set; }
        public long ProjectId { get; set; }

        /// <summary>
        /// The number and the name are independent, so changing RevisionNumber to 2 leaves
        /// RevisionName as "R1" unless it is set too.
        /// </summary>
        public int RevisionNumber { get; set; } = 1;
        public string RevisionName { get; set; } = "R1";

        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    }

    public sealed class RentalLine
    {
        public string Name { get; set; } = "Rental";
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// An optional fee line with its own on/off switch. Value is paired with a FeeMode that
    /// defaults to Flat.
    /// </summary>
    public sealed class AdderLine
    {
        public bool Enabled { get; set; }
        public string Name { get; set; } = "";
        public FeeMode Mode { get; set; } = FeeMode.Flat;
        public decimal Value { get; set; }
    }

    public sealed class AddersSettings
    {
        public List<RentalLine> Rentals { get; set; } = new();
        /// <summary>
        /// Recomputed on every read by summing Amount. Null entries count as zero, so 200, 150.50
        /// and a null entry give 350.50. An empty list gives 0.
        /// </summary>
        public decimal RentalsTotal
        {
            get
            {
                decimal sum = 0m;
                foreach (var r in Rentals)
                    sum += r?.Amount ?? 0m;
                return sum;
            }
        }

        // Travel
        public bool TravelEnabled { get; set; }
        public decimal TravelVisits { get; set; } = 1;
        /// <summary>
        /// Travel, lodging and support tech keep their mode as a string, while ladder, lift, CAD,
        /// admin and programming use the FeeMode enum.
        /// </summary>
        public string TravelMode { get; set; } = "Flat";
        public decimal TravelFee { get; set; }
        /// <summary>
        /// A read-only mirror of TravelFee with no separate storage.
        /// </summary>
        public decimal TravelValue => TravelFee;

        // Lodging
        public bool LodgingEnabled { get; set; }
        public decimal LodgingNights { get; set; } = 1;
        public string LodgingMode { get; set; } = "Flat";
        public decimal LodgingFee { get; set; }

        // Support Tech
        public bool SupportTechEnabled { get; set; }
        public decimal SupportTechDays { get; set; } = 1;
        public string SupportTechMode { get; set; } = "Flat";
        public decimal SupportTechFee { get; set; }
        /// <summary>
        /// A read-only mirror of SupportTechFee, in the same way as TravelValue.
        /// </summary>
        public decimal SupportTechValue => SupportTechFee;

        // Ladder
        public bool LadderEnabled { get; set; }
        public FeeMode LadderMode { get; set; } = FeeMode.Flat;
        public decimal LadderValue { get; set; }

        // Lift / Man-Boom
        public bool LiftEnabled { get; set; }
        public FeeMode LiftMode { get; set; } = FeeMode.Flat;
        public decimal LiftValue { get; set; }

        // CAD
        public bool CadEnabled { get; set; }
        public FeeMode CadMode { get; set; } = FeeMode.Flat;
        public decimal CadValue { get; set; }

        // Admin Fee
        public bool AdminEnabled { get; set; }
        public FeeMode AdminMode { get; set; } = FeeMode.Flat;
        public decimal AdminValue { get; set; }

        // Programming
        public bool ProgrammingEnabled { get; set; }
        public FeeMode ProgrammingMode { get; set; } = FeeMode.Flat;
        public decimal ProgrammingValue { get; set; }

        // Per-category programming fee overrides
        public decimal? ProgrammingCctv { get; set; }
        public decimal? ProgrammingAccess { get; set; }
        public decimal? ProgrammingIntrusion { get; set; }
        public decimal? ProgrammingFireAlarm { get; set; }
        public decimal? ProgrammingData { get; set; }
        public decimal? ProgrammingAudio { get; set; }
        public decimal? ProgrammingCustom { get; set; }
        public decimal? ProgrammingGeneral { get; set; }

        /// <summary>
        /// Returns the override for the given category. The result is null when that override was
        /// never set, or when the category is not one of the eight listed.
        /// </summary>
        public decimal? GetProgrammingFeeForCategory(SystemCategory category) => category switch
        {
            SystemCategory.CCTV => ProgrammingCctv,
            SystemCategory.Access => ProgrammingAccess,
            SystemCategory.Intrusion => ProgrammingIntrusion,
            SystemCategory.FireAlarm => ProgrammingFireAlarm,
            SystemCategory.Data => ProgrammingData,
            SystemCategory.Audio => ProgrammingAudio,
            SystemCategory.Custom => ProgrammingCustom,
            SystemCategory.General => ProgrammingGeneral,
            _ => null
        };
    }

    public sealed class TaxSettings
    {
        /// <summary>
        /// Tax is off by default. The flags choose which parts of the price are taxed: materials
        /// are on by default and everything else is off.
        /// </summary>
        public bool Enabled { get; set; } = false;
        public decimal TaxRatePercent { get; set; }
        public bool TaxMaterials { get; set; } = true;
        public bool TaxLabor { get; set; } = false;
        public bool TaxGeneral { get; set; } = false;
        public bool TaxCadFee { get; set; } = false;
        public bool TaxAdminFee { get; set; } = false;
        public bool TaxProgrammingFee { get; set; } = false;
    }

    public sealed class RevisionPricing
    {
        public ProposalMode ProposalMode { get; set; }
        public TaxSettings Tax { get; set; } = new TaxSettings();

        // Per-category overhead & profit settings
        public CategoryOverheadProfit DefaultOp { get; set; } = new CategoryOverheadProfit { Category = SystemCategory.General };
        /// <summary>
        /// Each Op property is a separate object that carries its own Category tag, so changing
        /// OpCctv leaves the others untouched.
        /// </summary>
        public CategoryOverheadProfit OpCctv { get; set; } = new CategoryOverheadProfit { Category = SystemCategory.CCTV };
        public CategoryOverheadProfit OpAccess { get; set; } = new CategoryOverheadProfit { Category = SystemCategory.Access };
        public CategoryOverheadProfit OpIntrusion { get; set; } = new CategoryOverheadProfit { Category = SystemCategory.Intrusion };
        public CategoryOverheadProfit OpFireAlarm { get; set; } = new CategoryOverheadProfit { Category = SystemCategory.FireAlarm };
        public CategoryOverheadProfit OpData { get; set; } = new CategoryOverheadProfit { Category = SystemCategory.Data };
        public CategoryOverheadProfit OpAudio { get; set; } = new CategoryOverheadProfit { Category = SystemCategory.Audio };
        public CategoryOverheadProfit OpCustom { get; set; } = new CategoryOverheadProfit { Category = SystemCategory.Custom };
        /// <summary>
        /// OpGeneral is a separate instance from DefaultOp, even though both are tagged
        /// SystemCategory.General.
        /// </summary>
        public CategoryOverheadProfit OpGeneral { get; set; } = new CategoryOverheadProfit { Category = SystemCategory.General };

        public AddersSettings Adders { get; set; } = new AddersSettings();
        public ProposalDisplaySettings ProposalDisplay { get; set; } = new ProposalDisplaySettings();
    }

    public sealed class ScopeItem
    {
        public long ScopeItemId { get; set; }
        public long RevisionId { get; set; }

        /// <summary>
        /// Only a flag. None of the price formulas in this class read it.
        /// </summary>
        public bool IsMiscMaterial { get; set; } = false;

        public SystemCategory Category { get; set; } = SystemCategory.General;
        public string Description { get; set; } = "";
        /// <summary>
        /// A new item is one "ea" until it is edited.
        /// </summary>
        public decimal Quantity { get; set; } = 1;
        public string Unit { get; set; } = "ea";

        public decimal BaseMaterialCost { get; set; }
        public decimal MaterialMarkupPercent { get; set; }

        public string LaborTask { get; set; } = "";
        public decimal LaborHours { get; set; }
        public decimal LaborRate { get; set; }

        // Aliases
        public long ItemId { get => ScopeItemId; set => ScopeItemId = value; }
        /// <summary>
        /// An alias over the same value as MaterialMarkupPercent, so setting either one changes
        /// both. ItemId does the same for ScopeItemId.
        /// </summary>
        public decimal MarkupPercent { get => MaterialMarkupPercent; set => MaterialMarkupPercent = value; }

        /// <summary>
        /// Quantity times unit cost, raised by the markup percent: 4 units at 50 with 35 percent
        /// markup give 4 × 50 × 1.35 = 270. A markup of 0 leaves the plain cost.
        /// </summary>
        public decimal MaterialExtended => Quantity * BaseMaterialCost * (1m + (MaterialMarkupPercent / 100m));
        /// <summary>
        /// The same value as MaterialExtended; no separate sell price is kept.
        /// </summary>
        public decimal MaterialSellExtended => MaterialExtended;

        /// <summary>
        /// Hours are per unit, so 4 units at 1.5 hours and a rate of 125 give 4 × 1.5 × 125 = 750.
        /// </summary>
        public decimal LaborExtended => Quantity * LaborHours * LaborRate;
        public decimal LaborSellExtended => LaborExtended;

        /// <summary>
        /// Material plus labor, so the example above gives 270 + 750 = 1020. Overhead, profit,
        /// adders and tax are not included.
        /// </summary>
        public decimal ExtendedTotal => MaterialExtended + LaborExtended;
    }


    /// <summary>
    /// By default the proposal shows categories with their prices and full line-item pricing.
    /// Counts, hours, quantities, labor tasks and split proposals stay off.
    /// </summary>
    public sealed class ProposalDisplaySettings
    {
        public bool ShowCategories { get; set; } = true;
        public bool ShowCategoryPrices { get; set; } = true;
        public bool ShowCategoryItemCount { get; set; } = false;
        public bool ShowCategoryLaborHours { get; set; } = false;
        public bool ShowCategoryQuantity { get; set; } = false;

        public bool ShowLineItems { get; set; } = true;
        public bool ShowLineItemQuantity { get; set; } = true;
        public bool ShowLineItemMaterialPrice { get; set; } = true;
        public bool ShowLineItemLaborPrice { get; set; } = true;
        public bool ShowLineItemTotalPrice { get; set; } = true;
        public bool ShowLineItemLaborHours { get; set; } = false;
        public bool ShowLineItemLaborTask { get; set; } = false;
        public bool SplitProposalsByCategory { get; set; } = false;
    }

    /// <summary>
    /// Results only; values are assigned by the calculator. CalculatedUtc is the construction time,
    /// and every per-category dictionary starts empty.
    /// </summary>
    public sealed class TotalsSnapshot
    {
        public DateTimeOffset CalculatedUtc { get; set; } = DateTimeOffset.UtcNow;

        public decimal MaterialSellTotal { get; set; }
        public decimal LaborSellTotal { get; set; }

        public decimal TravelFee { get; set; }
        public decimal LodgingFee { get; set; }
        public decimal SupportTechFee { get; set; }
        public decimal LadderFee { get; set; }
        public decimal LiftFee { get; set; }
        public decimal Rentals { get; set; }
        public decimal GeneralConditionsSubtotal { get; set; }
        public decimal AddersTotal { get; set; }

        public decimal CadFee { get; set; }
        public decimal AdminFee { get; set; }
        public decimal ProgrammingFee { get; set; }

        public decimal GeneralSubtotal { get; set; }
        public decimal Tax { get; set; }
        public decimal GrandTotal { get; set; }
        public Dictionary<SystemCategory, decimal> CategoryTotals { get; set; } = new Dictionary<SystemCategory, decimal>();
        public Dictionary<SystemCategory, decimal> CategoryBaseSubtotals { get; set; } = new();
        public Dictionary<SystemCategory, decimal> CategoryOverhead { get; set; } = new();
        public Dictionary<SystemCategory, decimal> CategoryProfit { get; set; } = new();
        public Dictionary<SystemCategory, decimal> CategoryTechPayout { get; set; } = new();
        public Dictionary<SystemCategory, decimal> CategoryCompanyProfit { get; set; } = new();
    }
}
