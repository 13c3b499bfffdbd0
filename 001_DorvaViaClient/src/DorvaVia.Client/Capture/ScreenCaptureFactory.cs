using SharpDX;

namespace DorvaVia.Client.Capture;

public static class ScreenCaptureFactory
{
    /// <summary>
    /// A capture of <paramref name="area"/> by the method asked for. DXGI covers one monitor at a time and is refused on
    /// some machines (Windows 7, an output wired to another adapter); GDI copies anything, so it is what remains.
    /// </summary>
    public static IScreenCapture Create(CaptureMethod method, ScreenArea area)
    {
        if (method == CaptureMethod.Dxgi)
        {
            try
            {
                return new DxgiScreenCapture(area);
            }
            catch (Exception ex) when (ex is SharpDXException or NotSupportedException or DllNotFoundException or EntryPointNotFoundException)
            {
            }
        }

        return new GdiScreenCapture(area);
    }
}
