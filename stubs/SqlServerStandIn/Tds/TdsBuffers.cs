// Stand-in for SQL Server (see Program.cs): little-endian readers and writers for TDS message payloads.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>Reads a TDS payload front to back (little-endian, strings in UTF-16).</summary>
internal sealed class TdsReader(byte[] data)
{
    public int Position { get; set; }
    public int Remaining => data.Length - Position;

    public byte Byte() => data[Position++];
    public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public long Int64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public ulong UInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public float Single() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    public double Double() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
    public byte[] Bytes(int count) => Take(count).ToArray();
    /// <summary>An unsigned little-endian integer of 1 to 8 bytes (TDS dates and times use 3, 4 and 5).</summary>
    public long UIntN(int count)
    {
        long value = 0;
        var bytes = Take(count);
        for (int i = count - 1; i >= 0; i--) value = value << 8 | bytes[i];
        return value;
    }
    public string Utf16(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    /// <summary>B_VARCHAR: a one-byte character count, then UTF-16.</summary>
    public string BVarChar() => Utf16(Byte());
    /// <summary>The rest of the payload as UTF-16 text (the SQL_BATCH body).</summary>
    public string RestAsUtf16() => Utf16(Remaining / 2);

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count > Remaining) throw new InvalidDataException("TDS payload ended early");
        var span = data.AsSpan(Position, count);
        Position += count;
        return span;
    }
}

/// <summary>Builds a TDS token stream in memory (little-endian, strings in UTF-16).</summary>
internal sealed class TdsWriter
{
    private byte[] _buffer = new byte[1024];

    public int Length { get; private set; }
    public ReadOnlySpan<byte> Data => _buffer.AsSpan(0, Length);

    public void Byte(byte value) => Reserve(1)[0] = value;
    public void UInt16(int value) => BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), (ushort)value);
    public void Int32(int value) => BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);
    public void Int64(long value) => BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), value);
    public void Single(float value) => BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), value);
    public void Double(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Reserve(8), value);
    public void Bytes(ReadOnlySpan<byte> value) => value.CopyTo(Reserve(value.Length));
    /// <summary>The low <paramref name="count"/> bytes of value, little-endian (TDS dates and times).</summary>
    public void UIntN(long value, int count)
    {
        var span = Reserve(count);
        for (int i = 0; i < count; i++, value >>= 8) span[i] = (byte)value;
    }
    public void Utf16(string value) => Bytes(Encoding.Unicode.GetBytes(value));
    /// <summary>B_VARCHAR: a one-byte character count, then UTF-16.</summary>
    public void BVarChar(string value)
    {
        if (value.Length > 255) value = value[..255];
        Byte((byte)value.Length);
        Utf16(value);
    }
    /// <summary>US_VARCHAR: a two-byte character count, then UTF-16.</summary>
    public void UsVarChar(string value)
    {
        UInt16(value.Length);
        Utf16(value);
    }

    /// <summary>Reserves a two-byte length field; EndLength16 fills it with the byte count written since.</summary>
    public int BeginLength16()
    {
        UInt16(0);
        return Length;
    }
    public void EndLength16(int start) => BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(start - 2), (ushort)(Length - start));

    private Span<byte> Reserve(int count)
    {
        if (Length + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
        var span = _buffer.AsSpan(Length, count);
        Length += count;
        return span;
    }
}
