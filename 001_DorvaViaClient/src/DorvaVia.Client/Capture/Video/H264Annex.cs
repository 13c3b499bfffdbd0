/*
 * Reads NAL unit types out of an Annex-B H.264 stream by taking the low five bits of the byte
 * after each 00 00 01 start code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorvaVia.Client.Capture.Video
{
    public static class H264Annex
    {
        // Returns the NAL unit type that follows each 00 00 01 start code of an Annex-B stream.
        public static IEnumerable<int> NalTypes(ReadOnlySpan<byte> data)
        {
            // The list is filled eagerly, because an iterator method cannot take a span parameter.
            var result = new List<int>(4);
            for (var i = 0; i + 3 < data.Length; i++)
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
                {
                    result.Add(data[i + 3] & 0x1f);
                    // Skips past the start code; a four-byte 00 00 00 01 code is still found,
                    // since it ends in the same three bytes.
                    i += 3;
                }
            return result;
        }

        public static bool HasNal(ReadOnlySpan<byte> data, int type) { return NalTypes(data).Contains(type); }
        /// <summary>
        /// Type 5 is a coded slice of an IDR picture.
        /// </summary>
        public static bool IsIdr(ReadOnlySpan<byte> data) { return HasNal(data, 5); }
    }
}
