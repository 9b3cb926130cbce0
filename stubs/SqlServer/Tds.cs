// Stand-in SQL Server: TDS 7.4 framing, types and tokens (written from the public MS-TDS documentation).
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A TDS TYPE_INFO: the wire type of a column, parameter or return value.</summary>
public sealed class TypeInfo
{
    public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, MoneyN = 0x6E, DateTimeN = 0x6F,
        GuidN = 0x24, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B,
        NVarChar = 0xE7, NChar = 0xEF, VarChar = 0xA7, Char = 0xAF, VarBinary = 0xA5, Binary = 0xAD,
        NText = 0x63, Text = 0x23, Image = 0x22, Xml = 0xF1;

    public byte Type;
    public int MaxLen;
    public byte Precision;
    public byte Scale;
    public byte[]? Collation;

    public bool IsPlp => this.Type == Xml || (this.MaxLen == 0xFFFF && this.Type is NVarChar or NChar or VarChar or Char or VarBinary or Binary);
    public bool IsString => this.Type is NVarChar or NChar or VarChar or Char or NText or Text or Xml;

    public static TypeInfo Int(int size) => new() { Type = IntN, MaxLen = size };
    public static TypeInfo Bit() => new() { Type = BitN, MaxLen = 1 };
    public static TypeInfo Float() => new() { Type = FltN, MaxLen = 8 };
    public static TypeInfo Decimal(int precision, int scale) => new() { Type = DecimalN, MaxLen = 17, Precision = (byte)precision, Scale = (byte)scale };
    public static TypeInfo DateTime() => new() { Type = DateTimeN, MaxLen = 8 };
    public static TypeInfo DateTime2() => new() { Type = DateTime2N, Scale = 7 };
    public static TypeInfo DateTimeOffset() => new() { Type = DateTimeOffsetN, Scale = 7 };
    public static TypeInfo Date() => new() { Type = DateN };
    public static TypeInfo Time() => new() { Type = TimeN, Scale = 7 };
    public static TypeInfo Guid() => new() { Type = GuidN, MaxLen = 16 };
    /// <summary>nvarchar(n); n &lt;= 0 or n &gt; 4000 gives nvarchar(max).</summary>
    public static TypeInfo NVarCharOf(int chars) => new() { Type = NVarChar, MaxLen = chars <= 0 || chars > 4000 ? 0xFFFF : chars * 2, Collation = DefaultCollation };
    public static TypeInfo VarBinaryOf(int bytes) => new() { Type = VarBinary, MaxLen = bytes <= 0 || bytes > 8000 ? 0xFFFF : bytes };

    /// <summary>Reads a TYPE_INFO as clients send it (RPC parameters, bulk load COLMETADATA).</summary>
    public static TypeInfo Read(TdsReader r)
    {
        var t = new TypeInfo { Type = r.Byte() };
        switch (t.Type)
        {
            case 0x1F: t.MaxLen = 0; break;
            case 0x30: case 0x32: t.MaxLen = 1; break;
            case 0x34: t.MaxLen = 2; break;
            case 0x38: case 0x3A: case 0x3B: case 0x7A: t.MaxLen = 4; break;
            case 0x3C: case 0x3D: case 0x3E: case 0x7F: t.MaxLen = 8; break;
            case IntN: case BitN: case FltN: case MoneyN: case DateTimeN: case GuidN: t.MaxLen = r.Byte(); break;
            case DecimalN: case NumericN: t.MaxLen = r.Byte(); t.Precision = r.Byte(); t.Scale = r.Byte(); break;
            case DateN: break;
            case TimeN: case DateTime2N: case DateTimeOffsetN: t.Scale = r.Byte(); break;
            case NVarChar: case NChar: case VarChar: case Char: t.MaxLen = r.UShort(); t.Collation = r.Bytes(5); break;
            case VarBinary: case Binary: t.MaxLen = r.UShort(); break;
            case NText: case Text: t.MaxLen = r.Int(); t.Collation = r.Bytes(5); break;
            case Image: t.MaxLen = r.Int(); break;
            case Xml:
                if (r.Byte() != 0) { r.BVarChar(); r.BVarChar(); r.UsVarChar(); }
                break;
            default: throw new NotSupportedException($"TDS type 0x{t.Type:X2} is not supported by the stand-in.");
        }
        return t;
    }

    public void Write(TdsWriter w)
    {
        w.Byte(this.Type);
        switch (this.Type)
        {
            case IntN: case BitN: case FltN: case MoneyN: case DateTimeN: case GuidN: w.Byte((byte)this.MaxLen); break;
            case DecimalN: case NumericN: w.Byte((byte)this.MaxLen); w.Byte(this.Precision); w.Byte(this.Scale); break;
            case DateN: break;
            case TimeN: case DateTime2N: case DateTimeOffsetN: w.Byte(this.Scale); break;
            case NVarChar: case NChar: case VarChar: case Char: w.UShort((ushort)this.MaxLen); w.Bytes(this.Collation ?? DefaultCollation); break;
            case VarBinary: case Binary: w.UShort((ushort)this.MaxLen); break;
            default: throw new NotSupportedException($"TDS type 0x{this.Type:X2} cannot be sent by the stand-in.");
        }
    }

    /// <summary>The type in SQL Server's spelling, for "insert bulk" column lists and error texts.</summary>
    public override string ToString() => this.Type switch
    {
        IntN => this.MaxLen switch { 1 => "tinyint", 2 => "smallint", 8 => "bigint", _ => "int" },
        BitN => "bit", FltN => "float", DecimalN or NumericN => $"decimal({this.Precision},{this.Scale})", DateTimeN => "datetime",
        DateN => "date", TimeN => "time", DateTime2N => "datetime2", DateTimeOffsetN => "datetimeoffset", GuidN => "uniqueidentifier",
        VarBinary or Binary => this.MaxLen == 0xFFFF ? "varbinary(max)" : $"varbinary({this.MaxLen})",
        _ => this.IsString ? (this.MaxLen == 0xFFFF ? "nvarchar(max)" : $"nvarchar({this.MaxLen / 2})") : $"type 0x{this.Type:X2}",
    };

    /// <summary>Reads one value of this type (RPC parameter or bulk load row layout).</summary>
    public object? ReadValue(TdsReader r)
    {
        switch (this.Type)
        {
            case 0x1F: return null;
            case 0x30: return (long)r.Byte();
            case 0x32: return r.Byte() != 0;
            case 0x34: return (long)(short)r.UShort();
            case 0x38: return (long)r.Int();
            case 0x7F: return r.Long();
            case 0x3B: return (double)BitConverter.Int32BitsToSingle(r.Int());
            case 0x3E: return BitConverter.Int64BitsToDouble(r.Long());
            case 0x3A: return ReadSmallDateTime(r);
            case 0x3D: return ReadDateTime(r);
            case 0x3C: return ReadMoney(r, 8);
            case 0x7A: return ReadMoney(r, 4);
        }
        if (this.IsPlp)
        {
            byte[]? data = r.Plp();
            return data == null ? null : this.Type == VarBinary || this.Type == Binary ? data : Decode(data);
        }
        int len;
        switch (this.Type)
        {
            case NVarChar: case NChar: case VarChar: case Char: case VarBinary: case Binary:
                len = r.UShort();
                if (len == 0xFFFF) return null;
                break;
            case NText: case Text: case Image:
                len = r.Int();
                if (len == -1) return null;
                break;
            default:
                len = r.Byte();
                if (len == 0) return null;
                break;
        }
        switch (this.Type)
        {
            case IntN: return len switch { 1 => r.Byte(), 2 => (short)r.UShort(), 4 => r.Int(), _ => r.Long() };
            case BitN: return r.Byte() != 0;
            case FltN: return len == 4 ? BitConverter.Int32BitsToSingle(r.Int()) : BitConverter.Int64BitsToDouble(r.Long());
            case MoneyN: return ReadMoney(r, len);
            case DateTimeN: return len == 4 ? ReadSmallDateTime(r) : ReadDateTime(r);
            case GuidN: return new System.Guid(r.Bytes(16));
            case DecimalN: case NumericN:
                {
                    bool positive = r.Byte() == 1;
                    var magnitude = new BigInteger(r.Bytes(len - 1), isUnsigned: true);
                    decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, this.Scale);
                    return positive ? value : -value;
                }
            case DateN: return ReadDate(r);
            case TimeN: return ReadTime(r, len);
            case DateTime2N: { TimeSpan time = ReadTime(r, len - 3); return ReadDate(r).Add(time); }
            case DateTimeOffsetN:
                {
                    TimeSpan time = ReadTime(r, len - 5);
                    DateTime utc = ReadDate(r).Add(time);
                    short offset = (short)r.UShort();
                    return new DateTimeOffset(utc.AddMinutes(offset), TimeSpan.FromMinutes(offset));
                }
            case VarBinary: case Binary: case Image: return r.Bytes(len);
            default: return Decode(r.Bytes(len));
        }
    }

    private string Decode(byte[] data) =>
        this.Type is VarChar or Char or Text ? Encoding.Latin1.GetString(data) : Encoding.Unicode.GetString(data);

    private static decimal ReadMoney(TdsReader r, int len) =>
        len == 4 ? r.Int() / 10000m : (((long)r.Int() << 32) | (uint)r.Int()) / 10000m;

    private static DateTime ReadDateTime(TdsReader r)
    {
        int days = r.Int();
        uint ticks = (uint)r.Int();
        return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * 10000000.0 / 300.0));
    }

    private static DateTime ReadSmallDateTime(TdsReader r)
    {
        int days = r.UShort();
        int minutes = r.UShort();
        return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes);
    }

    private static DateTime ReadDate(TdsReader r)
    {
        byte[] b = r.Bytes(3);
        return System.DateTime.MinValue.AddDays(b[0] | (b[1] << 8) | (b[2] << 16));
    }

    private TimeSpan ReadTime(TdsReader r, int len)
    {
        byte[] b = r.Bytes(len);
        long units = 0;
        for (int i = len - 1; i >= 0; i--) units = (units << 8) | b[i];
        for (int s = this.Scale; s < 7; s++) units *= 10;
        return TimeSpan.FromTicks(units);
    }

    /// <summary>Writes one value of this type as a ROW column or RETURNVALUE value, converting what the engine holds.</summary>
    public void WriteValue(TdsWriter w, object? value)
    {
        if (value is DBNull) value = null;
        if (this.IsPlp)
        {
            w.Plp(value == null ? null : this.Type == VarBinary ? Values.ToBytes(value) : Encoding.Unicode.GetBytes(Values.ToText(value)));
            return;
        }
        switch (this.Type)
        {
            case NVarChar: case NChar:
                if (value == null) { w.UShort(0xFFFF); return; }
                string s = Values.ToText(value);
                if (s.Length * 2 > this.MaxLen) s = s[..(this.MaxLen / 2)];
                byte[] text = Encoding.Unicode.GetBytes(s);
                w.UShort((ushort)text.Length);
                w.Bytes(text);
                return;
            case VarBinary: case Binary:
                if (value == null) { w.UShort(0xFFFF); return; }
                byte[] bin = Values.ToBytes(value);
                if (bin.Length > this.MaxLen) bin = bin[..this.MaxLen];
                w.UShort((ushort)bin.Length);
                w.Bytes(bin);
                return;
        }
        if (value == null)
        {
            w.Byte(0);
            return;
        }
        switch (this.Type)
        {
            case IntN:
                long l = Values.ToLong(value);
                w.Byte((byte)this.MaxLen);
                if (this.MaxLen == 1) w.Byte((byte)l);
                else if (this.MaxLen == 2) w.UShort((ushort)(short)l);
                else if (this.MaxLen == 4) w.Int(checked((int)l));
                else w.Long(l);
                return;
            case BitN: w.Byte(1); w.Byte(Values.ToLong(value) != 0 ? (byte)1 : (byte)0); return;
            case FltN: w.Byte(8); w.Long(BitConverter.DoubleToInt64Bits(Values.ToDouble(value))); return;
            case DecimalN: case NumericN:
                {
                    decimal d = Math.Round(Values.ToDecimal(value), this.Scale, MidpointRounding.AwayFromZero);
                    BigInteger m = BigInteger.Abs(new BigInteger(d * (decimal)Math.Pow(10, this.Scale)));
                    byte[] bytes = new byte[this.Precision <= 9 ? 4 : this.Precision <= 19 ? 8 : this.Precision <= 28 ? 12 : 16];
                    m.ToByteArray(isUnsigned: true).CopyTo(bytes, 0);
                    w.Byte((byte)(bytes.Length + 1));
                    w.Byte(d < 0 ? (byte)0 : (byte)1);
                    w.Bytes(bytes);
                    return;
                }
            case MoneyN:
                {
                    long money = (long)Math.Round(Values.ToDecimal(value) * 10000m);
                    w.Byte(8); w.Int((int)(money >> 32)); w.Int((int)money);
                    return;
                }
            case DateTimeN:
                {
                    DateTime dt = Values.ToDateTime(value);
                    int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                    long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / 10000000.0);
                    if (ticks >= 25920000) { days++; ticks = 0; }
                    w.Byte(8); w.Int(days); w.Int((int)ticks);
                    return;
                }
            case DateN: w.Byte(3); WriteDate(w, Values.ToDateTime(value)); return;
            case TimeN: w.Byte(5); WriteTime(w, Values.ToDateTime(value).TimeOfDay); return;
            case DateTime2N:
                {
                    DateTime dt = Values.ToDateTime(value);
                    w.Byte(8); WriteTime(w, dt.TimeOfDay); WriteDate(w, dt);
                    return;
                }
            case DateTimeOffsetN:
                {
                    DateTimeOffset dto = Values.ToDateTimeOffset(value);
                    w.Byte(10); WriteTime(w, dto.UtcDateTime.TimeOfDay); WriteDate(w, dto.UtcDateTime); w.UShort((ushort)(short)dto.Offset.TotalMinutes);
                    return;
                }
            case GuidN: w.Byte(16); w.Bytes(Values.ToGuid(value).ToByteArray()); return;
            default: throw new NotSupportedException($"TDS type 0x{this.Type:X2} cannot be sent by the stand-in.");
        }
    }

    private static void WriteDate(TdsWriter w, DateTime dt)
    {
        int days = (dt.Date - System.DateTime.MinValue).Days;
        w.Byte((byte)days); w.Byte((byte)(days >> 8)); w.Byte((byte)(days >> 16));
    }

    private static void WriteTime(TdsWriter w, TimeSpan time)
    {
        long units = time.Ticks; // scale 7: 100 ns units, 5 bytes
        for (int i = 0; i < 5; i++) w.Byte((byte)(units >> (8 * i)));
    }
}

/// <summary>Conversions of engine values (SQLite storage classes, parameter values) to the CLR types the wire needs.</summary>
public static class Values
{
    public static long ToLong(object v) => v switch
    {
        bool b => b ? 1 : 0,
        string s when bool.TryParse(s, out bool b) => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l : (long)decimal.Parse(s, CultureInfo.InvariantCulture),
        double d => (long)Math.Round(d),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture),
    };

    public static double ToDouble(object v) => Convert.ToDouble(v, CultureInfo.InvariantCulture);

    public static decimal ToDecimal(object v) => v is string s
        ? decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)
        : Convert.ToDecimal(v, CultureInfo.InvariantCulture);

    public static DateTime ToDateTime(object v) => v switch
    {
        DateTime dt => dt,
        DateTimeOffset dto => dto.DateTime,
        string s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces),
        double d => DateTime.FromOADate(d - 2415018.5),
        _ => throw new InvalidCastException($"Conversion failed when converting '{v}' to date and/or time."),
    };

    /// <summary>A date and time with its offset; one without an offset is taken as UTC.</summary>
    public static DateTimeOffset ToDateTimeOffset(object v) => v switch
    {
        DateTimeOffset dto => dto,
        string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
        _ => new DateTimeOffset(DateTime.SpecifyKind(ToDateTime(v), DateTimeKind.Utc)),
    };

    public static Guid ToGuid(object v) => v switch
    {
        Guid g => g,
        byte[] b when b.Length == 16 => new Guid(b),
        _ => Guid.Parse(ToText(v)),
    };

    public static byte[] ToBytes(object v) => v switch
    {
        byte[] b => b,
        Guid g => g.ToByteArray(),
        _ => Encoding.UTF8.GetBytes(ToText(v)),
    };

    public static string ToText(object v) => v switch
    {
        string s => s,
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        byte[] b => "0x" + Convert.ToHexString(b),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    /// <summary>The value as SQLite should hold it (dates as ISO text, guids as text, decimals as REAL/INTEGER).</summary>
    public static object ToSqlite(object? v) => v switch
    {
        null => DBNull.Value,
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.'),
        DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        Guid g => g.ToString().ToUpperInvariant(),
        decimal d => d == Math.Truncate(d) && Math.Abs(d) < long.MaxValue ? (object)(long)d : (double)d,
        bool b => b ? 1L : 0L,
        TimeSpan ts => ts.ToString("c", CultureInfo.InvariantCulture),
        _ => v,
    };
}

/// <summary>Reads little-endian TDS data from one message's payload.</summary>
public sealed class TdsReader
{
    private readonly byte[] data;
    public int Pos;

    public TdsReader(byte[] data, int pos = 0)
    {
        this.data = data;
        this.Pos = pos;
    }

    public bool AtEnd => this.Pos >= this.data.Length;
    public int Length => this.data.Length;
    public byte Peek() => this.data[this.Pos];
    public byte Byte() => this.data[this.Pos++];
    public ushort UShort() { ushort v = BitConverter.ToUInt16(this.data, this.Pos); this.Pos += 2; return v; }
    public int Int() { int v = BitConverter.ToInt32(this.data, this.Pos); this.Pos += 4; return v; }
    public long Long() { long v = BitConverter.ToInt64(this.data, this.Pos); this.Pos += 8; return v; }
    public byte[] Bytes(int n) { byte[] b = this.data.AsSpan(this.Pos, n).ToArray(); this.Pos += n; return b; }
    public string Chars(int n) { string s = Encoding.Unicode.GetString(this.data, this.Pos, n * 2); this.Pos += n * 2; return s; }
    public string BVarChar() => this.Chars(this.Byte());
    public string UsVarChar() => this.Chars(this.UShort());

    public byte[]? Plp()
    {
        ulong total = (ulong)this.Long();
        if (total == 0xFFFFFFFFFFFFFFFF) return null;
        var ms = new MemoryStream();
        for (int chunk = this.Int(); chunk != 0; chunk = this.Int())
        {
            ms.Write(this.data, this.Pos, chunk);
            this.Pos += chunk;
        }
        return ms.ToArray();
    }

    /// <summary>Skips ALL_HEADERS (SQLBatch, RPC and transaction manager requests carry them in TDS 7.2+).</summary>
    public void SkipAllHeaders()
    {
        int total = BitConverter.ToInt32(this.data, this.Pos);
        this.Pos += total;
    }
}

/// <summary>Builds a response message: tokens and values, little-endian.</summary>
public sealed class TdsWriter
{
    public readonly MemoryStream Buffer = new();

    public void Byte(byte b) => this.Buffer.WriteByte(b);
    public void Bytes(byte[] b) => this.Buffer.Write(b);
    public void UShort(ushort v) => this.Buffer.Write(BitConverter.GetBytes(v));
    public void Int(int v) => this.Buffer.Write(BitConverter.GetBytes(v));
    public void Long(long v) => this.Buffer.Write(BitConverter.GetBytes(v));
    public void BVarChar(string s) { this.Byte((byte)s.Length); this.Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { this.UShort((ushort)s.Length); this.Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Plp(byte[]? data)
    {
        if (data == null)
        {
            this.Long(-1);
            return;
        }
        this.Long(data.Length);
        if (data.Length > 0)
        {
            this.Int(data.Length);
            this.Bytes(data);
        }
        this.Int(0);
    }

    /// <summary>A token with a 2-byte length (ENVCHANGE, LOGINACK, INFO, ERROR).</summary>
    public void LengthToken(byte token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter();
        body(inner);
        this.Byte(token);
        this.UShort((ushort)inner.Buffer.Length);
        this.Bytes(inner.Buffer.ToArray());
    }

    public void EnvChange(byte type, string newValue, string oldValue) =>
        this.LengthToken(0xE3, t => { t.Byte(type); t.BVarChar(newValue); t.BVarChar(oldValue); });

    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue) =>
        this.LengthToken(0xE3, t => { t.Byte(type); t.Byte((byte)newValue.Length); t.Bytes(newValue); t.Byte((byte)oldValue.Length); t.Bytes(oldValue); });

    /// <summary>INFO (class &lt;= 10) or ERROR token.</summary>
    public void Message(int number, byte state, byte severity, string text, string procName = "", int line = 1) =>
        this.LengthToken(severity > 10 ? (byte)0xAA : (byte)0xAB, t =>
        {
            t.Int(number); t.Byte(state); t.Byte(severity); t.UsVarChar(text);
            t.BVarChar(Program.ServerName); t.BVarChar(procName); t.Int(line);
        });

    public const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttn = 0x20;

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(byte token, ushort status, long rows, ushort curCmd = 0xC1)
    {
        this.Byte(token); this.UShort(status); this.UShort(curCmd); this.Long(rows);
    }

    public void ColMetadata(IReadOnlyList<(string Name, TypeInfo Type)> columns)
    {
        this.Byte(0x81);
        this.UShort((ushort)columns.Count);
        foreach ((string name, TypeInfo type) in columns)
        {
            this.Int(0);
            this.UShort(0x0009); // nullable, updateable
            type.Write(this);
            this.BVarChar(name);
        }
    }

    public void Row(IReadOnlyList<(string Name, TypeInfo Type)> columns, object?[] values)
    {
        this.Byte(0xD1);
        for (int i = 0; i < columns.Count; i++) columns[i].Type.WriteValue(this, values[i]);
    }

    public void ReturnStatus(int value) { this.Byte(0x79); this.Int(value); }

    public void ReturnValue(int ordinal, string name, TypeInfo type, object? value)
    {
        this.Byte(0xAC);
        this.UShort((ushort)ordinal);
        this.BVarChar(name);
        this.Byte(0x01);
        this.Int(0);
        this.UShort(0x0009);
        type.Write(this);
        type.WriteValue(this, value);
    }
}
