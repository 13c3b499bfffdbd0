using DorvaVia.Client.Compat;

namespace DorvaVia.Client.Services;

/// <summary>Random passwords that can be read out over the phone: no 0/O, 1/l/I look-alikes.</summary>
public static class PasswordGenerator
{
    private const string Lower = "abcdefghijkmnpqrstuvwxyz";
    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Digits = "23456789";
    private const int Length = 10;

    /// <summary>Ten characters with at least one small letter, one capital and one digit.</summary>
    public static string Generate()
    {
        const string all = Lower + Upper + Digits;
        while (true)
        {
            var chars = new char[Length];
            for (var i = 0; i < chars.Length; i++) chars[i] = all[RandomCompat.GetInt32(all.Length)];
            if (chars.Any(c => Lower.IndexOf(c) >= 0) && chars.Any(c => Upper.IndexOf(c) >= 0) && chars.Any(char.IsDigit))
                return new string(chars);
        }
    }
}
