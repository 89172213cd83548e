/*
 * Starts the WPF application by building one shared AppServices, initializing it, and then opening
 * the main window. It skips straight to the main window when a session already exists after
 * initialization, and otherwise requires the login dialog to end with a session first. Any failure
 * along the way shows an error box and shuts the application down. AppServices creates its
 * services in the constructor, but they are wired together only in InitializeAsync, which must
 * finish before any window uses them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using JalroRex.Core.Repo;
using JalroRex.Core.Services;
using JalroRex.AppCore.Auth;
using JalroRex.UI.Theming;
using JalroRex.UI.Views;

namespace JalroRex;

public partial class App : Application
{
    /// <summary>
    /// Assigned in StartupAsync before any window is created. The null! initializer only silences
    /// the nullability check, so the property is null until then.
    /// </summary>
    public static AppServices Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // With the default OnLastWindowClose, closing the login dialog, the only window at that
        // point, would end the app before the main window could open.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // StartupAsync runs synchronously until its first pending await. Wait is called only if
        // the task has not already finished by then.
        var startup = StartupAsync();
        if (!startup.IsCompleted)
        {
            startup.Wait();
        }
    }

    private async Task StartupAsync()
    {
        try
        {
            Services = new AppServices();

            // Initialization errors get their own message and stop before any window appears. The
            // outer catch covers the login and main-window steps.
            try { await Services.InitializeAsync(); }
            catch (Exception initEx)
            {
                MessageBox.Show($"Init failed:\n\n{initEx}",
                    "JALROREX", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            // Offline sign-in already succeeded during InitializeAsync
            if (Services.Auth.CurrentSession != null)
            {
                ShowMainWindow();
                return;
            }

            // No cached session — show login
            var loginWindow = new LoginWindow(Services.Auth);
            // ShowDialog returns true only if the dialog set DialogResult to true; closing it any
            // other way gives false or null.
            bool? loginResult = loginWindow.ShowDialog();

            if (loginResult != true)
            {
                Shutdown();
                return;
            }

            // A true dialog result is not enough on its own: the session must also be set on the
            // shared AuthService.
            if (Services.Auth.CurrentSession == null)
            {
                MessageBox.Show("Login did not establish a session.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            ShowMainWindow();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Startup error:\n\n{ex}",
                "JALROREX", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    private void ShowMainWindow()
    {
        try
        {
            // A theme setting that fails to parse or apply falls back to Light instead of aborting
            // startup.
            try { ThemeManager.Apply(ThemeManager.Parse(Services.Settings.Current.ThemeMode)); }
            catch { ThemeManager.Apply(UI.Theming.ThemeMode.Light); }

            var window = new MainWindow(Services);
            MainWindow = window;

            window.Show();

            // Closing the main window ends the application only from this point on.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to open main window:\n\n{ex}",
                "JALROREX", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }
}

/// <summary>
/// Holds a single instance of each service for the lifetime of the app.
/// </summary>
public sealed class AppServices
{
    public AuthService Auth { get; }
    public SettingsService Settings { get; }
    public ProjectRepository Projects { get; }
    public TotalsService Totals { get; }
    public PdfExporter Pdf { get; }
    /// <summary>
    /// Created in InitializeAsync, once the settings have resolved the app data folder it lives in.
    /// </summary>
    public DeviceService Devices { get; private set; } = null!;
    public RemoteBidService RemoteBids { get; }

    public AppServices()
    {
        Settings = new SettingsService();
        Projects = new ProjectRepository();
        Totals = new TotalsService();
        Auth = new AuthService();
        Pdf = new PdfExporter();
        RemoteBids = new RemoteBidService();
    }

    /// <summary>
    /// The order is required. Settings load first because they supply the paths, the folder is
    /// created before the repository opens its database there, and Totals receives the
    /// already-initialized Projects and Settings.
    /// </summary>
    public async Task InitializeAsync()
    {
        Settings.LoadOrCreateDefaults();
        Directory.CreateDirectory(Settings.Paths.AppDataDir);

        Projects.Initialize(Settings.Paths.DatabasePath);
        Totals.Initialize(Projects, Settings);
        Devices = new DeviceService(Settings.Paths.AppDataDir);
        Devices.Initialize();

        await Auth.TryOfflineSignInAsync();
    }
}
