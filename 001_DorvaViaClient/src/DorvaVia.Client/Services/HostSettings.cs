using System.Text.Json.Serialization;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Capture.Video;

namespace DorvaVia.Client.Services;

/// <summary>
/// One line of an engagement's chat.
/// </summary>
public sealed record ChatLine(bool Mine, string From, string Text, DateTime SentUtc);

/// <summary>
/// Capture and encoding settings used when this machine shares its screen.
/// </summary>
public sealed class HostSettings
{
    /// <summary>
    /// The JSON names are fixed here, so renaming a property does not change the saved key.
    /// </summary>
    [JsonPropertyName("captureMethod")]
    public CaptureMethod CaptureMethod { get; set; } = CaptureMethod.Dxgi;

    [JsonPropertyName("jpegQuality")]
    public int JpegQuality { get; set; } = 60;

    [JsonPropertyName("fps")]
    public int Fps { get; set; } = 20;

    [JsonPropertyName("scalePercent")]
    public int ScalePercent { get; set; } = 100;

    /// <summary>
    /// The default comes from H264Policy.Resolve, evaluated once per new instance.
    /// </summary>
    [JsonPropertyName("h264")]
    public H264Mode H264 { get; set; } = H264Policy.Resolve(true);
}
