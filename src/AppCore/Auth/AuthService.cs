/*
 * Signs a user in either online, by posting email, password and a machine fingerprint to a login
 * endpoint, or offline, by reusing a token cached from an earlier online sign-in. An online
 * success checks the returned token, records the server's time through TimeGuard, saves the token
 * in a DPAPI-protected file and builds the session. Offline sign-in first checks the local clock
 * against that recorded state, then requires a cached token and a recorded server time no more
 * than seven days old. Failed offline token or age checks, offline exceptions and sign-out all
 * clear the session, the cached token and the time state together.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using JalroRex.AppCore.Storage;

namespace JalroRex.AppCore.Auth;

public sealed class AuthService
{
    /// <summary>
    /// A request that runs past 15 seconds throws, and SignInOnlineAsync reports that as a network
    /// error.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    private readonly DpapiStore _tokenStore = new DpapiStore("JALROREX", "auth_token.dat");
    private readonly TokenVerifier _verifier = new TokenVerifier();
    /// <summary>
    /// TimeGuard keeps its own protected file, separate from the token file above.
    /// </summary>
    private readonly TimeGuard _timeGuard = new TimeGuard();

    /// <summary>
    /// Serves as both the offline age limit and the expiry stamped on sessions; a server time
    /// recorded 7 days and 1 minute ago fails the offline check.
    /// </summary>
    private static readonly TimeSpan VerificationWindow = TimeSpan.FromDays(7);
    private const string LoginUrl = "https://login.example/api/cad/login.php";

    public AuthSession? CurrentSession { get; private set; }

    public async Task<AuthResult> TryOfflineSignInAsync()
    {
        try
        {
            // Runs before the token is read, so a rejected clock leaves the cached token and time
            // state untouched.
            if (!_timeGuard.IsLocalClockPlausible())
                return AuthResult.Fail("System time change detected. Please sign in online.");

            var token = _tokenStore.LoadString();
            if (string.IsNullOrWhiteSpace(token))
            {
                // With no token there is nothing to delete, so only the session is cleared.
                CurrentSession = null;
                return AuthResult.Fail("No cached session.");
            }

            var principal = _verifier.ValidateToken(token);
            if (principal == null)
            {
                ClearCachedSession();
                return AuthResult.Fail("Invalid cached token.");
            }

            // This is the server time recorded at the last online sign-in, not the local time of
            // that sign-in; it is null when the time state is missing or unreadable.
            var lastVerified = _timeGuard.TryGetLastVerifiedUtc();
            if (lastVerified == null || (DateTimeOffset.UtcNow - lastVerified.Value) > VerificationWindow)
            {
                ClearCachedSession();
                return AuthResult.Fail("Cached credentials expired. Please sign in online.");
            }

            // Expiry is counted from the recorded server time, so repeated offline sign-ins never
            // extend the seven-day window.
            CurrentSession = new AuthSession
            {
                UserId = "offline",
                Email = "offline@local",
                CompanyId = "",
                Roles = new() { TeltavelRole.Premium },
                AccessToken = token,
                TokenExpiresUtc = lastVerified.Value.Add(VerificationWindow),
                LicenseStatus = LicenseStatus.Active,
                LastVerifiedUtc = lastVerified
            };

            return AuthResult.Success(CurrentSession);
        }
        catch (Exception ex)
        {
            ClearCachedSession();
            return AuthResult.Fail("Offline sign-in failed: " + ex.Message);
        }
    }

    // Server response wrapper for login endpoint
    private sealed class LoginResponse
    {
        /// <summary>
        /// Property names stay lowercase because default System.Text.Json deserialization matches
        /// JSON keys case-sensitively.
        /// </summary>
        public string? accessToken { get; set; }
        public string? serverUtcNow { get; set; }
        public string? companyId { get; set; }
    }

    public async Task<AuthResult> SignInOnlineAsync(string email, string password)
    {
        try
        {
            var fingerprint = MachineFingerprint.GetFingerprint();

            var payload = new
            {
                email,
                password,
                machineFingerprint = fingerprint
            };

            var json = JsonSerializer.Serialize(payload);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage resp;

            try
            {
                resp = await _http.PostAsync(LoginUrl, content);
            }
            catch (Exception ex)
            {
                return AuthResult.Fail($"Network error: {ex.Message}\n\nEndpoint: {LoginUrl}");
            }

            // The body is read before the status check so a failure message can include it.
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                var msg = $"Login failed ({(int)resp.StatusCode} {resp.ReasonPhrase}).\n\nEndpoint: {LoginUrl}";
                if (!string.IsNullOrWhiteSpace(body))
                    msg += $"\n\nResponse:\n{body}";
                return AuthResult.Fail(msg);
            }

            LoginResponse? loginResp;
            try
            {
                // Malformed JSON becomes a failure here; a body of literal null yields null and is
                // caught by the field check below.
                loginResp = JsonSerializer.Deserialize<LoginResponse>(body);
            }
            catch
            {
                return AuthResult.Fail("Bad server response.");
            }

            if (loginResp == null || string.IsNullOrWhiteSpace(loginResp.accessToken) || string.IsNullOrWhiteSpace(loginResp.serverUtcNow))
                return AuthResult.Fail("Server response missing fields.");

            // Parsing uses the current culture and keeps any offset in the string; TimeGuard
            // stores the UTC ticks.
            if (!DateTimeOffset.TryParse(loginResp.serverUtcNow, out var issuedUtc))
                return AuthResult.Fail("ServerUtcNow invalid.");

            _timeGuard.RecordServerTime(issuedUtc);

            // Validate token shape
            if (_verifier.ValidateToken(loginResp.accessToken) == null)
                return AuthResult.Fail("Invalid token from server.");

            // The token is cached only after it passes validation.
            _tokenStore.SaveString(loginResp.accessToken);

            // Unlike the offline session, expiry and last-verified time come from the local clock
            // here.
            CurrentSession = new AuthSession
            {
                UserId = "online",
                Email = email,
                CompanyId = loginResp.companyId ?? "",
                Roles = new() { TeltavelRole.Premium },
                AccessToken = loginResp.accessToken,
                TokenExpiresUtc = DateTimeOffset.UtcNow.Add(VerificationWindow),
                LicenseStatus = LicenseStatus.Active,
                LastVerifiedUtc = DateTimeOffset.UtcNow
            };

            return AuthResult.Success(CurrentSession);
        }
        catch (Exception ex)
        {
            CurrentSession = null;
            return AuthResult.Fail("Online sign-in failed: " + ex.Message);
        }
    }

    public async Task SignOutAsync()
    {
        try
        {
            ClearCachedSession();
        }
        catch (Exception)
        {
            // Swallow - ensure no exceptions propagate from sign-out
        }
    }

    /// <summary>
    /// Clears memory first, then both files; if deleting the token file throws, the time state is
    /// not reset.
    /// </summary>
    private void ClearCachedSession()
    {
        CurrentSession = null;
        _tokenStore.Delete();
        _timeGuard.Reset();
    }

    /// <summary>
    /// Passing null throws and leaves the existing session unchanged.
    /// </summary>
    public void SetCurrentSession(AuthSession session)
    {
        CurrentSession = session ?? throw new ArgumentNullException(nameof(session));
    }
}
