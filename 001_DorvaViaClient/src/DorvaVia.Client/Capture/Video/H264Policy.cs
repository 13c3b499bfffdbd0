using System;

namespace DorvaVia.Client.Capture.Video
{
    // The DORVAVIA_H264 environment variable overrides the user's setting.
    public static class H264Policy
    {
        public static H264Mode Resolve(bool userSetting)
        {
            // Nothing in this build encodes H.264, so a host streams JPEG whatever is asked.
            if (!EncoderAvailable) return H264Mode.Off;
            // Unset or unrecognised values fall back to userSetting. "hardware" maps to Auto, not
            // to a separate mode.
            switch ((Environment.GetEnvironmentVariable("DORVAVIA_H264") ?? "").Trim().ToLowerInvariant())
            {
                case "off": case "false": case "0": return H264Mode.Off;
                case "software": case "sw": return H264Mode.Software;
                case "hardware": case "on": case "auto": case "true": case "1": return H264Mode.Auto;
                default: return userSetting ? H264Mode.Auto : H264Mode.Off;
            }
        }

        public static bool DecoderAvailable { get { return false; } }

        /// <summary>
        /// While this is false, Resolve always returns Off.
        /// </summary>
        public static bool EncoderAvailable { get { return false; } }
    }
}
