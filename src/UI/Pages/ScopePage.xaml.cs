/*
 * Lets the user edit the scope items of one revision in memory and write them back when Save is
 * clicked. The constructor loads the revision's items into an observable collection, which is
 * filtered and grouped through a collection view, and records the loaded ids so Save can delete
 * the ones that are gone. A slide-out drawer edits a clone held in _working, and its values are
 * copied into the list only on drawer save. Adds, edits, deletes and PDF imports all stay local
 * until Save_Click upserts every item, deletes the removed ids and reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JalroRex.Core.Models;

namespace JalroRex.UI.Pages;

public partial class ScopePage : Page
{
    private readonly AppServices _services;
    /// <summary>
    /// Project and revision picked elsewhere; the page only works when both are set, and the
    /// revision's id is stamped on every item it adds or saves.
    /// </summary>
    private readonly (ProjectHeader? project, RevisionHeader? revision) _ctx;
    private readonly System.Collections.ObjectModel.ObservableCollection<ScopeItem> _items = new();
    /// <summary>
    /// Ids present at the last load, compared at save time against the ids still in the list to
    /// find rows to delete.
    /// </summary>
    private readonly HashSet<long> _originalIds = new();
    /// <summary>
    /// Stays null when the constructor bails out early, which is why every refresh goes through a
    /// null-conditional call.
    /// </summary>
    private System.ComponentModel.ICollectionView? _view;
    private string _searchText = string.Empty;
    /// <summary>
    /// Matched against the category enum's name, so the combo strings must spell the enum members
    /// to filter anything.
    /// </summary>
    private string _categoryFilter = "All";

    // drawer state
    private ScopeItem? _editingTarget;
    /// <summary>
    /// Detached copy shown in the drawer; the list item being edited is untouched until the drawer
    /// is saved.
    /// </summary>
    private ScopeItem _working = new();

    public ScopePage(AppServices services, (ProjectHeader? project, RevisionHeader? revision) ctx)
    {
        InitializeComponent();
        _services = services;
        _ctx = ctx;

        // Replacing Content discards the XAML layout, and the loading and setup calls below are
        // skipped.
        if (_ctx.project is null)
        {
            Content = new TextBlock { Text = "Open a project first.", Margin = new Thickness(14) };
            return;
        }
        if (_ctx.revision is null)
        {
            Content = new TextBlock { Text = "Select or create a revision first.", Margin = new Thickness(14) };
            return;
        }

        LoadItems();
        SetupFiltersAndGrouping();
        SetupDrawerCategoryOptions();

        // licensing gate: read-only if license is off
        if (_services.Auth.CurrentSession?.LicenseStatus != AppCore.Auth.LicenseStatus.Active)
        {
            // Disabling the page disables every control on it, so editing and saving are both
            // blocked.
            IsEnabled = false;
        }
    }

    private void SetupFiltersAndGrouping()
    {
        // The grouping rules live in the XAML resource; only its source and filter are set here.
        var cvs = (CollectionViewSource)Resources["GroupedItems"];
        cvs.Source = _items;
        _view = cvs.View;
        _view.Filter = FilterPredicate;

        ItemsList.ItemsSource = _view;

        CategoryFilterCombo.ItemsSource = new[] {
            "All", "CCTV", "Access", "Intrusion", "FireAlarm", "Data", "Audio", "Custom", "General"
        };
        // Selecting index 0 raises CategoryFilterCombo_SelectionChanged, which sets the filter to
        // "All" and refreshes the view.
        CategoryFilterCombo.SelectedIndex = 0;
    }

    private void SetupDrawerCategoryOptions()
    {
        DrawerCategory.ItemsSource = Enum.GetValues(typeof(SystemCategory));
    }

    private bool FilterPredicate(object obj)
    {
        if (obj is not ScopeItem item) return false;

        // Filter by category
        if (_categoryFilter != "All")
        {
            // Compares enum names without case, so "firealarm" and "FireAlarm" both match
            // SystemCategory.FireAlarm.
            if (!item.Category.ToString().Equals(_categoryFilter, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // Search text
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var q = _searchText.Trim();
            // Fields are joined with spaces, so a query can span two fields: "Camera ea" matches
            // Description "IP Camera" with Unit "ea".
            var haystack = $"{item.Description} {item.Unit} {item.LaborTask}";
            if (!haystack.Contains(q, StringComparison.OrdinalIgnoreCase)) return false;
        }

        return true;
    }

    private void UpdateTotalsSummary()
    {
        // Totals cover every item, including those the current filter hides.
        var count = _items.Count;
        var totalQty = _items.Sum(i => i.Quantity);
        // Hours are per unit, so 4 cameras at 1.5 hours each count as 6 hours.
        var totalHours = _items.Sum(i => i.Quantity * i.LaborHours);
        var totalMat = _items.Sum(i => i.MaterialExtended);
        var totalLab = _items.Sum(i => i.LaborExtended);

        TotalItemsText.Text = $"Items: {count}";
        TotalQuantityText.Text = $"Total Qty: {totalQty:F2}";
        TotalLaborHoursText.Text = $"Hours: {totalHours:F2}";
        TotalMaterialText.Text = totalMat.ToString("C");
        TotalLaborText.Text = totalLab.ToString("C");
    }

    private void LoadItems()
    {
        _items.Clear();
        _originalIds.Clear();
        // Checked after the clears so a missing revision leaves an empty list rather than stale
        // rows.
        if (_ctx.revision is null) return;

        var list = _services.Projects.GetScopeItems(_ctx.revision.RevisionId);
        foreach (var it in list)
        {
            _items.Add(it);
            // Rebuilt on each load, so after a save it holds the ids the store returned this time.
            _originalIds.Add(it.ItemId);
        }
        
        UpdateTotalsSummary();
    }

    // ---------------- toolbar + save ----------------
    private void Template_Camera_Click(object sender, RoutedEventArgs e)
    {
        var item = CreateTemplate(SystemCategory.CCTV, "IP Camera", "ea");
        OpenDrawerForNew(item);
    }

    private void Template_Door_Click(object sender, RoutedEventArgs e)
    {
        var item = CreateTemplate(SystemCategory.Access, "Door Hardware", "door");
        OpenDrawerForNew(item);
    }

    private void Template_Reader_Click(object sender, RoutedEventArgs e)
    {
        var item = CreateTemplate(SystemCategory.Access, "Card Reader", "ea");
        OpenDrawerForNew(item);
    }

    private void Template_Panel_Click(object sender, RoutedEventArgs e)
    {
        var item = CreateTemplate(SystemCategory.Access, "Control Panel", "ea");
        OpenDrawerForNew(item);
    }

    private void Template_Cable_Click(object sender, RoutedEventArgs e)
    {
        var item = CreateTemplate(SystemCategory.Data, "Cable / Wire", "ft");
        OpenDrawerForNew(item);
    }

    private void Template_Misc_Click(object sender, RoutedEventArgs e)
    {
        var item = CreateTemplate(SystemCategory.General, "Misc Material", "lot");
        // Only the misc template sets this flag; every other template leaves its default.
        item.IsMiscMaterial = true;
        OpenDrawerForNew(item);
    }

    private ScopeItem CreateTemplate(SystemCategory category, string desc, string unit)
    {
        // ItemId 0 marks the item as not yet stored. Markup and labor rate come from the current
        // settings, and quantity starts at 1 so the drawer's quantity check passes.
        return new ScopeItem
        {
            ItemId = 0,
            RevisionId = _ctx.revision!.RevisionId,
            Category = category,
            Description = desc,
            Quantity = 1,
            Unit = unit,
            BaseMaterialCost = 0,
            MaterialMarkupPercent = _services.Settings.Current.DefaultMaterialMarkupPercent,
            LaborTask = "",
            LaborHours = 0,
            LaborRate = _services.Settings.Current.DefaultLaborRate
        };
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var template = CreateTemplate(SystemCategory.CCTV, "", "ea");
        OpenDrawerForNew(template);
    }

    private void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is not ScopeItem item) return;
        
        var result = MessageBox.Show($"Delete item '{item.Description}'?", "Confirm", MessageBoxButton.YesNo);
        if (result != MessageBoxResult.Yes) return;
        
        // Removes the row from the list only; the stored row is deleted on the next Save, because
        // its id stays in _originalIds.
        _items.Remove(item);
        CloseDrawer();
        _view?.Refresh();
        UpdateTotalsSummary();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_ctx.revision is null) return;

        foreach (var it in _items)
        {
            it.RevisionId = _ctx.revision.RevisionId;
            _services.Projects.UpsertScopeItem(it);
        }

        // New items still at id 0 are excluded so they cannot be confused with stored rows.
        var currentIds = _items.Select(i => i.ItemId).Where(id => id > 0).ToHashSet();
        // Example: loaded ids {5, 7}, user deleted 7, list now holds 5 and one new item, so only 7
        // is deleted.
        foreach (var id in _originalIds)
        {
            if (!currentIds.Contains(id))
                _services.Projects.DeleteScopeItem(id);
        }

        MessageBox.Show("Scope items saved.", "JALROREX");
        // Reloading resets _originalIds to what is now stored and brings in any ids the upserts
        // assigned.
        LoadItems();
        // The reload replaced every item, so an open edit drawer is pointed at the new instance.
        if (_editingTarget is not null)
            _editingTarget = _items.FirstOrDefault(i => i.ItemId == _editingTarget.ItemId);
        _view?.Refresh();
        UpdateTotalsSummary();

        if (Application.Current.MainWindow is Views.MainWindow mw)
            mw.RefreshHeader();
    }

    // ---------------- List Selection ----------------
    private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fires on any selection change, including ones the code makes, so setting SelectedItem in
        // SaveFromDrawer also opens the item here.
        if (ItemsList.SelectedItem is ScopeItem item)
            OpenDrawerForEdit(item);
    }

    // ---------------- Filters & Grouping ----------------
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchText = SearchBox.Text ?? string.Empty;
        _view?.Refresh();
    }

    private void CategoryFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null while the list is being changed, so the filter falls back to "All".
        _categoryFilter = CategoryFilterCombo.SelectedItem as string ?? "All";
        _view?.Refresh();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // Setting these controls fires their change handlers, which already refresh; the explicit
        // assignments keep the fields right whatever those handlers see.
        SearchBox.Text = string.Empty;
        CategoryFilterCombo.SelectedIndex = 0;
        _searchText = string.Empty;
        _categoryFilter = "All";
        _view?.Refresh();
    }

    // ---------------- Slide-out drawer ----------------
    private void OpenDrawerForNew(ScopeItem template)
    {
        _editingTarget = null;
        // Cloned so that edits typed into the drawer never reach the template or any list item.
        _working = Clone(template);
        DrawerTitle.Text = "Add Item";
        PopulateDrawerFromWorking();
        OpenDrawer();
    }

    private void OpenDrawerForEdit(ScopeItem target)
    {
        _editingTarget = target;
        // The target stays as the in-list instance; only the clone is edited until DrawerSave
        // copies the values back.
        _working = Clone(target);
        DrawerTitle.Text = "Edit Item";
        PopulateDrawerFromWorking();
        OpenDrawer();
    }

    private void PopulateDrawerFromWorking()
    {
        // unhook events while populating so we don't spin
        DrawerDescription.TextChanged -= Drawer_AnyChanged;
        // Setting Text raises TextChanged, and UpdatePreview would read every box into _working
        // while later boxes still hold the previous item's values, overwriting fields not yet
        // written out.
        DrawerQty.TextChanged -= Drawer_AnyChanged;
        DrawerUnit.TextChanged -= Drawer_AnyChanged;
        DrawerMatCost.TextChanged -= Drawer_AnyChanged;
        DrawerMarkup.TextChanged -= Drawer_AnyChanged;
        DrawerLaborTask.TextChanged -= Drawer_AnyChanged;
        DrawerLaborHours.TextChanged -= Drawer_AnyChanged;
        DrawerLaborRate.TextChanged -= Drawer_AnyChanged;

        try
        {
            DrawerCategory.SelectedItem = _working.Category;
            DrawerDescription.Text = _working.Description;
            DrawerQty.Text = _working.Quantity.ToString();
            DrawerUnit.Text = _working.Unit;
            DrawerIsMisc.IsChecked = _working.IsMiscMaterial;
            DrawerMatCost.Text = _working.BaseMaterialCost.ToString();
            DrawerMarkup.Text = _working.MaterialMarkupPercent.ToString();
            DrawerLaborTask.Text = _working.LaborTask;
            DrawerLaborHours.Text = _working.LaborHours.ToString();
            DrawerLaborRate.Text = _working.LaborRate.ToString();
            // Runs once after all boxes are filled, so the preview matches the item being opened.
            UpdatePreview();
        }
        finally
        {
            // Reattached in finally so an exception while filling the boxes cannot leave the
            // drawer without live previews.
            DrawerDescription.TextChanged += Drawer_AnyChanged;
            DrawerQty.TextChanged += Drawer_AnyChanged;
            DrawerUnit.TextChanged += Drawer_AnyChanged;
            DrawerMatCost.TextChanged += Drawer_AnyChanged;
            DrawerMarkup.TextChanged += Drawer_AnyChanged;
            DrawerLaborTask.TextChanged += Drawer_AnyChanged;
            DrawerLaborHours.TextChanged += Drawer_AnyChanged;
            DrawerLaborRate.TextChanged += Drawer_AnyChanged;
        }
    }

    private void ReadDrawerIntoWorking()
    {
        // A null or non-enum selection falls back to General.
        _working.Category = DrawerCategory.SelectedItem is SystemCategory sc ? sc : SystemCategory.General;
        _working.Description = (DrawerDescription.Text ?? "").Trim();
        _working.Unit = (DrawerUnit.Text ?? "").Trim();
        _working.IsMiscMaterial = DrawerIsMisc.IsChecked == true;

        // Unparseable text becomes the fallback: "abc" in the quantity box reads as 1, and an
        // empty cost box reads as 0.
        _working.Quantity = ParseDec(DrawerQty.Text, 1m);
        _working.BaseMaterialCost = ParseDec(DrawerMatCost.Text, 0m);
        _working.MaterialMarkupPercent = ParseDec(DrawerMarkup.Text, 0m);

        _working.LaborTask = (DrawerLaborTask.Text ?? "").Trim();
        _working.LaborHours = ParseDec(DrawerLaborHours.Text, 0m);
        // An empty or invalid rate falls back to the settings default rather than 0, matching how
        // templates are seeded.
        _working.LaborRate = ParseDec(DrawerLaborRate.Text, _services.Settings.Current.DefaultLaborRate);
    }

    private void Drawer_AnyChanged(object? sender, TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        ReadDrawerIntoWorking();
        // The extended amounts are computed by ScopeItem from the fields just read.
        DrawerMatPreview.Text = _working.MaterialExtended.ToString("C");
        DrawerLaborPreview.Text = _working.LaborExtended.ToString("C");
        DrawerTotalPreview.Text = _working.ExtendedTotal.ToString("C");
    }

    private void DrawerSave_Click(object sender, RoutedEventArgs e)
    {
        SaveFromDrawer(addAnother: false);
    }

    private void DrawerSaveAddAnother_Click(object sender, RoutedEventArgs e)
    {
        SaveFromDrawer(addAnother: true);
    }

    private void SaveFromDrawer(bool addAnother)
    {
        // Reads the boxes again rather than trusting the last preview, because the category and
        // misc check box have no change handler here.
        ReadDrawerIntoWorking();

        if (string.IsNullOrWhiteSpace(_working.Description))
        {
            MessageBox.Show("Description is required.", "JALROREX");
            return;
        }
        // Invalid text parses to the fallback 1, so this rejects only values such as 0 or -2 that
        // were actually typed.
        if (_working.Quantity <= 0)
        {
            MessageBox.Show("Quantity must be greater than 0.", "JALROREX");
            return;
        }

        // stamp the current revision on the working item
        if (_ctx.revision is not null)
            _working.RevisionId = _ctx.revision.RevisionId;

        if (_editingTarget is not null)
        {
            // Update the original row in place
            _editingTarget.Category = _working.Category;
            _editingTarget.Description = _working.Description;
            _editingTarget.Quantity = _working.Quantity;
            _editingTarget.Unit = _working.Unit;
            _editingTarget.IsMiscMaterial = _working.IsMiscMaterial;
            _editingTarget.BaseMaterialCost = _working.BaseMaterialCost;
            _editingTarget.MaterialMarkupPercent = _working.MaterialMarkupPercent;
            _editingTarget.LaborTask = _working.LaborTask;
            _editingTarget.LaborHours = _working.LaborHours;
            _editingTarget.LaborRate = _working.LaborRate;
        }
        else
        {
            // The working object itself enters the list. Selecting it then fires SelectionChanged,
            // which opens it for edit on a fresh clone, so later drawer typing does not reach the
            // list item.
            _items.Add(_working);
            ItemsList.SelectedItem = _working;
        }

        // Refresh view so grouping and ordering remain fresh
        _view?.Refresh();
        UpdateTotalsSummary();

        if (addAnother)
        {
            // Carries the last category and unit forward; _working here is the clone made when the
            // new row was selected.
            var template = CreateTemplate(_working.Category, "", _working.Unit);
            OpenDrawerForNew(template);
        }
        else
        {
            CloseDrawer();
        }
    }

    private void DrawerCancel_Click(object sender, RoutedEventArgs e)
    {
        CloseDrawer();
    }

    private void DrawerClose_Click(object sender, RoutedEventArgs e)
    {
        CloseDrawer();
    }

    private void OpenDrawer()
    {
        Drawer.Visibility = Visibility.Visible;
        // The drawer's space comes from a grid column; collapsing the panel alone would leave a
        // 440-wide gap.
        DrawerCol.Width = new GridLength(440);
    }

    private void CloseDrawer()
    {
        Drawer.Visibility = Visibility.Collapsed;
        DrawerCol.Width = new GridLength(0);
        // Clearing the target means a later drawer save is treated as an add unless an item is
        // reopened.
        _editingTarget = null;
        // Clearing the selection lets a click on the same item open the drawer again.
        ItemsList.SelectedItem = null;
    }

    private static decimal ParseDec(string? s, decimal fallback)
    {
        // Uses the current culture's number format, so decimal separators follow the user's
        // regional settings.
        return decimal.TryParse(s, out var v) ? v : fallback;
    }

    private static ScopeItem Clone(ScopeItem src)
    {
        // Copies every field the drawer edits plus the ids; the extended totals are not copied.
        return new ScopeItem
        {
            ItemId = src.ItemId,
            RevisionId = src.RevisionId,
            Category = src.Category,
            Description = src.Description,
            Quantity = src.Quantity,
            Unit = src.Unit,
            IsMiscMaterial = src.IsMiscMaterial,
            BaseMaterialCost = src.BaseMaterialCost,
            MaterialMarkupPercent = src.MaterialMarkupPercent,
            LaborTask = src.LaborTask,
            LaborHours = src.LaborHours,
            LaborRate = src.LaborRate
        };
    }

    private void ImportFromPdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var importService = new JalroRex.UI.Services.DeviceImportService();
            // The service calls OnDeviceAdded for each device it adds, so items arrive before this
            // call returns.
            var result = importService.ShowImportDialog(Window.GetWindow(this), OnDeviceAdded);

            // Items added by the callback are already in the list even when the result is false;
            // only the refresh and message depend on it.
            if (result)
            {
                _view?.Refresh();
                UpdateTotalsSummary();
                MessageBox.Show(
                    "Devices have been added to your scope!\nSet pricing and labor details as needed.",
                    "Import Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"An error occurred during import: {ex.Message}",
                "Import Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Imported items are kept in memory only and are written to the store on the next Save.
    /// </summary>
    private void OnDeviceAdded(ScopeItem item)
    {
        if (_ctx.revision != null)
        {
            item.RevisionId = _ctx.revision.RevisionId;
        }
        // Totals are not updated per device; ImportFromPdf_Click refreshes them once after the
        // dialog.
        _items.Add(item);
    }
}
