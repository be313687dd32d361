// Stand-in for SQL Server (see Program.cs): TDS packet framing. A TDS message travels as one or more
// packets, each with an 8-byte header (type, status, big-endian length, SPID, packet id, window);
// the last packet of a message carries the EOM status bit.
namespace SqlServerStandIn.Tds;

/// <summary>TDS packet types used by Microsoft.Data.SqlClient.</summary>
internal static class PacketType
{
    public const byte SqlBatch = 1, Rpc = 3, TabularResult = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
}

/// <summary>One client message: its packet type, the status bits of its first packet, and the joined payload.</summary>
internal sealed record TdsMessage(byte Type, byte Status, byte[] Payload)
{
    public const byte StatusEom = 0x01, StatusIgnore = 0x02, StatusResetConnection = 0x08, StatusResetConnectionSkipTran = 0x10;
}

/// <summary>Reads and writes whole TDS messages over a client socket.</summary>
internal sealed class TdsPacketStream(Stream stream, ushort spid)
{
    private const int HeaderSize = 8;
    private readonly byte[] _header = new byte[HeaderSize];

    /// <summary>Size of the packets sent to the client: 4096 until LOGIN7 negotiates another.</summary>
    public int PacketSize { get; set; } = 4096;

    /// <summary>Reads the next message; null when the client closed the connection between messages.</summary>
    public TdsMessage? ReadMessage()
    {
        var payload = new MemoryStream();
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            int got = stream.ReadAtLeast(_header, HeaderSize, throwOnEndOfStream: false);
            if (got == 0 && first) return null;
            if (got < HeaderSize) throw new EndOfStreamException("connection closed inside a TDS packet header");
            // 0x16 starts a TLS handshake record: Encrypt=Strict (TDS 8) puts TLS before PRELOGIN.
            if (_header[0] == 0x16) throw new InvalidDataException("the client starts with TLS (Encrypt=Strict), which the stand-in does not offer: connect with Encrypt=False");
            int length = _header[2] << 8 | _header[3];
            if (length < HeaderSize) throw new InvalidDataException($"bad TDS packet length {length}");
            if (first) (type, status) = (_header[0], _header[1]);
            bool eom = (_header[1] & TdsMessage.StatusEom) != 0;
            bool ignore = (_header[1] & TdsMessage.StatusIgnore) != 0;
            var body = new byte[length - HeaderSize];
            stream.ReadExactly(body);
            payload.Write(body);
            if (!eom) continue;
            // A message the client ended with the IGNORE bit (a cancelled send) is dropped.
            if (ignore) return ReadMessage();
            return new TdsMessage(type, status, payload.ToArray());
        }
    }

    /// <summary>Sends data as one message of the given type, split into packets of PacketSize.</summary>
    public void WriteMessage(byte type, ReadOnlySpan<byte> data)
    {
        int chunk = PacketSize - HeaderSize;
        int packets = Math.Max(1, (data.Length + chunk - 1) / chunk);
        var buffer = new byte[data.Length + packets * HeaderSize];
        int at = 0;
        for (int i = 0; i < packets; i++)
        {
            var part = data.Slice(i * chunk, Math.Min(chunk, data.Length - i * chunk));
            int length = part.Length + HeaderSize;
            buffer[at] = type;
            buffer[at + 1] = i == packets - 1 ? TdsMessage.StatusEom : (byte)0;
            buffer[at + 2] = (byte)(length >> 8);
            buffer[at + 3] = (byte)length;
            buffer[at + 4] = (byte)(spid >> 8);
            buffer[at + 5] = (byte)spid;
            buffer[at + 6] = (byte)(i + 1);
            buffer[at + 7] = 0;
            part.CopyTo(buffer.AsSpan(at + HeaderSize));
            at += length;
        }
        stream.Write(buffer, 0, at);
        stream.Flush();
    }
}
