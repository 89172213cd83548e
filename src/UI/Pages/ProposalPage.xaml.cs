/*
 * Edits how a revision's customer proposal is displayed and its optional programming charges, and
 * exports customer and internal PDFs. LoadSettings reads the revision's pricing into _pricing and
 * copies its display flags and charges into check boxes and text boxes. PushUIToModel copies them
 * back, with ParseOptionalDecimal turning each box into an amount or null. Saving and the customer
 * export both push the UI into _pricing and store it, while the internal export uses the pricing
 * as already stored. Both exports are refused unless the session's license is active.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using JalroRex.Core.Models;
using JalroRex.AppCore.Auth;

namespace JalroRex.UI.Pages;

public partial class ProposalPage : Page
{
    private readonly AppServices _services;
    private readonly (ProjectHeader? Project, RevisionHeader? Revision) _ctx;
    /// <summary>
    /// Set only by LoadSettings and then changed in place by PushUIToModel; it stays null when the
    /// constructor stops early, which makes SaveSettings_Click do nothing.
    /// </summary>
    private RevisionPricing? _pricing;

    public ProposalPage(AppServices services, (ProjectHeader? Project, RevisionHeader? Revision) ctx)
    {
        InitializeComponent();
        _services = services;
        _ctx = ctx;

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

        LoadSettings();
    }

    private void LoadSettings()
    {
        if (_ctx.Revision is null) return;
        _pricing = _services.Projects.GetPricing(_ctx.Revision.RevisionId, _services.Settings.Current);

        // When nothing is stored, a fresh ProposalDisplaySettings only supplies the check box
        // defaults; it is not attached to _pricing until PushUIToModel does so on save.
        var display = _pricing.ProposalDisplay ?? new ProposalDisplaySettings();

        ShowCategoriesChk.IsChecked = display.ShowCategories;
        ShowCategoryPricesChk.IsChecked = display.ShowCategoryPrices;
        ShowCategoryItemCountChk.IsChecked = display.ShowCategoryItemCount;
        ShowCategoryLaborHoursChk.IsChecked = display.ShowCategoryLaborHours;
        ShowCategoryQuantityChk.IsChecked = display.ShowCategoryQuantity;
        ShowLineItemsChk.IsChecked = display.ShowLineItems;
        ShowLineItemQuantityChk.IsChecked = display.ShowLineItemQuantity;
        ShowLineItemLaborTaskChk.IsChecked = display.ShowLineItemLaborTask;
        ShowLineItemLaborHoursChk.IsChecked = display.ShowLineItemLaborHours;
        ShowLineItemMaterialPriceChk.IsChecked = display.ShowLineItemMaterialPrice;
        ShowLineItemLaborPriceChk.IsChecked = display.ShowLineItemLaborPrice;
        ShowLineItemTotalPriceChk.IsChecked = display.ShowLineItemTotalPrice;
        SplitByCategoryChk.IsChecked = display.SplitProposalsByCategory;

        // A null charge becomes an empty box, which ParseOptionalDecimal reads back as null, so
        // unset charges stay unset across a save.
        ProgrammingCctvTb.Text = _pricing.Adders.ProgrammingCctv?.ToString() ?? "";
        ProgrammingAccessTb.Text = _pricing.Adders.ProgrammingAccess?.ToString() ?? "";
        ProgrammingIntrusionTb.Text = _pricing.Adders.ProgrammingIntrusion?.ToString() ?? "";
        ProgrammingFireAlarmTb.Text = _pricing.Adders.ProgrammingFireAlarm?.ToString() ?? "";
        ProgrammingDataTb.Text = _pricing.Adders.ProgrammingData?.ToString() ?? "";
        ProgrammingAudioTb.Text = _pricing.Adders.ProgrammingAudio?.ToString() ?? "";
        ProgrammingCustomTb.Text = _pricing.Adders.ProgrammingCustom?.ToString() ?? "";
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_ctx.Revision is null || _pricing is null) return;

        // When PushUIToModel throws, it has already written the check box flags and any charges
        // before the bad box into _pricing; those stay in memory but nothing is stored.
        try { PushUIToModel(); }
        catch (FormatException ex) { MessageBox.Show(ex.Message, "JALROREX"); return; }

        _services.Projects.SavePricing(_ctx.Revision.RevisionId, _pricing);
        MessageBox.Show("Proposal display settings saved.", "JALROREX");
    }

    private void PushUIToModel()
    {
        if (_pricing is null) return;

        _pricing.ProposalDisplay ??= new ProposalDisplaySettings();

        var d = _pricing.ProposalDisplay;
        // An indeterminate check box, with IsChecked null, is saved as false.
        d.ShowCategories = ShowCategoriesChk.IsChecked ?? false;
        d.ShowCategoryPrices = ShowCategoryPricesChk.IsChecked ?? false;
        d.ShowCategoryItemCount = ShowCategoryItemCountChk.IsChecked ?? false;
        d.ShowCategoryLaborHours = ShowCategoryLaborHoursChk.IsChecked ?? false;
        d.ShowCategoryQuantity = ShowCategoryQuantityChk.IsChecked ?? false;
        d.ShowLineItems = ShowLineItemsChk.IsChecked ?? false;
        d.ShowLineItemQuantity = ShowLineItemQuantityChk.IsChecked ?? false;
        d.ShowLineItemLaborTask = ShowLineItemLaborTaskChk.IsChecked ?? false;
        d.ShowLineItemLaborHours = ShowLineItemLaborHoursChk.IsChecked ?? false;
        d.ShowLineItemMaterialPrice = ShowLineItemMaterialPriceChk.IsChecked ?? false;
        d.ShowLineItemLaborPrice = ShowLineItemLaborPriceChk.IsChecked ?? false;
        d.ShowLineItemTotalPrice = ShowLineItemTotalPriceChk.IsChecked ?? false;
        d.SplitProposalsByCategory = SplitByCategoryChk.IsChecked ?? false;

        // Charges are parsed in this order, so the first box that fails to parse is the one named
        // in the message.
        _pricing.Adders.ProgrammingCctv = ParseOptionalDecimal(ProgrammingCctvTb.Text);
        _pricing.Adders.ProgrammingAccess = ParseOptionalDecimal(ProgrammingAccessTb.Text);
        _pricing.Adders.ProgrammingIntrusion = ParseOptionalDecimal(ProgrammingIntrusionTb.Text);
        _pricing.Adders.ProgrammingFireAlarm = ParseOptionalDecimal(ProgrammingFireAlarmTb.Text);
        _pricing.Adders.ProgrammingData = ParseOptionalDecimal(ProgrammingDataTb.Text);
        _pricing.Adders.ProgrammingAudio = ParseOptionalDecimal(ProgrammingAudioTb.Text);
        _pricing.Adders.ProgrammingCustom = ParseOptionalDecimal(ProgrammingCustomTb.Text);
    }

    private static decimal? ParseOptionalDecimal(string? text)
    {
        // Blank or whitespace-only text clears the charge, so "  " gives null. Under en-US,
        // "$1,200.00" parses to 1200.00 because the currency style allows both the sign and the
        // thousands separator.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The boxes are filled with the current culture, so they are read back with it, a currency
        // sign included. Text that still fails to parse stops the save with a message instead of
        // clearing the stored charge.
        return decimal.TryParse(text, NumberStyles.Currency, CultureInfo.CurrentCulture, out var val)
            ? val
            : throw new FormatException($"\"{text}\" is not a valid programming charge.");
    }

    private void ExportCustomer_Click(object sender, RoutedEventArgs e)
    {
        if (_ctx.Project is null || _ctx.Revision is null) return;

        var session = _services.Auth.CurrentSession;
        // No session at all also counts as not active, so export is blocked then too.
        if (session?.LicenseStatus != LicenseStatus.Active)
        {
            MessageBox.Show("License is expired. Export is disabled in view-only mode.", "JALROREX");
            return;
        }

        // The suggested file name joins job name and revision name, so a job "Lobby" with revision
        // "R2" gives "Lobby-Customer-R2.pdf".
        var dlg = new SaveFileDialog
        {
            Title = "Export Customer Proposal PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"{_ctx.Project.JobName}-Customer-{_ctx.Revision.RevisionName}.pdf"
        };

        // Cancelling the dialog returns before the UI is pushed or anything is saved.
        if (dlg.ShowDialog() != true) return;

        // The current UI values are saved first so the export, which reads pricing back from the
        // store, reflects them; a parse error stops the export.
        try { PushUIToModel(); }
        catch (FormatException ex) { MessageBox.Show(ex.Message, "JALROREX"); return; }
        if (_pricing != null)
        {
            _services.Projects.SavePricing(_ctx.Revision.RevisionId, _pricing);
        }

        var scope = _services.Projects.GetScopeItems(_ctx.Revision.RevisionId);
        var pricing = _services.Projects.GetPricing(_ctx.Revision.RevisionId, _services.Settings.Current);
        // Scope items, stored pricing and totals are all read for the same revision just before
        // the PDF is written.
        var totals = _services.Totals.ComputeTotals(_ctx.Project, _ctx.Revision);

        _services.Pdf.ExportCustomerProposal(dlg.FileName, _services.Settings.Current, _ctx.Project, _ctx.Revision, pricing, scope, totals);
        MessageBox.Show("Customer PDF exported.", "JALROREX");
    }

    private void ExportInternal_Click(object sender, RoutedEventArgs e)
    {
        if (_ctx.Project is null || _ctx.Revision is null) return;

        var session = _services.Auth.CurrentSession;
        if (session?.LicenseStatus != LicenseStatus.Active)
        {
            MessageBox.Show("License is expired. Export is disabled in view-only mode.", "JALROREX");
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "Export Internal Breakdown PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"{_ctx.Project.JobName}-Internal-{_ctx.Revision.RevisionName}.pdf"
        };

        if (dlg.ShowDialog() != true) return;

        // Unlike the customer export, nothing from the boxes is pushed or saved here, so the
        // internal PDF uses the pricing as last stored.
        var scope = _services.Projects.GetScopeItems(_ctx.Revision.RevisionId);
        var pricing = _services.Projects.GetPricing(_ctx.Revision.RevisionId, _services.Settings.Current);
        var totals = _services.Totals.ComputeTotals(_ctx.Project, _ctx.Revision);

        _services.Pdf.ExportInternalBreakdown(dlg.FileName, _services.Settings.Current, _ctx.Project, _ctx.Revision, pricing, scope, totals);
        MessageBox.Show("Internal PDF exported.", "JALROREX");
    }
}
