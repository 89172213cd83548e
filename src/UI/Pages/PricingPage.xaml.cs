/*
 * Shows a revision's pricing settings in WPF controls and writes edits back to the stored pricing
 * only when the user saves. The constructor fills the combo boxes and then calls LoadPricing,
 * which reads a RevisionPricing and copies its tax, adder, rental and per-category values into the
 * controls and two bound collections. Save_Click calls PushUiToModel, which parses the controls
 * back into that same object, and then passes it to SavePricing. OpRow holds editable copies of
 * one category's percentages and writes them to its model object only when PushToModel runs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using JalroRex.AppCore.Auth;
using JalroRex.Core.Models;
using JalroRex.UI.Services;
using JalroRex.UI.Views;

namespace JalroRex.UI.Pages;

/// <summary>
/// Editing surface for the per-revision pricing envelope.
/// Loads <see cref="Core.Repo.ProjectRepository.GetPricing"/>, edits in memory, then calls
/// <see cref="Core.Repo.ProjectRepository.SavePricing"/>. The whole page is disabled unless
/// the current session holds an active license.
/// </summary>
public partial class PricingPage : Page
{
    private readonly AppServices _services;
    /// <summary>
    /// The project and revision the page was opened for; either may be null, and the constructor
    /// then shows a message instead of the editor.
    /// </summary>
    private readonly (ProjectHeader? Project, RevisionHeader? Revision) _ctx;
    /// <summary>
    /// Stays null until LoadPricing runs, so Save_Click does nothing on a page that showed a
    /// message.
    /// </summary>
    private RevisionPricing? _pricing;

    /// <summary>
    /// Bound to RentalsGrid; LoadPricing and the remove handler keep at least one line in it.
    /// </summary>
    public ObservableCollection<RentalLine> Rentals { get; } = new();
    /// <summary>
    /// Bound to OpGrid; LoadPricing fills it with seven rows, one for each SystemCategory it lists.
    /// </summary>
    public ObservableCollection<OpRow>      OpRows   { get; } = new();

    public PricingPage(AppServices services, (ProjectHeader? Project, RevisionHeader? Revision) ctx)
    {
        InitializeComponent();
        _services = services;
        _ctx      = ctx;

        // Replacing Content hides the designed controls, and returning early leaves the combos
        // empty and _pricing null.
        if (_ctx.Project is null)
        {
            Content = new TextBlock { Text = "Open a project first.", Margin = new Thickness(14) };
            return;
        }
        if (_ctx.Revision is null)
        {
            Content = new TextBlock { Text = "Select or create a revision first.", Margin = new Thickness(14) };
            return;
        }

        // The item sources are set before LoadPricing so that setting SelectedItem there can match
        // an existing item.
        ProposalModeCombo.ItemsSource = System.Enum.GetValues(typeof(ProposalMode));
        // These mode lists are plain strings, so a stored mode that is none of them leaves the
        // combo with no selection, and saving then writes "Flat".
        TravelModeCombo.ItemsSource   = new[] { "Flat", "PerVisit" };
        LodgingModeCombo.ItemsSource  = new[] { "Flat", "PerNight" };
        SupportModeCombo.ItemsSource  = new[] { "Flat", "Daily" };
        LadderModeCombo.ItemsSource   = System.Enum.GetValues(typeof(FeeMode));
        LiftModeCombo.ItemsSource     = System.Enum.GetValues(typeof(FeeMode));
        CadModeCombo.ItemsSource      = System.Enum.GetValues(typeof(FeeMode));
        AdminModeCombo.ItemsSource    = System.Enum.GetValues(typeof(FeeMode));
        ProgrammingModeCombo.ItemsSource = System.Enum.GetValues(typeof(FeeMode));

        RentalsGrid.ItemsSource = Rentals;
        OpGrid.ItemsSource      = OpRows;

        // Loading happens before the license check, so a disabled page still shows the stored
        // values.
        LoadPricing();

        // A missing session counts as unlicensed, and disabling the page also disables the save
        // button.
        if (_services.Auth.CurrentSession?.LicenseStatus != LicenseStatus.Active)
            IsEnabled = false;
    }

    private void LoadPricing()
    {
        if (_ctx.Revision is null) return;

        // The revision id and the current settings are both passed to GetPricing, and the result
        // becomes the object that PushUiToModel later edits.
        _pricing = _services.Projects.GetPricing(_ctx.Revision.RevisionId, _services.Settings.Current);
        ProposalModeCombo.SelectedItem = _pricing.ProposalMode;

        TaxEnabledChk.IsChecked   = _pricing.Tax.Enabled;
        TaxRateTxt.Text           = _pricing.Tax.TaxRatePercent.ToString(CultureInfo.InvariantCulture);
        TaxMaterialsChk.IsChecked = _pricing.Tax.TaxMaterials;
        TaxLaborChk.IsChecked     = _pricing.Tax.TaxLabor;
        TaxGeneralChk.IsChecked   = _pricing.Tax.TaxGeneral;
        TaxCadChk.IsChecked       = _pricing.Tax.TaxCadFee;
        TaxAdminChk.IsChecked     = _pricing.Tax.TaxAdminFee;
        TaxProgrammingChk.IsChecked = _pricing.Tax.TaxProgrammingFee;

        // When Adders is null, a fresh AddersSettings is used only for display here; PushUiToModel
        // creates and assigns one to the model.
        var a = _pricing.Adders ?? new AddersSettings();
        TravelEnabledChk.IsChecked = a.TravelEnabled;
        // A blank travel mode is shown as "Flat", the same value PushUiToModel uses when nothing
        // is selected.
        TravelModeCombo.SelectedItem = string.IsNullOrWhiteSpace(a.TravelMode) ? "Flat" : a.TravelMode;
        TravelFeeTxt.Text = a.TravelFee.ToString(CultureInfo.InvariantCulture);
        TravelVisitsTxt.Text = a.TravelVisits.ToString(CultureInfo.InvariantCulture);

        LodgingEnabledChk.IsChecked = a.LodgingEnabled;
        LodgingModeCombo.SelectedItem = string.IsNullOrWhiteSpace(a.LodgingMode) ? "Flat" : a.LodgingMode;
        LodgingFeeTxt.Text = a.LodgingFee.ToString(CultureInfo.InvariantCulture);
        LodgingNightsTxt.Text = a.LodgingNights.ToString(CultureInfo.InvariantCulture);

        SupportEnabledChk.IsChecked = a.SupportTechEnabled;
        SupportModeCombo.SelectedItem = string.IsNullOrWhiteSpace(a.SupportTechMode) ? "Flat" : a.SupportTechMode;
        SupportFeeTxt.Text = a.SupportTechFee.ToString(CultureInfo.InvariantCulture);
        SupportDaysTxt.Text = a.SupportTechDays.ToString(CultureInfo.InvariantCulture);

        LadderEnabledChk.IsChecked = a.LadderEnabled;
        LadderModeCombo.SelectedItem = a.LadderMode;
        LadderValueTxt.Text = a.LadderValue.ToString(CultureInfo.InvariantCulture);

        LiftEnabledChk.IsChecked = a.LiftEnabled;
        LiftModeCombo.SelectedItem = a.LiftMode;
        LiftValueTxt.Text = a.LiftValue.ToString(CultureInfo.InvariantCulture);

        CadEnabledChk.IsChecked = a.CadEnabled;
        CadModeCombo.SelectedItem = a.CadMode;
        CadValueTxt.Text = a.CadValue.ToString(CultureInfo.InvariantCulture);

        AdminEnabledChk.IsChecked = a.AdminEnabled;
        AdminModeCombo.SelectedItem = a.AdminMode;
        AdminValueTxt.Text = a.AdminValue.ToString(CultureInfo.InvariantCulture);

        ProgrammingEnabledChk.IsChecked = a.ProgrammingEnabled;
        ProgrammingModeCombo.SelectedItem = a.ProgrammingMode;
        ProgrammingValueTxt.Text = a.ProgrammingValue.ToString(CultureInfo.InvariantCulture);

        // Rentals is cleared first so that a reload does not duplicate lines, and an empty list
        // gets one placeholder line so the grid always has a row.
        Rentals.Clear();
        foreach (var r in a.Rentals) Rentals.Add(r);
        if (Rentals.Count == 0) Rentals.Add(new RentalLine { Name = "Rental", Amount = 0 });

        OpRows.Clear();
        // The null-forgiving operator holds because the constructor returns before LoadPricing
        // when Project is null; each row wraps the model object for its category.
        OpRows.Add(new OpRow(SystemCategory.CCTV,      _pricing.OpCctv,      _ctx.Project!.CustomCategoryName));
        OpRows.Add(new OpRow(SystemCategory.Access,    _pricing.OpAccess,    _ctx.Project!.CustomCategoryName));
        OpRows.Add(new OpRow(SystemCategory.Intrusion, _pricing.OpIntrusion, _ctx.Project!.CustomCategoryName));
        OpRows.Add(new OpRow(SystemCategory.FireAlarm, _pricing.OpFireAlarm, _ctx.Project!.CustomCategoryName));
        OpRows.Add(new OpRow(SystemCategory.Data,      _pricing.OpData,      _ctx.Project!.CustomCategoryName));
        OpRows.Add(new OpRow(SystemCategory.Audio,     _pricing.OpAudio,     _ctx.Project!.CustomCategoryName));
        OpRows.Add(new OpRow(SystemCategory.Custom,    _pricing.OpCustom,    _ctx.Project!.CustomCategoryName));
    }

    /// <summary>
    /// Any exception from parsing or saving is shown in a message box, and the header refresh only
    /// runs after a successful save.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_ctx.Revision is null || _pricing is null) return;
        try
        {
            PushUiToModel();
            _services.Projects.SavePricing(_ctx.Revision.RevisionId, _pricing);
            MessageBox.Show("Pricing settings saved.", "JALROREX");

            // The refresh is skipped when the main window is not a MainWindow.
            if (Application.Current.MainWindow is MainWindow m) m.RefreshHeader();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show("Could not save pricing: " + ex.Message, "JALROREX");
        }
    }

    private void PushUiToModel()
    {
        // Each control's value overwrites the matching field of _pricing in place, so the object
        // passed to SavePricing is the one that was loaded.
        if (_pricing is null) return;

        // If nothing is selected, the proposal mode defaults to Itemized.
        _pricing.ProposalMode = ProposalModeCombo.SelectedItem is ProposalMode pm ? pm : ProposalMode.Itemized;

        // IsChecked is a nullable bool, so comparing it with true turns an indeterminate check box
        // into false.
        _pricing.Tax.Enabled           = TaxEnabledChk.IsChecked == true;
        _pricing.Tax.TaxRatePercent    = ParseDecimal(TaxRateTxt.Text);
        _pricing.Tax.TaxMaterials      = TaxMaterialsChk.IsChecked == true;
        _pricing.Tax.TaxLabor          = TaxLaborChk.IsChecked == true;
        _pricing.Tax.TaxGeneral        = TaxGeneralChk.IsChecked == true;
        _pricing.Tax.TaxCadFee         = TaxCadChk.IsChecked == true;
        _pricing.Tax.TaxAdminFee       = TaxAdminChk.IsChecked == true;
        _pricing.Tax.TaxProgrammingFee = TaxProgrammingChk.IsChecked == true;

        // The assignment inside the null-coalescing expression stores a new AddersSettings in
        // _pricing when none exists, so the edits below are not lost.
        var a = _pricing.Adders ?? (_pricing.Adders = new AddersSettings());
        a.TravelEnabled       = TravelEnabledChk.IsChecked == true;
        a.TravelMode          = TravelModeCombo.SelectedItem as string ?? "Flat";
        a.TravelFee           = ParseDecimal(TravelFeeTxt.Text);
        // Visit, night and day counts are raised to at least 1, so "0" or "abc" becomes 1, while
        // fees below are not clamped.
        a.TravelVisits        = System.Math.Max(1m, ParseDecimal(TravelVisitsTxt.Text));

        a.LodgingEnabled      = LodgingEnabledChk.IsChecked == true;
        a.LodgingMode         = LodgingModeCombo.SelectedItem as string ?? "Flat";
        a.LodgingFee          = ParseDecimal(LodgingFeeTxt.Text);
        a.LodgingNights       = System.Math.Max(1m, ParseDecimal(LodgingNightsTxt.Text));

        a.SupportTechEnabled  = SupportEnabledChk.IsChecked == true;
        a.SupportTechMode     = SupportModeCombo.SelectedItem as string ?? "Flat";
        a.SupportTechFee      = ParseDecimal(SupportFeeTxt.Text);
        a.SupportTechDays     = System.Math.Max(1m, ParseDecimal(SupportDaysTxt.Text));

        a.LadderEnabled       = LadderEnabledChk.IsChecked == true;
        // When no fee mode is selected, Flat is stored.
        a.LadderMode          = LadderModeCombo.SelectedItem is FeeMode lm ? lm : FeeMode.Flat;
        a.LadderValue         = ParseDecimal(LadderValueTxt.Text);

        a.LiftEnabled         = LiftEnabledChk.IsChecked == true;
        a.LiftMode            = LiftModeCombo.SelectedItem is FeeMode lf ? lf : FeeMode.Flat;
        a.LiftValue           = ParseDecimal(LiftValueTxt.Text);

        a.CadEnabled          = CadEnabledChk.IsChecked == true;
        a.CadMode             = CadModeCombo.SelectedItem is FeeMode cm ? cm : FeeMode.Flat;
        a.CadValue            = ParseDecimal(CadValueTxt.Text);

        a.AdminEnabled        = AdminEnabledChk.IsChecked == true;
        a.AdminMode           = AdminModeCombo.SelectedItem is FeeMode ad ? ad : FeeMode.Flat;
        a.AdminValue          = ParseDecimal(AdminValueTxt.Text);

        a.ProgrammingEnabled  = ProgrammingEnabledChk.IsChecked == true;
        a.ProgrammingMode     = ProgrammingModeCombo.SelectedItem is FeeMode pr ? pr : FeeMode.Flat;
        a.ProgrammingValue    = ParseDecimal(ProgrammingValueTxt.Text);

        // A new list is built from the grid's lines, leaving out any null entries.
        a.Rentals = Rentals.Where(r => r is not null).ToList();

        // The per-category percentages reach the model only here, through each row's PushToModel.
        foreach (var op in OpRows) op.PushToModel();
    }

    /// <summary>
    /// Any text that cannot be parsed becomes 0 rather than an error. Blank text also becomes 0.
    /// The invariant culture is tried first because LoadPricing writes values with it, but without
    /// thousands separators, so a comma decimal such as "7,25" falls through to the current
    /// culture. For example, "7.25" gives 7.25 and "abc" gives 0.
    /// </summary>
    private static decimal ParseDecimal(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        // NumberStyles.Any also allows currency symbols, exponents and parentheses, so "(5)" gives
        // -5 on the first try, and "1,234.5" fails here but gives 1234.5 when the current culture
        // uses a comma as its group separator.
        if (decimal.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var v)) return v;
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture,   out v)) return v;
        return 0m;
    }

    /// <summary>
    /// Appends a placeholder line with amount 0; the grid is where the user edits its name and
    /// amount.
    /// </summary>
    private void AddRental_Click(object sender, RoutedEventArgs e)
    {
        Rentals.Add(new RentalLine { Name = "Rental", Amount = 0 });
    }

    private void RemoveRental_Click(object sender, RoutedEventArgs e)
    {
        // When nothing is selected, nothing is removed; if the last line was removed, a
        // placeholder replaces it so the grid is never empty.
        if (RentalsGrid.SelectedItem is RentalLine r) Rentals.Remove(r);
        if (Rentals.Count == 0) Rentals.Add(new RentalLine { Name = "Rental", Amount = 0 });
    }

    /// <summary>
    /// Wraps one category's CategoryOverheadProfit for the grid; grid edits change only the copies
    /// held in these properties until PushToModel is called.
    /// </summary>
    public sealed class OpRow
    {
        private readonly CategoryOverheadProfit _model;
        private readonly string? _customName;

        public SystemCategory Category { get; }
        /// <summary>
        /// The name is worked out on each read from the category and the project's custom category
        /// name.
        /// </summary>
        public string          CategoryName => CategoryNames.ToDisplay(Category, _customName);
        public decimal          OverheadPercent { get; set; }
        public decimal          ProfitPercent { get; set; }
        public decimal          TechnicianPayoutPercent { get; set; }

        public OpRow(SystemCategory category, CategoryOverheadProfit model, string? customCategoryName)
        {
            Category = category;
            _model = model;
            _customName = customCategoryName;
            OverheadPercent = model.OverheadPercent;
            ProfitPercent = model.ProfitPercent;
            TechnicianPayoutPercent = model.TechnicianPayoutPercent;
        }

        public void PushToModel()
        {
            // Category is also written back, so the model object ends up tagged with the category
            // this row was built for.
            _model.Category = Category;
            _model.OverheadPercent = OverheadPercent;
            _model.ProfitPercent = ProfitPercent;
            _model.TechnicianPayoutPercent = TechnicianPayoutPercent;
        }
    }
}
