using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DorvaVia.Client.Capture.Video;

/// <summary>The few winmm wave-in calls the microphone code makes.</summary>
internal static class WaveIn
{
    /// <summary>WAVEINCAPSW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Caps
    {
        public ushort ManufacturerId, ProductId;
        public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public uint Formats;
        public ushort Channels, Reserved;
    }

    /// <summary>WAVEFORMATEX.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct Format
    {
        public ushort Tag, Channels;
        public uint SamplesPerSecond, BytesPerSecond;
        public ushort BlockAlign, Bits, ExtraSize;
    }

    /// <summary>WAVEHDR.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Header
    {
        public IntPtr Data;
        public uint BufferLength;
        public int BytesRecorded;
        public IntPtr User;
        public uint Flags, Loops;
        public IntPtr Next, Reserved;
    }

    [DllImport("winmm.dll")] public static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] public static extern uint waveInGetDevCapsW(UIntPtr deviceId, out Caps caps, int size);
    [DllImport("winmm.dll")] public static extern uint waveInOpen(out IntPtr handle, uint deviceId, ref Format format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] public static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] public static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] public static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] public static extern uint waveInStart(IntPtr handle);
    [DllImport("winmm.dll")] public static extern uint waveInReset(IntPtr handle);
    [DllImport("winmm.dll")] public static extern uint waveInClose(IntPtr handle);
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] public static extern uint waveInGetErrorTextW(uint error, StringBuilder text, uint size);
    [DllImport("winmm.dll", EntryPoint = "waveInMessage")] private static extern uint SizeMessage(IntPtr device, uint message, out uint size, IntPtr unused);
    [DllImport("winmm.dll", EntryPoint = "waveInMessage")] private static extern uint BufferMessage(IntPtr device, uint message, IntPtr buffer, IntPtr size);

    /// <summary>A driver string of a device (its endpoint id), asked by device number; null without one.</summary>
    public static string? DeviceString(int id, uint sizeMessage, uint message)
    {
        if (SizeMessage(new IntPtr(id), sizeMessage, out var size, IntPtr.Zero) != 0 || size < 4 || size > 64 * 1024) return null;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (BufferMessage(new IntPtr(id), message, buffer, new IntPtr(size)) != 0) return null;
            var text = Marshal.PtrToStringUni(buffer, (int)size / 2).TrimEnd('\0');
            return text.Length == 0 ? null : text;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
