using System.Globalization;
using System.Security.Cryptography;
using DorvaVia.Client.Compat;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Services;

/// <summary>What a connection request's access password comes to.</summary>
public enum AccessDecision
{
    /// <summary>The password is wrong.</summary>
    Refused,
    /// <summary>The password is right: the session starts without asking anyone.</summary>
    Allowed,
    /// <summary>Too many wrong passwords lately: not even checked until the wait is over.</summary>
    Locked,
    /// <summary>Connecting without asking is off, or no password is saved.</summary>
    Disabled,
    /// <summary>The request carried no password: the person at this PC decides.</summary>
    NoPassword
}

/// <summary>
/// The unattended-access password: stored as a salted PBKDF2 hash, checked with a growing wait after
/// repeated wrong guesses. Typed digits count the same in Persian, Arabic-Indic and ASCII.
/// </summary>
public sealed class AccessGate
{
    private const int Iterations = 100_000;
    private const int SaltBytes = 16, HashBytes = 32;
    private const int FreeTries = 5;
    private static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(15);

    private readonly object _gate = new();
    private int _failures;
    private long _lockedUntil;

    /// <summary>Whether wrong passwords have shut the gate for now.</summary>
    public bool IsLocked
    {
        get { lock (_gate) return Clock.TickCount64 < _lockedUntil; }
    }

    /// <summary>The stored form of a password: "pbkdf2-sha256$iterations$salt$hash".</summary>
    public static string Hash(string password)
    {
        var salt = RandomCompat.GetBytes(SaltBytes);
        var hash = Pbkdf2Compat.Derive(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return string.Join("$", "pbkdf2-sha256", Iterations.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    public AccessDecision Check(string? password, bool enabled, string hash)
    {
        if (string.IsNullOrEmpty(password)) return AccessDecision.NoPassword;
        if (!enabled || string.IsNullOrEmpty(hash)) return AccessDecision.Disabled;
        lock (_gate)
        {
            var now = Clock.TickCount64;
            if (now < _lockedUntil) return AccessDecision.Locked;
            if (Matches(IdText.Normalize(password!), hash))
            {
                _failures = 0;
                return AccessDecision.Allowed;
            }

            // Five wrong passwords in a row shut the gate for a while; each further one shuts it twice as long.
            if (++_failures >= FreeTries)
            {
                var wait = FirstWait.Times(Math.Pow(2, Math.Min(_failures - FreeTries, 10)));
                _lockedUntil = now + (long)(wait < LongestWait ? wait : LongestWait).TotalMilliseconds;
            }
            return AccessDecision.Refused;
        }
    }

    private static bool Matches(string password, string stored)
    {
        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256"
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations) || iterations <= 0)
            return false;
        try
        {
            var expected = Convert.FromBase64String(parts[3]);
            if (expected.Length == 0) return false;
            var actual = Pbkdf2Compat.Derive(password, Convert.FromBase64String(parts[2]), iterations,
                HashAlgorithmName.SHA256, expected.Length);
            return CryptoCompat.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
