/*
 * Extension methods that read claim values from a ClaimsPrincipal, returning null when no usable
 * claim is found.
 */
using System.Security.Claims;

namespace JalroRex.AppCore.Auth;

public static class ClaimsHelpers
{
    public static string? GetValue(this ClaimsPrincipal principal, string claimType)
        => principal.FindFirst(claimType)?.Value;

    /// <summary>
    /// Tries claim types in the given order and returns the first non-blank value, so a blank first
    /// claim falls through to the next type.
    /// </summary>
    public static string? GetValue(this ClaimsPrincipal principal, params string[] claimTypes)
    {
        foreach (var t in claimTypes)
        {
            var v = principal.FindFirst(t)?.Value;
            if (!string.IsNullOrWhiteSpace(v)) return v;
        }
        return null;
    }
}
