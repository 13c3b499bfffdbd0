namespace DorvaVia.Client.Capture;

/// <summary>One captured picture: BGRA pixels, top row first, <paramref name="Stride"/> bytes a row.</summary>
public sealed record CapturedFrame(int Width, int Height, int Stride, byte[] Bgra);

/// <summary>A rectangle of the virtual desktop in physical pixels: what a capture copies.</summary>
public readonly record struct ScreenArea(int Left, int Top, int Width, int Height);

public enum CaptureMethod
{
    Dxgi,
    Gdi
}

/// <summary>The cursor shapes as they travel in <see cref="DorvaVia.Core.Protocol.CursorPacket.Shape"/>.</summary>
public enum CursorShape : byte
{
    Arrow,
    IBeam,
    Wait,
    Cross,
    UpArrow,
    SizeNWSE,
    SizeNESW,
    SizeWE,
    SizeNS,
    SizeAll,
    No,
    Hand,
    AppStarting,
    Help
}
