/*
 * Dialog that puts a session on the shared AuthService, either by online sign-in with email and
 * password or by reusing a cached session. On success it stores the session in its own AuthSession
 * property and on AuthService, then sets DialogResult to true and closes, which is the result App
 * checks. On failure, the status text shows the error and the inputs are re-enabled for another
 * try.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using  JalroRex.AppCore.Auth;

namespace JalroRex.UI.Views;

public partial class LoginWindow : Window
{
    private readonly AuthService _auth;

    /// <summary>
    /// Null until one of the sign-in paths succeeds.
    /// </summary>
    public AuthSession? AuthSession { get; private set; }

    public LoginWindow(AuthService auth)
    {
        InitializeComponent();
        _auth = auth;

        // Ensure all controls are enabled
        IsEnabled = true;
        EmailBox.IsEnabled = true;
        PasswordBox.IsEnabled = true;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "";

        // The email is trimmed, but the password is used exactly as typed.
        string email = EmailBox.Text?.Trim() ?? "";
        string password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            StatusText.Text = "Enter email and password.";
            return;
        }

        // Disable inputs during operation
        EmailBox.IsEnabled = false;
        PasswordBox.IsEnabled = false;
        StatusText.Text = "Signing in...";

        try
        {
            var result = await _auth.SignInOnlineAsync(email, password);

            if (!result.IsSuccess)
            {
                StatusText.Text = result.Error ?? "Login failed.";
                EmailBox.IsEnabled = true;
                PasswordBox.IsEnabled = true;
                return;
            }

            if (result.Session == null)
            {
                return;
            }

            AuthSession = result.Session;
            _auth.SetCurrentSession(result.Session);
            // Setting DialogResult on a window opened with ShowDialog also ends the dialog; App
            // requires it to be true.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
            EmailBox.IsEnabled = true;
            PasswordBox.IsEnabled = true;
        }
    }

    private async void Offline_Click(object sender, RoutedEventArgs e)
    {
        EmailBox.IsEnabled = false;
        PasswordBox.IsEnabled = false;
        StatusText.Text = "Loading cached session...";

        try
        {
            // This is the same cached-session call that AppServices makes during initialization,
            // repeated here on demand.
            var result = await _auth.TryOfflineSignInAsync();
            if (result.IsSuccess && result.Session != null)
            {
                StatusText.Text = "Using cached session (offline mode - view only).";
                AuthSession = result.Session;
                _auth.SetCurrentSession(result.Session);

                // The 500 ms pause keeps the offline-mode message visible before the dialog
                // closes.
                await System.Threading.Tasks.Task.Delay(500);
                DialogResult = true;
                Close();
                return;
            }

            StatusText.Text = result.Error ?? "No cached session available.";
            EmailBox.IsEnabled = true;
            PasswordBox.IsEnabled = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
            EmailBox.IsEnabled = true;
            PasswordBox.IsEnabled = true;
        }
    }
}
