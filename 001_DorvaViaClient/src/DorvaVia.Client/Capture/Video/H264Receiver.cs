/*
 * Declares the H.264 receive types. TryCreate always returns null, Picture keeps no handlers and
 * Decode always throws, so callers must treat a null receiver as having no decoder.
 * H264CheckFailedException derives from H264UnavailableException, so a single catch handles both.
 */
using System;

namespace DorvaVia.Client.Capture.Video
{
    public class H264UnavailableException : Exception
    {
        public H264UnavailableException(string message, Exception inner = null) : base(message, inner) { }
    }

    public sealed class H264CheckFailedException : H264UnavailableException
    {
        public H264CheckFailedException(string message) : base(message) { }
    }

    public sealed class H264Receiver : IDisposable
    {
        public static H264Receiver TryCreate(Action<string> log = null)
        {
            return null;
        }

        public event Action<byte[], int, int> Picture { add { } remove { } }

        public void Decode(ReadOnlyMemory<byte> unit, int width, int height)
        {
            throw new InvalidOperationException("No H.264 decoder in this build.");
        }

        public void Dispose() { }
    }
}
