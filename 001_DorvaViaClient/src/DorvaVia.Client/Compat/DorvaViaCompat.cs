using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace DorvaVia.Client.Compat;

// Math.Clamp روی .NET Framework وجود ندارد.
public static class MathCompat
{
    public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
    {
        if (min.CompareTo(max) > 0) throw new ArgumentException("min is greater than max.");
        return value.CompareTo(min) < 0 ? min : value.CompareTo(max) > 0 ? max : value;
    }
}

// جایگزین Environment.TickCount64 که روی .NET Framework وجود ندارد.
public static class Clock
{
    private static readonly Stopwatch Watch = Stopwatch.StartNew();

    /// <summary>
    /// Milliseconds since this class was first used, not since system start.
    /// </summary>
    public static long TickCount64 => (long)Watch.Elapsed.TotalMilliseconds;

    public static TimeSpan ElapsedSince(long timestamp) => ElapsedSince(timestamp, Stopwatch.GetTimestamp());

    /// <summary>
    /// Converts Stopwatch ticks to 100 ns TimeSpan ticks, so timestamp must come from
    /// Stopwatch.GetTimestamp. At a frequency of 3,000,000, a difference of 3,000,000 is one
    /// second.
    /// </summary>
    public static TimeSpan ElapsedSince(long timestamp, long now) =>
        TimeSpan.FromTicks((long)((now - timestamp) * (10_000_000.0 / Stopwatch.Frequency)));

    public static TimeSpan Times(this TimeSpan span, double factor) => TimeSpan.FromTicks((long)(span.Ticks * factor));
}

// جایگزین Environment.ProcessPath که روی .NET Framework وجود ندارد.
public static class ProcessInfo
{
    public static string? Path
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return process.MainModule?.FileName;
        }
    }
}

// Path.IsPathFullyQualified روی .NET Framework وجود ندارد.
public static class PathCompat
{
    /// <summary>
    /// Counts only drive-letter paths followed by a separator, or paths starting with two
    /// backslashes. "C:file" is drive-relative and returns false.
    /// </summary>
    public static bool IsFullyQualified(string path) =>
        path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/'
        || path.StartsWith(@"\\", StringComparison.Ordinal);
}

// Array.Fill در .NET Framework موجود نیست.
public static class ArrayCompat
{
    public static void Fill<T>(T[] array, T value)
    {
        for (var i = 0; i < array.Length; i++) array[i] = value;
    }
}

// RandomNumberGenerator.GetBytes/GetInt32 روی .NET Framework ایستا نیستند.
public static class RandomCompat
{
    private static readonly RNGCryptoServiceProvider Generator = new();

    public static byte[] GetBytes(int count)
    {
        var buffer = new byte[count];
        Generator.GetBytes(buffer);
        return buffer;
    }

    public static int GetInt32(int fromInclusive, int toExclusive) => fromInclusive + GetInt32(toExclusive - fromInclusive);

    // نمونه‌برداری با رد کردن برای حذف بایاس modulo.
    public static int GetInt32(int toExclusive)
    {
        if (toExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(toExclusive));
        // Rejection sampling: limit is the largest multiple of toExclusive that fits in uint. For
        // 10, MaxValue % 10 is 5, so limit is 4294967290 and each remainder 0 to 9 gets exactly
        // 429496729 values.
        var limit = uint.MaxValue - uint.MaxValue % (uint)toExclusive;
        var bytes = new byte[sizeof(uint)];
        uint value;
        do
        {
            Generator.GetBytes(bytes);
            value = BitConverter.ToUInt32(bytes, 0);
        } while (value >= limit);
        return (int)(value % (uint)toExclusive);
    }
}

// Rfc2898DeriveBytes.Pbkdf2 ایستا روی .NET Framework وجود ندارد.
public static class Pbkdf2Compat
{
    public static byte[] Derive(string password, byte[] salt, int iterations, HashAlgorithmName hash, int length)
    {
        using var rfc = new Rfc2898DeriveBytes(password, salt, iterations, hash);
        return rfc.GetBytes(length);
    }
}

// CryptographicOperations.FixedTimeEquals روی .NET Framework وجود ندارد.
public static class CryptoCompat
{
    public static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        if (left.Length != right.Length) return false;
        var diff = 0;
        // Every byte is always compared; only a length mismatch returns early.
        for (var i = 0; i < left.Length; i++) diff |= left[i] ^ right[i];
        return diff == 0;
    }
}

// Enum.Parse<T> عمومی روی .NET Framework وجود ندارد.
public static class EnumCompat
{
    public static T Parse<T>(string value, bool ignoreCase = false) where T : struct =>
        (T)Enum.Parse(typeof(T), value, ignoreCase);
}

// File.Move(overwrite:true) از .NET Core 3 به بعد اضافه شده است.
public static class FileCompat
{
    public static void MoveOver(string source, string destination)
    {
        // These are two separate steps: if the move fails after the delete, the old destination is
        // already gone.
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(source, destination);
    }
}
