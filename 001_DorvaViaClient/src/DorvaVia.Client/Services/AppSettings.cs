using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Transport;

namespace DorvaVia.Client.Services;

/// <summary>A device connected to lately, newest first in <see cref="AppSettings.RecentDevices"/>.</summary>
public sealed record RecentDevice(string Id, string Name, DateTime LastUtc);

/// <summary>
/// The preferences of this Windows user, in a JSON file under %LocalAppData%\DorvaVia. The service agent
/// reads and writes the copy the signed-in program hands it instead (<see cref="UseAgentFile"/>).
/// </summary>
public sealed class AppSettings
{
    private const int MaxRecentDevices = 20;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly object SaveGate = new();

    public static string FolderPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvaVia");

    private static string _filePath = Path.Combine(FolderPath, "settings.json");

    /// <summary>From now on this process reads and saves its settings in the given file.</summary>
    public static void UseAgentFile(string path) => _filePath = path;

    // The server and the relay.
    public string ApiBaseUrl { get; set; } = "https://service.example";
    public string ServerHost { get; set; } = "relay.example";
    /// <summary>The relay's port as saved; null: the transport's own.</summary>
    [JsonPropertyName("ServerPort")]
    public int? SavedPort { get; set; }

    /// <summary>The port to dial: the saved one, else the transport's own (443 where the relay needs TLS).</summary>
    [JsonIgnore]
    public int ServerPort
    {
        get => SavedPort ?? (TransportFactory.RequiresTls(ServerHost) && Transport != TransportKind.Udp ? 443 : TransportFactory.DefaultPort(Transport));
        set => SavedPort = value;
    }
    public TransportKind Transport { get; set; } = TransportKind.Tcp;

    // How this PC's screen is sent and what the program looks like.
    public AppTheme Theme { get; set; } = AppTheme.System;
    public int Quality { get; set; } = 60;
    public int Fps { get; set; } = 20;
    public bool UseH264 { get; set; } = true;
    public CaptureMethod CaptureMethod { get; set; } = CaptureMethod.Dxgi;
    public int ScalePercent { get; set; } = 100;
    public bool ViewerInTab { get; set; } = true;
    public bool AutoPauseTabs { get; set; } = true;
    public bool KeepAwake { get; set; }
    public bool RelaxUac { get; set; }

    // Connecting without asking: the PBKDF2 hash of the access password (AccessGate).
    public bool UnattendedEnabled { get; set; }
    public string UnattendedHash { get; set; } = "";

    /// <summary>Empty or null: the default folder.</summary>
    public string? ReceiveFolder { get; set; }
    /// <summary>Empty or null: the default folder.</summary>
    public string? RecordFolder { get; set; }

    /// <summary>The folder each login shares with the remote file browser, by lower-case login.</summary>
    public Dictionary<string, string> SharedFileFolders { get; set; } = new();

    /// <summary>Whether the start plays its sound, by lower-case login; on unless turned off.</summary>
    public Dictionary<string, bool> SplashSound { get; set; } = new();

    public string? LastUsername { get; set; }

    // Versions: the one that ran last, and what the service update was offered and done for.
    public string LastRunVersion { get; set; } = "";
    public string? ServiceUpdateOfferVersion { get; set; }
    public string? ServiceUpdateCompletedVersion { get; set; }

    public List<RecentDevice> RecentDevices { get; set; } = new();

    // How the recent, favourite and session lists are shown.
    public string? RecentView { get; set; }
    public string? FavoritesView { get; set; }
    public string? SessionsView { get; set; }

    /// <summary>The running offline-work timer of each login, by lower-case login.</summary>
    public Dictionary<string, OfflineTimerState> OfflineTimers { get; set; } = new();

    /// <summary>The management report's pinned rows, by lower-case login.</summary>
    public Dictionary<string, List<string>> PinnedReports { get; set; } = new();

    /// <summary>The settings, or the defaults when the file is missing or cannot be read.</summary>
    public static AppSettings Load() => LoadStrict() ?? new AppSettings();

    /// <summary>For the service agent: its preferences from the agent file, the server from the service's configuration.</summary>
    public static AppSettings Load(ServiceConfig config)
    {
        var settings = Load();
        if (config.ApiBaseUrl.Length > 0) settings.ApiBaseUrl = config.ApiBaseUrl;
        if (config.ServerHost.Length > 0) settings.ServerHost = config.ServerHost;
        settings.SavedPort = config.ServerPort;
        settings.Transport = config.Transport;
        return settings;
    }

    /// <summary>The settings as the file holds them, or null when it is missing, cannot be read or is half written.</summary>
    public static AppSettings? LoadStrict()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), Json);
            if (settings is null) return null;
            // A "null" in the file must not become a missing list.
            settings.SharedFileFolders ??= new();
            settings.SplashSound ??= new();
            settings.RecentDevices ??= new();
            settings.OfflineTimers ??= new();
            settings.PinnedReports ??= new();
            settings.UnattendedHash ??= "";
            settings.LastRunVersion ??= "";
            return settings;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public void Save() => SaveTo(_filePath);

    /// <summary>Writes the settings to the file at once, whole: a reader never sees half of them. Returns whether it worked.</summary>
    public bool SaveTo(string path)
    {
        lock (SaveGate)
        {
            var incoming = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllText(incoming, JsonSerializer.Serialize(this, Json));
                if (File.Exists(path)) File.Replace(incoming, path, null);
                else File.Move(incoming, path);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                try { File.Delete(incoming); }
                catch (Exception again) when (again is IOException or UnauthorizedAccessException) { }
                return false;
            }
        }
    }

    /// <summary>Picks the transport; a port that was the old transport's own goes back to the new one's.</summary>
    public void SelectTransport(TransportKind kind)
    {
        if (SavedPort == TransportFactory.DefaultPort(Transport)) SavedPort = null;
        Transport = kind;
    }

    public string? BrowserShare(string user)
        => SharedFileFolders.TryGetValue(Key(user), out var path) && !string.IsNullOrWhiteSpace(path) ? path : null;

    /// <summary>Sets the login's shared folder; null stops sharing.</summary>
    public void SetBrowserShare(string user, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) SharedFileFolders.Remove(Key(user));
        else SharedFileFolders[Key(user)] = path!;
    }

    public bool SplashSoundFor(string? user)
        => user is null || !SplashSound.TryGetValue(Key(user), out var on) || on;

    public void SetSplashSound(string user, bool on) => SplashSound[Key(user)] = on;

    /// <summary>Puts a device first in the recent list.</summary>
    public void RememberDevice(string? id, string? name)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        var known = RecentDevices.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
        RecentDevices.RemoveAll(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
        RecentDevices.Insert(0, new RecentDevice(id!, name ?? known?.Name ?? "", DateTime.UtcNow));
        if (RecentDevices.Count > MaxRecentDevices)
            RecentDevices.RemoveRange(MaxRecentDevices, RecentDevices.Count - MaxRecentDevices);
    }

    private static string Key(string user) => user.Trim().ToLowerInvariant();
}
