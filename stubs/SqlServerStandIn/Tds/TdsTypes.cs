// Stand-in for SQL Server (see Program.cs): TDS data types. Decodes the typed parameter values that
// SqlClient sends in RPC requests, and encodes result sets as COLMETADATA and ROW tokens.
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>TDS type codes (TYPE_INFO) used by the stand-in.</summary>
internal static class TdsType
{
    public const byte Image = 0x22, Text = 0x23, Guid = 0x24, IntN = 0x26, Date = 0x28, Time = 0x29, DateTime2 = 0x2A,
        DateTimeOffset = 0x2B, NText = 0x63, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FloatN = 0x6D, MoneyN = 0x6E,
        DateTimeN = 0x6F, BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF;

    /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive, accent-sensitive, sort id 52 (code page 1252).</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    /// <summary>A max-length (PLP) type: a USHORT max length of 0xFFFF.</summary>
    public const int MaxLength = 0xFFFF;
    private const ulong PlpNull = ulong.MaxValue;

    private static readonly DateTime Day0 = new(1900, 1, 1);

    /// <summary>Reads one parameter's TYPE_INFO and value. typeName is the SQL Server type the TYPE_INFO names.</summary>
    public static object? ReadValue(TdsReader r, out string typeName)
    {
        byte type = r.Byte();
        switch (type)
        {
            case IntN:
            {
                int size = r.Byte();
                typeName = size switch { 1 => "tinyint", 2 => "smallint", 8 => "bigint", _ => "int" };
                return r.Byte() switch { 0 => null, 1 => r.Byte(), 2 => (short)r.UInt16(), 4 => r.Int32(), _ => r.Int64() };
            }
            case BitN:
                r.Byte();
                typeName = "bit";
                return r.Byte() == 0 ? null : r.Byte() != 0;
            case DecimalN or NumericN:
            {
                r.Byte();
                byte precision = r.Byte(), scale = r.Byte();
                typeName = type == DecimalN ? "decimal" : "numeric";
                int length = r.Byte();
                if (length == 0) return null;
                bool positive = r.Byte() == 1;
                var bits = new int[4];
                for (int i = 0; i < (length - 1) / 4; i++) bits[i] = r.Int32();
                return new SqlDecimal(precision, scale, positive, bits).Value;
            }
            case FloatN:
                r.Byte();
                typeName = "float";
                switch (r.Byte())
                {
                    case 0: return null;
                    case 4: typeName = "real"; return r.Single();
                    default: return r.Double();
                }
            case MoneyN:
                typeName = r.Byte() == 4 ? "smallmoney" : "money";
                switch (r.Byte())
                {
                    case 0: return null;
                    case 4: return r.Int32() / 10000m;
                    default: long high = r.Int32(); return (high << 32 | r.UInt32()) / 10000m;
                }
            case DateTimeN:
                typeName = r.Byte() == 4 ? "smalldatetime" : "datetime";
                switch (r.Byte())
                {
                    case 0: return null;
                    // smalldatetime: days since 1900-01-01, minutes since midnight.
                    case 4: return Day0.AddDays(r.UInt16()).AddMinutes(r.UInt16());
                    // datetime: days since 1900-01-01, then 1/300 s ticks since midnight.
                    default: return new SqlDateTime(r.Int32(), r.Int32()).Value;
                }
            case Date:
                typeName = "date";
                return r.Byte() == 0 ? null : new DateTime(r.UIntN(3) * TimeSpan.TicksPerDay);
            case Time:
            {
                typeName = "time";
                byte scale = r.Byte();
                int length = r.Byte();
                return length == 0 ? null : new TimeSpan(ScaledToTicks(r.UIntN(length), scale));
            }
            case DateTime2:
            {
                typeName = "datetime2";
                byte scale = r.Byte();
                int length = r.Byte();
                if (length == 0) return null;
                long time = ScaledToTicks(r.UIntN(length - 3), scale);
                return new DateTime(r.UIntN(3) * TimeSpan.TicksPerDay + time);
            }
            case DateTimeOffset:
            {
                typeName = "datetimeoffset";
                byte scale = r.Byte();
                int length = r.Byte();
                if (length == 0) return null;
                long time = ScaledToTicks(r.UIntN(length - 5), scale);
                long utcTicks = r.UIntN(3) * TimeSpan.TicksPerDay + time;
                var offset = TimeSpan.FromMinutes((short)r.UInt16());
                return new DateTimeOffset(utcTicks + offset.Ticks, offset);
            }
            case Guid:
                r.Byte();
                typeName = "uniqueidentifier";
                return r.Byte() == 0 ? null : new Guid(r.Bytes(16));
            case NVarChar or NChar:
            {
                typeName = type == NVarChar ? "nvarchar" : "nchar";
                int max = r.UInt16();
                r.Bytes(5);
                var bytes = ReadVarBytes(r, max);
                return bytes == null ? null : Encoding.Unicode.GetString(bytes);
            }
            case BigVarChar or BigChar:
            {
                typeName = type == BigVarChar ? "varchar" : "char";
                int max = r.UInt16();
                r.Bytes(5);
                var bytes = ReadVarBytes(r, max);
                return bytes == null ? null : Encoding.GetEncoding(1252).GetString(bytes);
            }
            case BigVarBinary or BigBinary:
                typeName = type == BigVarBinary ? "varbinary" : "binary";
                return ReadVarBytes(r, r.UInt16());
            case NText or Text or Image:
            {
                // SqlClient sends an sp_executesql statement or declaration longer than 4000 characters as ntext.
                typeName = type == NText ? "ntext" : type == Text ? "text" : "image";
                r.Int32();
                if (type != Image) r.Bytes(5);
                int length = r.Int32();
                if (length == -1) return null;
                var bytes = r.Bytes(length);
                return type == Image ? bytes : (type == NText ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(bytes);
            }
            default:
                // Parameter types not handled above, such as table-valued, xml or sql_variant, are
                // refused with error 8016, whereas SQL Server accepts them.
                throw new StandInSqlException(8016, $"The stand-in does not support parameters of TDS type 0x{type:X2}.");
        }
    }

    /// <summary>A USHORT-length value, or a PLP value (chunked) when the type's max length is 0xFFFF. Null for NULL.</summary>
    private static byte[]? ReadVarBytes(TdsReader r, int maxLength)
    {
        if (maxLength != MaxLength)
        {
            int length = r.UInt16();
            return length == 0xFFFF ? null : r.Bytes(length);
        }
        if (r.UInt64() == PlpNull) return null;
        var data = new MemoryStream();
        for (int chunk; (chunk = r.Int32()) != 0;) data.Write(r.Bytes(chunk));
        return data.ToArray();
    }

    /// <summary>A time in units of 10^-scale seconds, as 100 ns ticks.</summary>
    private static long ScaledToTicks(long value, byte scale)
    {
        for (int i = scale; i < 7; i++) value *= 10;
        return value;
    }

    // ---------------------------------------------------------------- results

    /// <summary>How one result column is sent: chosen from its ClrType (and, for some types, from its values).</summary>
    private sealed record ColumnPlan(byte Type, int Size, byte Precision = 0, byte Scale = 0);

    /// <summary>Writes COLMETADATA and one ROW token per row.</summary>
    public static void WriteResultSet(TdsWriter w, ResultSet rs)
    {
        var plans = rs.Columns.Select((c, i) => Plan(c, rs.Rows.Select(row => row[i]))).ToArray();
        w.Byte(0x81); // COLMETADATA
        w.UInt16(plans.Length);
        for (int i = 0; i < plans.Length; i++)
        {
            var p = plans[i];
            w.Int32(0);      // user type
            // Every column is marked nullable, whereas SQL Server reports each column's actual
            // nullability.
            w.UInt16(0x0001); // flags: nullable, read-only
            w.Byte(p.Type);
            switch (p.Type)
            {
                case IntN or BitN or FloatN or Guid: w.Byte((byte)p.Size); break;
                case DecimalN: w.Byte(17); w.Byte(p.Precision); w.Byte(p.Scale); break;
                // Time and datetime2 columns are always described with scale 7, and DateTime
                // values never go out as datetime. SQL Server instead describes each column by its
                // declared type and scale.
                case Time or DateTime2: w.Byte(7); break;
                case NVarChar: w.UInt16(p.Size); w.Bytes(Collation); break;
                case BigVarBinary: w.UInt16(MaxLength); break;
            }
            w.BVarChar(rs.Columns[i].Name);
        }
        foreach (var row in rs.Rows)
        {
            w.Byte(0xD1); // ROW
            for (int i = 0; i < plans.Length; i++) WriteValue(w, plans[i], row[i]);
        }
    }

    private static ColumnPlan Plan(ResultColumn c, IEnumerable<object?> values)
    {
        var t = c.ClrType;
        if (t == typeof(int)) return new(IntN, 4);
        if (t == typeof(long)) return new(IntN, 8);
        if (t == typeof(short)) return new(IntN, 2);
        if (t == typeof(byte)) return new(IntN, 1);
        if (t == typeof(bool)) return new(BitN, 1);
        if (t == typeof(double)) return new(FloatN, 8);
        if (t == typeof(float)) return new(FloatN, 4);
        if (t == typeof(DateTime)) return new(c.DateOnlyColumn ? Date : DateTime2, 0);
        if (t == typeof(DateOnly)) return new(Date, 0);
        if (t == typeof(TimeSpan)) return new(Time, 0);
        if (t == typeof(Guid)) return new(Guid, 16);
        if (t == typeof(byte[])) return new(BigVarBinary, MaxLength);
        if (t == typeof(decimal))
        {
            // Without a declared scale, use the largest scale among the values, as every row shares one.
            int scale = c.Scale ?? values.Select(v => v == null ? 0 : (int)Convert.ToDecimal(v, CultureInfo.InvariantCulture).Scale).DefaultIfEmpty(0).Max();
            return new(DecimalN, 17, (byte)(c.Precision ?? 38), (byte)scale);
        }
        // Strings (and anything else, sent as its text): nvarchar(4000), or nvarchar(max) when a value is longer.
        bool max = values.Any(v => v != null && AsText(v).Length > 4000);
        return new(NVarChar, max ? MaxLength : 8000);
    }

    private static string AsText(object v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    private static void WriteValue(TdsWriter w, ColumnPlan p, object? v)
    {
        if (v == null || v is DBNull)
        {
            if (p.Type is NVarChar or BigVarBinary && p.Size == MaxLength) w.Int64(-1); // PLP NULL
            else if (p.Type == NVarChar) w.UInt16(0xFFFF);
            else w.Byte(0);
            return;
        }
        var inv = CultureInfo.InvariantCulture;
        switch (p.Type)
        {
            case IntN:
                w.Byte((byte)p.Size);
                long n = Convert.ToInt64(v, inv);
                w.UIntN(n, p.Size);
                break;
            case BitN:
                w.Byte(1);
                w.Byte(Convert.ToBoolean(v, inv) ? (byte)1 : (byte)0);
                break;
            case FloatN when p.Size == 4:
                w.Byte(4);
                w.Single(Convert.ToSingle(v, inv));
                break;
            case FloatN:
                w.Byte(8);
                w.Double(Convert.ToDouble(v, inv));
                break;
            case DecimalN:
            {
                var d = new SqlDecimal(Convert.ToDecimal(v, inv));
                d = SqlDecimal.AdjustScale(d, p.Scale - d.Scale, fRound: true);
                w.Byte(17);
                w.Byte(d.IsPositive ? (byte)1 : (byte)0);
                foreach (int part in d.Data) w.Int32(part);
                break;
            }
            case Date:
                w.Byte(3);
                w.UIntN(v is DateOnly day ? day.DayNumber : ((DateTime)v).Ticks / TimeSpan.TicksPerDay, 3);
                break;
            case DateTime2:
            {
                var dt = (DateTime)v;
                w.Byte(8);
                w.UIntN(dt.TimeOfDay.Ticks, 5);
                w.UIntN(dt.Ticks / TimeSpan.TicksPerDay, 3);
                break;
            }
            case Time:
                w.Byte(5);
                w.UIntN(((TimeSpan)v).Ticks, 5);
                break;
            case Guid:
                w.Byte(16);
                w.Bytes(((Guid)v).ToByteArray());
                break;
            case NVarChar or BigVarBinary:
            {
                var bytes = v as byte[] ?? Encoding.Unicode.GetBytes(AsText(v));
                if (p.Size != MaxLength)
                {
                    w.UInt16(bytes.Length);
                    w.Bytes(bytes);
                    break;
                }
                // PLP: total length, one chunk, then the zero-length terminator chunk.
                w.Int64(bytes.Length);
                if (bytes.Length > 0)
                {
                    w.Int32(bytes.Length);
                    w.Bytes(bytes);
                }
                w.Int32(0);
                break;
            }
        }
    }
}
