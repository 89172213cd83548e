/*
 * Types shared by the sign-in code: role and license enums, the session built on a successful
 * sign-in, and a result carrying either that session or an error message.
 */
using System;
using System.Collections.Generic;

namespace JalroRex.AppCore.Auth;

public enum TeltavelRole
{
    Owner,
    Admin,
    Atoa,
    Premium
}

public enum LicenseStatus
{
    None,
    Active,
    Expired
}

public sealed class AuthSession
{
    public required string UserId { get; init; }
    public required string Email { get; init; }
    public string CompanyId { get; init; } = "";
    /// <summary>
    /// Required and init-only, so every session must be created with a role set.
    /// </summary>
    public required HashSet<TeltavelRole> Roles { get; init; }
    public required string AccessToken { get; init; }
    public required DateTimeOffset TokenExpiresUtc { get; init; }
    public required LicenseStatus LicenseStatus { get; init; }
    public DateTimeOffset? LastVerifiedUtc { get; init; }
}

public sealed class AuthResult
{
    public bool IsSuccess { get; init; }
    public string? Error { get; init; }
    public AuthSession? Session { get; init; }

    /// <summary>
    /// Success leaves Error null and Fail leaves Session null, so callers check IsSuccess before
    /// reading either.
    /// </summary>
    public static AuthResult Success(AuthSession s) => new() { IsSuccess = true, Session = s };
    public static AuthResult Fail(string err) => new() { IsSuccess = false, Error = err };
}
