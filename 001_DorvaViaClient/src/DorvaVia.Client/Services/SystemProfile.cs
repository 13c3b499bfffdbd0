using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Interop;
using System.Windows.Media;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Api;
using Microsoft.Win32;

namespace DorvaVia.Client.Services;

/// <summary>What an error report says about the PC it happened on.</summary>
public static class SystemProfile
{
    private const int SM_REMOTESESSION = 0x1000;
    private const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1;

    /// <summary>This PC, as far as it can be read; what cannot be read stays empty.</summary>
    public static ClientSystemInfo Collect()
    {
        var (osName, osVersion, build) = Windows();
        return new ClientSystemInfo(
            DeviceId: Safe(DeviceId, ""),
            OsName: osName,
            OsVersion: osVersion,
            OsBuild: build,
            Is64BitOs: Environment.Is64BitOperatingSystem,
            ProcessArchitecture: Environment.Is64BitProcess ? "x64" : "x86",
            Runtime: Safe(() => RuntimeInformation.FrameworkDescription, Environment.Version.ToString()),
            Culture: CultureInfo.CurrentUICulture.Name,
            MemoryMb: Safe(MemoryMb, 0L),
            Processors: Environment.ProcessorCount,
            Cpu: Safe(() => ReadMachine(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim() ?? "", ""),
            Gpu: Safe(Gpus, ""),
            Screens: Safe(Screens, ""),
            Elevated: Safe(ServiceManager.IsAdministrator, false),
            // The agent is the copy the service starts with this switch.
            ServiceAgent: Environment.GetCommandLineArgs().Contains("--service-agent", StringComparer.OrdinalIgnoreCase),
            RemoteSession: Safe(() => GetSystemMetrics(SM_REMOTESESSION) != 0, false),
            MediaFoundation: Safe<bool?>(() => File.Exists(Path.Combine(Environment.SystemDirectory, "mfplat.dll")), null),
            SoftwareRendering: CrashLog.SoftwareRenderingRequested || RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly);
    }

    /// <summary>The description in a few lines, for people to read.</summary>
    public static string Describe(ClientSystemInfo s)
    {
        static string YesNo(bool value) => value ? "yes" : "no";
        return string.Join(Environment.NewLine,
            $"Windows: {s.OsName} {s.OsVersion} (build {s.OsBuild}), {(s.Is64BitOs ? "64" : "32")}-bit; "
                + $"the program runs {s.ProcessArchitecture} on {s.Runtime}; language {s.Culture}",
            $"Computer: {s.Cpu} ({s.Processors} logical processors), {s.MemoryMb} MB memory",
            $"Graphics: {s.Gpu}; screens: {s.Screens}",
            $"Elevated: {YesNo(s.Elevated)}; service agent: {YesNo(s.ServiceAgent)}; remote desktop session: {YesNo(s.RemoteSession)}; "
                + $"Media Foundation: {(s.MediaFoundation is { } mf ? YesNo(mf) : "?")}; drawing in software: {YesNo(s.SoftwareRendering)}",
            $"Device: {s.DeviceId}");
    }

    private static T Safe<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch (Exception e) when (e is SecurityException or IOException or UnauthorizedAccessException or ExternalException
            or DllNotFoundException or EntryPointNotFoundException or InvalidOperationException or ArgumentException)
        {
            return fallback;
        }
    }

    private static (string Name, string Version, int Build) Windows()
    {
        var fallback = Environment.OSVersion.Version;
        const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        var name = Safe(() => ReadMachine(key, "ProductName"), null) ?? Environment.OSVersion.VersionString;
        var version = Safe(() => ReadMachine(key, "DisplayVersion") ?? ReadMachine(key, "ReleaseId"), null) ?? fallback.ToString();
        var build = int.TryParse(Safe(() => ReadMachine(key, "CurrentBuildNumber"), null), out var b) ? b : fallback.Build;
        // Windows 11 still calls itself Windows 10 in ProductName.
        if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
        return (name, version, build);
    }

    private static string? ReadMachine(string path, string name)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(path);
        return key?.GetValue(name)?.ToString();
    }

    // The PC's own id, hashed, so reports from one PC group together without naming it.
    private static string DeviceId()
    {
        var source = ReadMachine(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid") ?? Environment.MachineName;
        using var sha = SHA256.Create();
        var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(source.ToLowerInvariant()));
        return BitConverter.ToString(digest, 0, 8).Replace("-", "").ToLowerInvariant();
    }

    private static long MemoryMb()
    {
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return GlobalMemoryStatusEx(ref status) ? (long)(status.ullTotalPhys / (1024 * 1024)) : 0;
    }

    private static string Gpus()
    {
        var names = new List<string>();
        var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
        {
            if ((device.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0 && !names.Contains(device.DeviceString))
                names.Add(device.DeviceString);
            device.cb = Marshal.SizeOf<DISPLAY_DEVICE>();
        }
        return string.Join(", ", names);
    }

    private static string Screens()
        => string.Join(", ", System.Windows.Forms.Screen.AllScreens.Select(s =>
            $"{s.Bounds.Width}x{s.Bounds.Height}{(s.Primary ? " (primary)" : "")}"));

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE info, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
