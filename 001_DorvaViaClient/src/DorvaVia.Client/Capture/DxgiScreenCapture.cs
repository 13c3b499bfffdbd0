using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Resource = SharpDX.DXGI.Resource;

namespace DorvaVia.Client.Capture;

/// <summary>
/// Copies one monitor through DXGI desktop duplication: the GPU says when the screen changed, so a quiet screen costs
/// nothing. Covers exactly one output; the constructor throws when the area is not one, or when duplication is refused,
/// and <see cref="ScreenCaptureFactory"/> then takes GDI.
/// </summary>
public sealed class DxgiScreenCapture : IScreenCapture
{
    private readonly ScreenArea _area;
    private readonly Factory1 _factory;
    private readonly Adapter1 _adapter;
    private readonly Output1 _output;
    private readonly Device _device;
    private readonly Texture2D _staging;
    private readonly Stack<byte[]> _spare = new();
    private OutputDuplication? _duplication;
    private bool _delivered;

    public DxgiScreenCapture(ScreenArea area)
    {
        _area = area;
        _factory = new Factory1();
        try
        {
            (_adapter, _output) = FindOutput(_factory, area) ?? throw new NotSupportedException("The area is not one monitor.");
            _device = new Device(_adapter);
            _staging = new Texture2D(_device, new Texture2DDescription
            {
                Width = area.Width,
                Height = area.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
                OptionFlags = ResourceOptionFlags.None
            });

            // Duplicated once here so a refusal (another adapter owns the output, Windows 7) falls back at once.
            _duplication = DesktopSwitcher.Run(_ => _output.DuplicateOutput(_device));
            var rotation = _duplication.Description.Rotation;
            if (rotation != DisplayModeRotation.Identity && rotation != DisplayModeRotation.Unspecified)
            {
                throw new NotSupportedException("Rotated monitor.");
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private static (Adapter1, Output1)? FindOutput(Factory1 factory, ScreenArea area)
    {
        (Adapter1, Output1)? found = null;
        foreach (var adapter in factory.Adapters1)
        {
            Output1? match = null;
            foreach (var output in adapter.Outputs)
            {
                var bounds = output.Description.DesktopBounds;
                if (found is null && match is null && bounds.Left == area.Left && bounds.Top == area.Top
                    && bounds.Right - bounds.Left == area.Width && bounds.Bottom - bounds.Top == area.Height)
                {
                    match = output.QueryInterface<Output1>();
                }

                output.Dispose();
            }

            if (match is null)
            {
                adapter.Dispose();
            }
            else
            {
                found = (adapter, match);
            }
        }

        return found;
    }

    public CapturedFrame? CaptureFrame(int timeoutMs)
    {
        // The worker thread is shared with input, so it is not held for a whole frame interval there.
        var wait = DesktopSwitcher.Enabled ? Math.Min(timeoutMs, 20) : timeoutMs;
        var buffer = DesktopSwitcher.Run(_ => Acquire(Math.Max(0, wait)));
        return buffer is null ? null : new CapturedFrame(_area.Width, _area.Height, _area.Width * 4, buffer);
    }

    private byte[]? Acquire(int timeoutMs)
    {
        try
        {
            // Lost when the desktop switched or the mode changed; taken again once the desktop allows it.
            _duplication ??= _output.DuplicateOutput(_device);
            _duplication.AcquireNextFrame(timeoutMs, out var info, out Resource resource);
            try
            {
                // Only the pointer moved: the picture is the one already delivered.
                if (info.LastPresentTime == 0 && _delivered)
                {
                    return null;
                }

                using var texture = resource.QueryInterface<Texture2D>();
                _device.ImmediateContext.CopyResource(texture, _staging);
            }
            finally
            {
                resource.Dispose();
                _duplication.ReleaseFrame();
            }
        }
        catch (SharpDXException ex) when (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
        {
            return null;
        }
        catch (SharpDXException)
        {
            _duplication?.Dispose();
            _duplication = null;
            return null;
        }

        var box = _device.ImmediateContext.MapSubresource(_staging, 0, MapMode.Read, MapFlags.None);
        try
        {
            int stride = _area.Width * 4;
            byte[]? buffer = null;
            lock (_spare)
            {
                if (_spare.Count > 0)
                {
                    buffer = _spare.Pop();
                }
            }

            buffer ??= new byte[stride * _area.Height];
            for (int row = 0; row < _area.Height; row++)
            {
                Marshal.Copy(box.DataPointer + row * box.RowPitch, buffer, row * stride, stride);
            }

            _delivered = true;
            return buffer;
        }
        finally
        {
            _device.ImmediateContext.UnmapSubresource(_staging, 0);
        }
    }

    public void Recycle(CapturedFrame frame)
    {
        if (frame.Bgra.Length == _area.Width * 4 * _area.Height)
        {
            lock (_spare)
            {
                if (_spare.Count < 2)
                {
                    _spare.Push(frame.Bgra);
                }
            }
        }
    }

    public void Dispose()
    {
        _duplication?.Dispose();
        _duplication = null;
        _staging?.Dispose();
        _device?.Dispose();
        _output?.Dispose();
        _adapter?.Dispose();
        _factory.Dispose();
    }
}
