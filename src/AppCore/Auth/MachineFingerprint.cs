/*
 * Derives a machine identifier for online sign-in by joining machine, user-domain, OS,
 * architecture, runtime and processor details with '|' and hashing the text with SHA-256 into
 * uppercase hex.
 */
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace JalroRex.AppCore.Auth;

public static class MachineFingerprint
{
    public static string GetFingerprint()
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append(Environment.MachineName).Append('|');
            sb.Append(Environment.UserDomainName).Append('|');
            // OS version and runtime description are part of the input, so an OS update or runtime
            // change produces a different fingerprint.
            sb.Append(Environment.OSVersion.VersionString).Append('|');
            sb.Append(Environment.Is64BitOperatingSystem ? "x64" : "x86").Append('|');
            
            sb.Append(RuntimeInformation.ProcessArchitecture.ToString()).Append('|');
            sb.Append(RuntimeInformation.FrameworkDescription).Append('|');
            sb.Append(Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "").Append('|');
            sb.Append(Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "").Append('|');
            
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            var hash = sha.ComputeHash(bytes);
            return Convert.ToHexString(hash);
        }
        catch
        {
            // If gathering or hashing throws, the plain machine name is returned, so the result is
            // not always a 64-character hash.
            return Environment.MachineName;
        }
    }
}
