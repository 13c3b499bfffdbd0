using System.Buffers.Binary;
using System.IO;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Core.Transport;

public sealed partial class TcpConnection
{
    /// <summary>Reads one length-prefixed message; null at the end of the stream or on a broken or malformed frame.</summary>
    public async ValueTask<Message?> ReceiveAsync(CancellationToken ct = default)
    {
        try
        {
            byte[] header = new byte[4];
            if (!await ReadExactAsync(header, ct)) return null;
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(header);
            if (length is 0 or > MaxMessageSize) return null;
            byte[] body = new byte[length];
            if (!await ReadExactAsync(body, ct)) return null;
            return Message.FromBytes(body);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return null;
        }
    }
}
