/*
 * Code-behind for the settings page. The page binds straight to the live settings object, so edits
 * change that object at once, and it is written out only when Save is clicked. Save also reapplies
 * the chosen theme. The logo buttons set the logo path in code and refresh the path box by hand.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using JalroRex.UI.Theming;
using JalroRex.UI.Views;

namespace JalroRex.UI.Pages
{
    public partial class SettingsPage
    {
        private readonly AppServices _services;
 
        public string PathsHint { get; set; } = "";
 
        public SettingsPage(AppServices services)
        {
            InitializeComponent();
            _services = services;
            // Bindings write into Settings.Current itself, so edits land in that object before any
            // Save.
            DataContext = _services.Settings.Current;
 
            PathsHint =
                "Data folder: " + _services.Settings.Paths.AppDataDir;
        }
 
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _services.Settings.Save();
 
            // The theme is applied after saving, parsed from the bound ThemeMode text.
            ThemeManager.Apply(ThemeManager.Parse(_services.Settings.Current.ThemeMode));
 
            MessageBox.Show("Settings saved.", "JALROREX");
        }
 
        private void DeviceLibrary_Click(object sender, RoutedEventArgs e)
        {
            var win = new DeviceManagerWindow(_services);
            win.ShowDialog();
        }
 
        private void BrowseLogo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Company Logo",
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All Files|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                _services.Settings.Current.Branding.LogoPath = dlg.FileName;
                // The path is set on the model rather than through the box, so UpdateTarget pulls
                // the new value in; the null check skips this when the box has no binding.
                LogoPathTxt.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
            }
        }

        private void ClearLogo_Click(object sender, RoutedEventArgs e)
        {
            _services.Settings.Current.Branding.LogoPath = "";
            LogoPathTxt.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
        }
    }
}
