// Stand-in for SQL Server: TDS packets, tokens and the encoding of typed values (MS-TDS).
using System.Buffers.Binary;
using System.Text;

static class Packets
{
    public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, BulkLoad = 7, TransactionManager = 14, Login7 = 16, PreLogin = 18;

    /// <summary>
    /// Reads one message (all packets up to end of message) and the status of its first packet;
    /// null when the client has gone.
    /// </summary>
    public static (byte type, byte status, byte[] data)? Read(Stream s)
    {
        var body = new MemoryStream();
        byte type = 0;
        int status = -1;
        var header = new byte[8];
        while (true)
        {
            if (!Fill(s, header)) return null;
            type = header[0];
            if (status < 0) status = header[1];
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var payload = new byte[len - 8];
            if (!Fill(s, payload)) return null;
            body.Write(payload);
            if ((header[1] & 1) != 0) return (type, (byte)status, body.ToArray());
        }
    }

    static bool Fill(Stream s, byte[] buf)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n;
            try { n = s.Read(buf, got, buf.Length - got); } catch (IOException) { return false; } catch (ObjectDisposedException) { return false; }
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    public static void Write(Stream s, byte type, byte[] data, int spid)
    {
        // Packets are always cut at 4096 bytes, whereas SQL Server uses the packet size negotiated
        // at login and announced in an ENVCHANGE token.
        const int max = 4096 - 8;
        int off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - off);
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(off + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)spid);
            packet[6] = id++;
            Array.Copy(data, off, packet, 8, n);
            s.Write(packet);
            off += n;
        } while (off < data.Length);
        s.Flush();
    }
}

/// <summary>The type of a column or parameter as TDS describes it (TYPE_INFO).</summary>
sealed class TypeInfo
{
    public byte Tds;
    public int MaxLen;
    public byte Precision, Scale;

    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS

    public bool IsPlp => MaxLen == 0xFFFF && Tds is 0xA5 or 0xA7 or 0xE7;

    /// <summary>
    /// A NOT NULL column of a fixed-length type goes out in its fixed form (INT4 rather than
    /// INTN), as SqlClient expects from the column's nullability.
    /// </summary>
    public static TypeInfo From(SqlType t, bool nullable)
    {
        var ti = From(t);
        if (!nullable)
        {
            byte fixedType = t.Name switch
            {
                "tinyint" => 0x30, "smallint" => 0x34, "int" => 0x38, "bigint" => 0x7F, "bit" => 0x32, "float" => 0x3E,
                "real" => 0x3B, "datetime" => 0x3D, "smalldatetime" => 0x3A, "money" => 0x3C, _ => 0
            };
            if (fixedType != 0) ti.Tds = fixedType;
        }
        return ti;
    }

    public static TypeInfo From(SqlType t) => t.Name switch
    {
        "tinyint" => new() { Tds = 0x26, MaxLen = 1 },
        "smallint" => new() { Tds = 0x26, MaxLen = 2 },
        "int" => new() { Tds = 0x26, MaxLen = 4 },
        "bigint" => new() { Tds = 0x26, MaxLen = 8 },
        "bit" => new() { Tds = 0x68, MaxLen = 1 },
        "decimal" => new() { Tds = 0x6A, MaxLen = 17, Precision = t.Precision, Scale = t.Scale },
        "float" => new() { Tds = 0x6D, MaxLen = 8 },
        "real" => new() { Tds = 0x6D, MaxLen = 4 },
        "money" => new() { Tds = 0x6E, MaxLen = 8 },
        "char" => new() { Tds = 0xAF, MaxLen = t.Size },
        "varchar" => new() { Tds = 0xA7, MaxLen = t.Size < 0 ? 0xFFFF : t.Size },
        "nchar" => new() { Tds = 0xEF, MaxLen = t.Size * 2 },
        "nvarchar" => new() { Tds = 0xE7, MaxLen = t.Size < 0 ? 0xFFFF : t.Size * 2 },
        "binary" => new() { Tds = 0xAD, MaxLen = t.Size },
        "varbinary" => new() { Tds = 0xA5, MaxLen = t.Size < 0 ? 0xFFFF : t.Size },
        "date" => new() { Tds = 0x28 },
        "time" => new() { Tds = 0x29, Scale = t.Scale },
        "datetime2" => new() { Tds = 0x2A, Scale = t.Scale },
        "datetime" => new() { Tds = 0x6F, MaxLen = 8 },
        "smalldatetime" => new() { Tds = 0x6F, MaxLen = 4 },
        "uniqueidentifier" => new() { Tds = 0x24, MaxLen = 16 },
        _ => throw new SqlError(0, "type " + t.Name + " cannot be sent")
    };

    /// <summary>
    /// Here the legacy text, ntext and image types and xml become the matching (max) types, and
    /// datetimeoffset becomes datetime2. SQL Server keeps each parameter's own type.
    /// </summary>
    public SqlType ToSqlType() => Tds switch
    {
        0x30 => new("tinyint"), 0x34 => new("smallint"), 0x38 => SqlType.Int, 0x7F => SqlType.BigInt, 0x32 => SqlType.Bit,
        0x3E => SqlType.Float, 0x3B => new("real"), 0x3D => SqlType.DateTime, 0x3A => new("smalldatetime"), 0x3C or 0x7A => new("money"),
        0x26 => MaxLen switch { 1 => new("tinyint"), 2 => new("smallint"), 4 => SqlType.Int, _ => SqlType.BigInt },
        0x68 => SqlType.Bit,
        0x6D => MaxLen == 4 ? new("real") : SqlType.Float,
        0x6E => new("money"),
        0x6F => MaxLen == 4 ? new("smalldatetime") : SqlType.DateTime,
        0x24 => SqlType.Guid,
        0x6A or 0x6C or 0x37 or 0x3F => new("decimal", 0, Precision, Scale),
        0x28 => new("date"),
        0x29 => new("time", 0, 1, Scale),
        0x2A or 0x2B => new("datetime2", 0, 1, Scale),
        0xA7 or 0x27 => SqlType.VarChar(MaxLen == 0xFFFF ? -1 : MaxLen),
        0xAF or 0x2F => new("char", MaxLen),
        0xE7 => SqlType.NVarChar(MaxLen == 0xFFFF ? -1 : MaxLen / 2),
        0xEF => new("nchar", MaxLen / 2),
        0xA5 or 0x25 => new("varbinary", MaxLen == 0xFFFF ? -1 : MaxLen),
        0xAD or 0x2D => new("binary", MaxLen),
        0x23 => SqlType.VarChar(-1),
        0x63 or 0xF1 => SqlType.NVarChar(-1),
        0x22 => new("varbinary", -1),
        _ => throw new SqlError(0, $"TDS type 0x{Tds:X2} is not known here")
    };

    public void Write(TokenWriter w)
    {
        w.Byte(Tds);
        switch (Tds)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: w.Byte((byte)MaxLen); break;
            case 0x6A: w.Byte((byte)MaxLen); w.Byte(Precision); w.Byte(Scale); break;
            case 0x29: case 0x2A: w.Byte(Scale); break;
            case 0x28: break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: w.UShort((ushort)MaxLen); w.Bytes(Collation); break;
            case 0xA5: case 0xAD: w.UShort((ushort)MaxLen); break;
        }
    }

    public static TypeInfo Read(TdsReader r)
    {
        var t = new TypeInfo { Tds = r.Byte() };
        switch (t.Tds)
        {
            case 0x30: case 0x32: t.MaxLen = 1; break;
            case 0x34: t.MaxLen = 2; break;
            case 0x38: case 0x3B: case 0x3A: case 0x7A: t.MaxLen = 4; break;
            case 0x7F: case 0x3E: case 0x3D: case 0x3C: t.MaxLen = 8; break;
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: t.MaxLen = r.Byte(); break;
            case 0x6A: case 0x6C: t.MaxLen = r.Byte(); t.Precision = r.Byte(); t.Scale = r.Byte(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: t.Scale = r.Byte(); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: t.MaxLen = r.UShort(); r.Bytes(5); break;
            case 0xA5: case 0xAD: t.MaxLen = r.UShort(); break;
            case 0x23: case 0x63: t.MaxLen = r.Int(); r.Bytes(5); break;
            case 0x22: t.MaxLen = r.Int(); break;
            // The xml schema collection names are read and thrown away here, whereas SQL Server
            // validates the value against that collection.
            case 0xF1: if (r.Byte() != 0) { r.BVarChar(); r.BVarChar(); r.UsVarChar(); } t.MaxLen = 0xFFFF; break;
            default: throw new SqlError(0, $"TDS type 0x{t.Tds:X2} is not known here");
        }
        return t;
    }

    static readonly DateTime Day0 = new(1, 1, 1), Day1900 = new(1900, 1, 1);

    /// <summary>Reads one value of this type; null for SQL NULL.</summary>
    public object ReadValue(TdsReader r)
    {
        switch (Tds)
        {
            case 0x30: return r.Byte();
            case 0x32: return r.Byte() != 0;
            case 0x34: return (short)r.UShort();
            case 0x38: return r.Int();
            case 0x7F: return r.Long();
            case 0x3B: return BitConverter.Int32BitsToSingle(r.Int());
            case 0x3E: return BitConverter.Int64BitsToDouble(r.Long());
            case 0x3D: return Day1900.AddDays(r.Int()).AddTicks(r.Int() * TimeSpan.TicksPerSecond / 300);
            case 0x3A: return Day1900.AddDays(r.UShort()).AddMinutes(r.UShort());
            case 0x3C: { long hi = (uint)r.Int(); long lo = (uint)r.Int(); return (decimal)((hi << 32) | lo) / 10000m; }
            case 0x7A: return (decimal)r.Int() / 10000m;
            case 0x23: case 0x63: case 0x22:
            {
                int len = r.Int();
                if (len == -1) return null;
                var b = r.Bytes(len);
                return Tds == 0x22 ? b : Tds == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
        }
        byte[] data;
        if (IsPlp || Tds == 0xF1)
        {
            ulong total = r.ULong();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int chunk = r.Int(); chunk != 0; chunk = r.Int()) ms.Write(r.Bytes(chunk));
            data = ms.ToArray();
        }
        else if (Tds is 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD)
        {
            int len = r.UShort();
            if (len == 0xFFFF) return null;
            data = r.Bytes(len);
        }
        else
        {
            int len = r.Byte();
            if (len == 0) return null;
            data = r.Bytes(len);
        }
        switch (Tds)
        {
            // Char and varchar bytes are decoded as Latin-1 here. SQL Server's
            // SQL_Latin1_General_CP1 collations use code page 1252, which maps bytes 0x80 to 0x9F
            // to different characters.
            case 0xA7: case 0xAF: return Encoding.Latin1.GetString(data);
            case 0xE7: case 0xEF: case 0xF1: return Encoding.Unicode.GetString(data);
            case 0xA5: case 0xAD: return data;
            case 0x26: return data.Length switch { 1 => data[0], 2 => BitConverter.ToInt16(data), 4 => BitConverter.ToInt32(data), _ => (object)BitConverter.ToInt64(data) };
            case 0x68: return data[0] != 0;
            case 0x6D: return data.Length == 4 ? BitConverter.ToSingle(data) : (object)BitConverter.ToDouble(data);
            case 0x6E: return data.Length == 4 ? BitConverter.ToInt32(data) / 10000m : (decimal)(((long)BitConverter.ToUInt32(data, 0) << 32) | BitConverter.ToUInt32(data, 4)) / 10000m;
            case 0x6F: return data.Length == 4 ? Day1900.AddDays(BitConverter.ToUInt16(data)).AddMinutes(BitConverter.ToUInt16(data, 2))
                                               : Day1900.AddDays(BitConverter.ToInt32(data)).AddTicks(BitConverter.ToUInt32(data, 4) * TimeSpan.TicksPerSecond / 300);
            case 0x24: return new Guid(data);
            case 0x6A: case 0x6C:
            {
                var mag = new System.Numerics.BigInteger(data.AsSpan(1), isUnsigned: true);
                decimal d = (decimal)mag / (decimal)Math.Pow(10, Scale);
                return data[0] == 1 ? d : -d;
            }
            case 0x28: return Day0.AddDays(data[0] | data[1] << 8 | data[2] << 16);
            case 0x29: return TimeSpan.FromTicks(TimeUnits(data, data.Length) * (long)Math.Pow(10, 7 - Scale));
            // A datetimeoffset value is decoded as datetime2. Its two trailing offset bytes are
            // never read, so the offset is lost, whereas SQL Server keeps it.
            case 0x2A: case 0x2B:
            {
                int tl = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
                long ticks = TimeUnits(data, tl) * (long)Math.Pow(10, 7 - Scale);
                return Day0.AddDays(data[tl] | data[tl + 1] << 8 | data[tl + 2] << 16).AddTicks(ticks);
            }
        }
        throw new SqlError(0, $"TDS type 0x{Tds:X2} is not known here");
    }

    static long TimeUnits(byte[] d, int n) { long v = 0; for (int i = n - 1; i >= 0; i--) v = v << 8 | d[i]; return v; }

    /// <summary>Writes one value (already converted to the column's type) in this type's form.</summary>
    public void WriteValue(TokenWriter w, object v)
    {
        if (IsPlp)
        {
            if (v == null) { w.Long(-1); return; }
            byte[] b = Bytes(v);
            w.Long(b.Length);
            if (b.Length > 0) { w.Int(b.Length); w.Bytes(b); }
            w.Int(0);
            return;
        }
        if (Tds is 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD)
        {
            if (v == null) { w.UShort(0xFFFF); return; }
            if (Tds == 0xAF) v = ((string)v).PadRight(MaxLen);
            if (Tds == 0xEF) v = ((string)v).PadRight(MaxLen / 2);
            byte[] b = Bytes(v);
            if (Tds == 0xAD && b.Length < MaxLen) b = b.Concat(new byte[MaxLen - b.Length]).ToArray();
            w.UShort((ushort)b.Length); w.Bytes(b);
            return;
        }
        switch (Tds)
        {
            case 0x30: w.Byte(Convert.ToByte(v)); return;
            case 0x34: w.UShort((ushort)Convert.ToInt16(v)); return;
            case 0x38: w.Int(Convert.ToInt32(v)); return;
            case 0x7F: w.Long(Convert.ToInt64(v)); return;
            case 0x32: w.Byte((bool)v ? (byte)1 : (byte)0); return;
            case 0x3E: w.Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); return;
            case 0x3B: w.Int(BitConverter.SingleToInt32Bits(Convert.ToSingle(v))); return;
            case 0x3D: { var d = (DateTime)v; w.Int((d.Date - Day1900).Days); w.Int((int)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0))); return; }
            case 0x3A: { var d = (DateTime)v; w.UShort((ushort)(d - Day1900).Days); w.UShort((ushort)d.TimeOfDay.TotalMinutes); return; }
            case 0x3C: { long m = (long)(Convert.ToDecimal(v) * 10000m); w.Int((int)(m >> 32)); w.Int((int)m); return; }
        }
        if (v == null) { w.Byte(0); return; }
        switch (Tds)
        {
            case 0x26:
                w.Byte((byte)MaxLen);
                long l = Convert.ToInt64(v);
                for (int i = 0; i < MaxLen; i++) w.Byte((byte)(l >> (8 * i)));
                break;
            case 0x68: w.Byte(1); w.Byte((bool)v ? (byte)1 : (byte)0); break;
            case 0x6D:
                w.Byte((byte)MaxLen);
                if (MaxLen == 4) w.Int(BitConverter.SingleToInt32Bits(Convert.ToSingle(v))); else w.Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v)));
                break;
            case 0x6E: { long m = (long)(Convert.ToDecimal(v) * 10000m); w.Byte(8); w.Int((int)(m >> 32)); w.Int((int)m); break; }
            case 0x6F:
            {
                var d = (DateTime)v;
                w.Byte((byte)MaxLen);
                if (MaxLen == 4) { w.UShort((ushort)(d - Day1900).Days); w.UShort((ushort)d.TimeOfDay.TotalMinutes); }
                else { w.Int((d.Date - Day1900).Days); w.Int((int)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0))); }
                break;
            }
            case 0x24: w.Byte(16); w.Bytes(((Guid)v).ToByteArray()); break;
            case 0x6A:
            {
                decimal d = (decimal)v;
                var mag = new System.Numerics.BigInteger(Math.Abs(Math.Round(d * (decimal)Math.Pow(10, Scale))));
                var b = new byte[MaxLen - 1];
                mag.TryWriteBytes(b, out _, isUnsigned: true);
                w.Byte((byte)MaxLen); w.Byte(d >= 0 ? (byte)1 : (byte)0); w.Bytes(b);
                break;
            }
            case 0x28: { int days = (((DateTime)v).Date - Day0).Days; w.Byte(3); Three(w, days); break; }
            case 0x29: case 0x2A:
            {
                int tl = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
                TimeSpan t = v is TimeSpan ts ? ts : ((DateTime)v).TimeOfDay;
                long units = t.Ticks / (long)Math.Pow(10, 7 - Scale);
                w.Byte((byte)(Tds == 0x29 ? tl : tl + 3));
                for (int i = 0; i < tl; i++) w.Byte((byte)(units >> (8 * i)));
                if (Tds == 0x2A) Three(w, (((DateTime)v).Date - Day0).Days);
                break;
            }
        }
    }

    static void Three(TokenWriter w, int n) { w.Byte((byte)n); w.Byte((byte)(n >> 8)); w.Byte((byte)(n >> 16)); }

    byte[] Bytes(object v) => Tds switch
    {
        0xA7 or 0xAF => Encoding.Latin1.GetBytes((string)v),
        0xE7 or 0xEF => Encoding.Unicode.GetBytes((string)v),
        _ => (byte[])v
    };
}

/// <summary>Reads the little-endian fields of a client message.</summary>
sealed class TdsReader
{
    readonly byte[] d;
    public int Pos;
    public TdsReader(byte[] data, int pos = 0) { d = data; Pos = pos; }
    public bool More => Pos < d.Length;
    public byte Peek() => d[Pos];
    public byte Byte() => d[Pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(Pos)); Pos += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(Pos)); Pos += 4; return v; }
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(Pos)); Pos += 8; return v; }
    public ulong ULong() { var v = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = d.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Chars(int n) { var v = Encoding.Unicode.GetString(d, Pos, n * 2); Pos += n * 2; return v; }
    public string BVarChar() => Chars(Byte());
    public string UsVarChar() => Chars(UShort());
    public string Rest() => Encoding.Unicode.GetString(d, Pos, d.Length - Pos);

    /// <summary>Skips ALL_HEADERS at the start of a batch, RPC or transaction request.</summary>
    public void SkipAllHeaders()
    {
        if (d.Length >= 4 && BinaryPrimitives.ReadInt32LittleEndian(d) is int total && total >= 4 && total <= d.Length && total < 0x100)
            Pos = total;
    }
}

/// <summary>Builds the token stream of one server reply.</summary>
sealed class TokenWriter
{
    readonly MemoryStream ms = new();
    public byte[] ToArray() => ms.ToArray();
    public int Length => (int)ms.Length;
    public void Byte(byte b) => ms.WriteByte(b);
    public void Bytes(byte[] b) => ms.Write(b);
    public void UShort(ushort v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, v); ms.Write(s); }
    public void Int(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); ms.Write(s); }
    public void Long(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); ms.Write(s); }
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { UShort((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public const ushort DoneMore = 0x1, DoneError = 0x2, DoneInXact = 0x4, DoneCount = 0x10, DoneAttn = 0x20;

    public void Done(byte token, ushort status, ushort curCmd, long rows)
    {
        Byte(token); UShort(status); UShort(curCmd); Long(rows);
    }

    public void Message(bool error, int number, byte severity, string text, string proc = "", int line = 1)
    {
        var body = new TokenWriter();
        // The server name is fixed and the state is always 1, while SQL Server sends its own
        // server name and the error's real state.
        body.Int(number); body.Byte(1); body.Byte(severity); body.UsVarChar(text); body.BVarChar("STANDIN"); body.BVarChar(proc); body.Int(line);
        Byte(error ? (byte)0xAA : (byte)0xAB);
        UShort((ushort)body.Length); Bytes(body.ToArray());
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        var body = new TokenWriter();
        body.Byte(type); body.Byte((byte)newValue.Length); body.Bytes(newValue); body.Byte((byte)oldValue.Length); body.Bytes(oldValue);
        Byte(0xE3); UShort((ushort)body.Length); Bytes(body.ToArray());
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        var body = new TokenWriter();
        body.Byte(type); body.BVarChar(newValue); body.BVarChar(oldValue);
        Byte(0xE3); UShort((ushort)body.Length); Bytes(body.ToArray());
    }

    public void ColMetadata(IList<ResultColumn> cols)
    {
        Byte(0x81);
        UShort((ushort)cols.Count);
        foreach (var c in cols)
        {
            Int(0);
            ushort flags = (ushort)((c.Nullable ? 1 : 0) | (c.Identity ? 0x10 : 0) | (c.Updatable && !c.Identity ? 0x08 : 0));
            UShort(flags);
            TypeInfo.From(c.Type, c.Nullable).Write(this);
            BVarChar(c.Name ?? "");
        }
    }

    public void Row(IList<ResultColumn> cols, object[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < cols.Count; i++)
            TypeInfo.From(cols[i].Type, cols[i].Nullable).WriteValue(this, values[i] == null ? null : cols[i].Type.Convert(values[i]));
    }
}
