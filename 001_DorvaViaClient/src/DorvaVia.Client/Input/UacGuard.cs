using System.IO;
using System.Security;
using Microsoft.Win32;

namespace DorvaVia.Client.Input;

/// <summary>
/// Relaxes the UAC consent prompt while a guest's PC is being helped, and puts it back. Relaxed is the "do not dim my
/// desktop" level: the prompt asks for consent rather than a password and appears on the user's desktop, where the
/// capture sees it and the viewer can answer it. The values found before are written to a file first, so a start after a
/// crash restores them. Relax and Restore report by return value: null when done, else an error code (the "Uac_Err_"
/// strings); they throw nothing.
/// </summary>
public sealed class UacGuard
{
    private static readonly (string Name, int Relaxed)[] Values =
    {
        ("ConsentPromptBehaviorAdmin", 5),
        ("PromptOnSecureDesktop", 0)
    };

    private readonly RegistryHive _hive;
    private readonly string _keyPath;
    private readonly string _savedPath;

    /// <param name="savedPath">Where the values found before are kept; null for the machine's DorvaVia data folder.</param>
    public UacGuard(RegistryHive hive, string keyPath, string? savedPath)
    {
        _hive = hive;
        _keyPath = keyPath;
        _savedPath = savedPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorvaVia", "uac-policy.txt");
    }

    /// <summary>Whether the policy is relaxed by this program and not yet restored.</summary>
    public bool IsPending => File.Exists(_savedPath);

    public string? Relax() => Guard(key =>
    {
        if (!IsPending)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_savedPath)!);
            File.WriteAllLines(_savedPath, Values.Select(v => $"{v.Name}={key.GetValue(v.Name)?.ToString() ?? "-"}"));
        }

        foreach (var (name, relaxed) in Values)
        {
            key.SetValue(name, relaxed, RegistryValueKind.DWord);
        }
    });

    public string? Restore() => !IsPending ? null : Guard(key =>
    {
        foreach (var line in File.ReadAllLines(_savedPath))
        {
            var parts = line.Split('=');
            if (parts.Length != 2 || !Values.Any(v => v.Name == parts[0]))
            {
                continue;
            }

            if (int.TryParse(parts[1], out var value))
            {
                key.SetValue(parts[0], value, RegistryValueKind.DWord);
            }
            else
            {
                key.DeleteValue(parts[0], false);
            }
        }

        File.Delete(_savedPath);
    });

    private string? Guard(Action<RegistryKey> change)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(_keyPath, true);
            if (key is null)
            {
                return "missing";
            }

            change(key);
            return null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            return "access";
        }
        catch (IOException)
        {
            return "io";
        }
    }
}
