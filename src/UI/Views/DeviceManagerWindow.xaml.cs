/*
 * Lets the user list, add, edit and delete saved devices through AppServices.Devices.
 * Double-clicking a grid row copies that device into the form and remembers it as the edit target.
 * Save then either creates a new device or writes the form values back into the remembered object
 * and updates it. After a save or delete, the grid is reloaded from the service and the form is
 * reset, which drops the edit target so the next save creates a new device.
 */
using System.Windows;
using System.Windows.Controls;
using JalroRex.Core.Models;

namespace JalroRex.UI.Views;
public partial class DeviceManagerWindow : Window
{
    private readonly AppServices _services;
    /// <summary>
    /// Null means the form describes a new device. Otherwise it holds the object from the grid that
    /// is being edited, which Save_Click changes in place.
    /// </summary>
    private SavedDevice? _currentDevice;

    public DeviceManagerWindow(AppServices services)
    {
        InitializeComponent();
        _services = services;
        LoadDevices();
    }

    private void LoadDevices()
    {
        // Each call assigns a fresh GetAll result, so the grid reflects the service state after
        // every add, update or delete.
        DevicesGrid.ItemsSource = _services.Devices.GetAll();
    }

    /// <summary>
    /// Only a double-click loads a device into the form; a plain single selection is used only by
    /// Delete_Click.
    /// </summary>
    private void DevicesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DevicesGrid.SelectedItem is SavedDevice device)
        {
            _currentDevice = device;
            PopulateForm(device);
        }
    }

    private void PopulateForm(SavedDevice device)
    {
        NameTxt.Text = device.Name;
        // Category is a string while the combo holds ComboBoxItem entries, so the item with that
        // text is selected.
        CategoryCombo.SelectedItem = CategoryCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Content?.ToString() == device.Category);
        // ToString here and decimal.TryParse in Save_Click both use the current culture, so the
        // displayed values parse back unchanged, for example "12.5" in a culture that uses a
        // period.
        MaterialCostTxt.Text = device.MaterialBaseCost.ToString();
        MarkupTxt.Text = device.MaterialMarkupPercent.ToString();
        LaborTaskTxt.Text = device.LaborTask;
        LaborHoursTxt.Text = device.LaborHours.ToString();
        LaborRateTxt.Text = device.LaborRate.ToString();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameTxt.Text))
        {
            MessageBox.Show("Please enter a device name.", "Validation");
            return;
        }

        // Each numeric field is parsed in turn, and the first one that fails shows its own message
        // and nothing is saved.
        if (!decimal.TryParse(MaterialCostTxt.Text, out decimal materialCost))
        {
            MessageBox.Show("Invalid material cost.", "Validation");
            return;
        }

        if (!decimal.TryParse(MarkupTxt.Text, out decimal markup))
        {
            MessageBox.Show("Invalid markup percentage.", "Validation");
            return;
        }

        if (!decimal.TryParse(LaborHoursTxt.Text, out decimal laborHours))
        {
            MessageBox.Show("Invalid labor hours.", "Validation");
            return;
        }

        if (!decimal.TryParse(LaborRateTxt.Text, out decimal laborRate))
        {
            MessageBox.Show("Invalid labor rate.", "Validation");
            return;
        }

        // With no selection, or an item without content, the category becomes "Custom".
        string category = (CategoryCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Custom";

        if (_currentDevice == null)
        {
            var device = new SavedDevice(
                NameTxt.Text,
                category,
                materialCost,
                markup,
                LaborTaskTxt.Text,
                laborHours,
                laborRate);
            _services.Devices.Add(device);
        }
        else
        {
            // The grid's own object is changed before Update is called, and its Id is left
            // unchanged.
            _currentDevice.Name = NameTxt.Text;
            _currentDevice.Category = category;
            _currentDevice.MaterialBaseCost = materialCost;
            _currentDevice.MaterialMarkupPercent = markup;
            _currentDevice.LaborTask = LaborTaskTxt.Text;
            _currentDevice.LaborHours = laborHours;
            _currentDevice.LaborRate = laborRate;
            _services.Devices.Update(_currentDevice);
        }

        LoadDevices();
        // The handler is called directly only to reset the form; it ignores its arguments, so null
        // is passed for both.
        Clear_Click(null!, null!);
        MessageBox.Show("Device saved!", "Success");
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _currentDevice = null;
        NameTxt.Clear();
        // Resetting selects the combo's first item rather than leaving no category.
        CategoryCombo.SelectedIndex = 0;
        MaterialCostTxt.Clear();
        MarkupTxt.Clear();
        LaborTaskTxt.Clear();
        LaborHoursTxt.Clear();
        LaborRateTxt.Clear();
        DevicesGrid.SelectedItem = null;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Delete uses the grid's current selection, not _currentDevice, so a single click is
        // enough to choose what is removed.
        if (DevicesGrid.SelectedItem is SavedDevice device)
        {
            var result = MessageBox.Show($"Delete '{device.Name}'?", "Confirm Delete", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                _services.Devices.Delete(device.Id);
                LoadDevices();
                Clear_Click(null!, null!);
            }
        }
        else
        {
            MessageBox.Show("Please select a device to delete.", "Selection Required");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
