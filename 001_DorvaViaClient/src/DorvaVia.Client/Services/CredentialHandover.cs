using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorvaVia.Client.Services;

/// <summary>
/// Carries the sign-in over a restart this program makes of itself (the elevated copy, the updated client), so the
/// new process signs in without asking again. The user name and password stay in memory until a restart is about to
/// happen; only then are they written, encrypted for this Windows user (DPAPI), and the next start takes them once,
/// within <see cref="Lifetime"/>.
/// </summary>
public static class CredentialHandover
{
    /// <summary>How long a written hand-over waits for the new process.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    public static string FilePath { get; } = Path.Combine(AppSettings.FolderPath, "handover.bin");

    // Ties the encrypted bytes to this use.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DorvaVia.CredentialHandover");

    private static Credentials? _last;

    public sealed record Credentials(string User, string Password);

    private sealed record Sealed(string User, string Password, DateTime ExpiresUtc);

    /// <summary>Keeps a successful sign-in in memory, for a restart later on.</summary>
    public static void Remember(string user, string password) => _last = new Credentials(user, password);

    /// <summary>Writes the remembered sign-in for the next start. Returns whether there was one and it was written.</summary>
    public static bool Write() => WriteTo(FilePath, DateTime.UtcNow);

    public static bool WriteTo(string path, DateTime nowUtc)
    {
        if (_last is not { } last) return false;
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Sealed(last.User, last.Password, nowUtc + Lifetime));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
        finally
        {
            Array.Clear(plain, 0, plain.Length);
        }
    }

    /// <summary>The handed-over sign-in, once: the file is gone afterwards. Null when there is none or it has expired.</summary>
    public static Credentials? Take() => TakeFrom(FilePath, DateTime.UtcNow);

    public static Credentials? TakeFrom(string path, DateTime nowUtc)
    {
        byte[] data;
        try
        {
            if (!File.Exists(path)) return null;
            data = File.ReadAllBytes(path);
            // A hand-over that cannot be removed could be taken twice: it is not taken at all.
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        try
        {
            var plain = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            var found = JsonSerializer.Deserialize<Sealed>(plain);
            Array.Clear(plain, 0, plain.Length);
            return found is not null && nowUtc <= found.ExpiresUtc ? new Credentials(found.User, found.Password) : null;
        }
        catch (Exception e) when (e is CryptographicException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Removes a written hand-over that no restart will take.</summary>
    public static void Discard()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
