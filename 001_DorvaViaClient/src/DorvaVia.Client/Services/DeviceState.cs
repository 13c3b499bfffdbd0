using System;
using System.IO;
using System.Text.Json;

namespace DorvaVia.Client.Services;

/// <summary>
/// What has already been offered to this PC and refused, so neither offer is repeated on every
/// start.
/// </summary>
/// <remarks>Each answer is remembered on its own rather than as one flag, so that turning one
/// thing down does not answer for the other.</remarks>
public sealed class DeviceState
{
    public static string FilePath { get; } =
        Path.Combine(DorvaVia.Client.Services.Service.ServiceConfig.Folder, "device-state.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>When the Setup offer was last made and answered, in UTC.</summary>
    public DateTime? GuestSetupAskedUtc { get; set; }

    /// <summary>When the background service was last declined, in UTC.</summary>
    public DateTime? ServiceDeclinedUtc { get; set; }

    public static DeviceState Load()
    {
        try
        {
            // A missing file, a file that holds JSON null, an unreadable file and a malformed file
            // all give an empty state, the same as never having asked.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<DeviceState>(File.ReadAllText(FilePath), Options) ?? new()
                : new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <returns>Whether it was recorded, so that anything asking afterwards can tell being refused
    /// from a state it could not be kept in.</returns>
    public bool Save()
    {
        try
        {
            // WriteAllText does not create missing folders, so the folder is created first.
            Directory.CreateDirectory(DorvaVia.Client.Services.Service.ServiceConfig.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
