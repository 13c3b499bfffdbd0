namespace DorvaVia.Client.Services;

/// <summary>This build's version, as the assembly carries it, in three parts.</summary>
public static class AppVersion
{
    public static Version Current { get; } = Three(typeof(AppVersion).Assembly.GetName().Version);

    /// <summary>The version as it is shown and sent to the server, for example "1.4.52".</summary>
    public static string Text { get; } = Current.ToString(3);

    /// <summary>A version written as text; 0.0.0 when there is none or it cannot be read.</summary>
    public static Version ParseOrZero(string? text)
        => Three(Version.TryParse(text?.Trim(), out var version) ? version : null);

    // Compared in three parts, so "1.4.52" and 1.4.52.0 are the same version.
    private static Version Three(Version? version)
        => version is null ? new Version(0, 0, 0) : new Version(version.Major, version.Minor, Math.Max(0, version.Build));
}
