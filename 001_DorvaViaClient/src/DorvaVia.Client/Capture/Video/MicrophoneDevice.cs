/*
 * Lists the WinMM audio input devices with their ordinals, names and driver endpoint strings, and
 * maps a saved device back to its current ordinal. GetDevices queries every ordinal and skips any
 * whose capabilities cannot be read. ResolveId compares the saved record against a fresh list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DorvaVia.Client.Capture.Video
{
    // Id is a WinMM device ordinal, and ordinals are not stable, so the driver's endpoint string is preferred
    // for matching; without one, a device matches only by the same ordinal and a name no other device has.
    public sealed record MicrophoneDevice(int Id, string Name)
    {
        private const uint QueryFunctionInstanceIdSize = 2066;
        private const uint QueryFunctionInstanceId = 2065;
        private const uint QueryDeviceInterfaceSize = 2061;
        private const uint QueryDeviceInterface = 2060;

        internal string Endpoint { get; init; }
        internal bool UniqueName { get; init; }

        public static IReadOnlyList<MicrophoneDevice> GetDevices()
        {
            var devices = new List<MicrophoneDevice>();
            var count = WaveIn.waveInGetNumDevs();
            for (var id = 0; id < count; id++)
                if (WaveIn.waveInGetDevCapsW(new UIntPtr((uint)id), out var caps, Marshal.SizeOf<WaveIn.Caps>()) == 0)
                {
                    // The function instance id is queried first and the device interface string is
                    // the fallback; null means neither query returned a string.
                    var endpoint = WaveIn.DeviceString(id, QueryFunctionInstanceIdSize, QueryFunctionInstanceId)
                        ?? WaveIn.DeviceString(id, QueryDeviceInterfaceSize, QueryDeviceInterface);
                    devices.Add(new MicrophoneDevice(id, caps.Name) { Endpoint = endpoint });
                }
            // UniqueName is set only after all devices are known, by copying each record with a
            // with expression; names compare case-insensitively.
            return devices.Select(device => device with
            {
                UniqueName = devices.Count(other => string.Equals(other.Name, device.Name,
                    StringComparison.OrdinalIgnoreCase)) == 1
            }).ToArray();
        }

        public int ResolveId()
        {
            // An Id of -1 is returned unchanged, without enumerating devices.
            return Id == -1 ? -1 : ResolveId(GetDevices());
        }

        internal int ResolveId(IReadOnlyList<MicrophoneDevice> devices)
        {
            // Take(2) is enough to tell one match from none or several. Anything other than
            // exactly one match throws the localized unavailable message.
            var matches = (Endpoint != null
                ? devices.Where(device => string.Equals(device.Endpoint, Endpoint,
                    StringComparison.OrdinalIgnoreCase))
                : devices.Where(device => device.Endpoint == null && UniqueName && device.UniqueName
                    && Id == device.Id && string.Equals(Name, device.Name, StringComparison.OrdinalIgnoreCase))).Take(2).ToArray();
            if (matches.Length == 1) return matches[0].Id;
            throw new InvalidOperationException(Services.Loc.T("Record_MicrophoneUnavailable"));
        }
    }
}
