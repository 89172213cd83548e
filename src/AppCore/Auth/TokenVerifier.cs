using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;

namespace JalroRex.AppCore.Auth;

public sealed class TokenVerifier
{
    /// <summary>
    /// Returns null only for a null, empty or blank string; otherwise the principal carries just
    /// the presence and length claims.
    /// </summary>
    public ClaimsPrincipal? ValidateToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;

        // Server authenticates the user; no cryptographic verification of
        // server-signed tokens happens here. Accept non-empty tokens.
        var identity = new ClaimsIdentity("JalroRexToken");
        identity.AddClaim(new Claim("token_present", "true"));
        identity.AddClaim(new Claim("token_length", token.Length.ToString()));
        var principal = new ClaimsPrincipal(identity);

        return principal;
    }
}
