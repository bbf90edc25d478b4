// Part of the SQL Server stand-in: the TDS 7.4 wire format (MS-TDS) as SqlClient uses it.
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

static class PacketType
{
    public const byte SqlBatch = 1, Rpc = 3, TabularResult = 4, Attention = 6, BulkLoad = 7, TransactionManager = 14, Login7 = 16, PreLogin = 18;
}

/// <summary>One column of a result set, with the TDS type it is sent as.</summary>
sealed class Column
{
    public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, DateTimeN = 0x6F,
        NVarChar = 0xE7, BigVarChar = 0xA7, NChar = 0xEF, BigChar = 0xAF, BigVarBinary = 0xA5, BigBinary = 0xAD, Guid = 0x24,
        DateN = 0x28, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, Int8 = 0x7F, DateTime = 0x3D, Flt8 = 0x3E, Flt4 = 0x3B,
        MoneyN = 0x6E, Money = 0x3C, Money4 = 0x7A, DateTime4 = 0x3A;

    public string Name = "";
    public byte Type;
    public int MaxLength;
    public byte Precision, Scale;
    public bool IsPlp => (Type is NVarChar or BigVarBinary or BigVarChar) && MaxLength == 0xFFFF;
}

/// <summary>Builds a token stream; <see cref="Packets"/> cuts it into packets of the agreed size.</summary>
sealed class TdsWriter
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    readonly MemoryStream buffer = new();

    public bool IsEmpty => buffer.Length == 0;

    public void Byte(byte b) => buffer.WriteByte(b);
    public void Bytes(byte[] b) => buffer.Write(b, 0, b.Length);
    public void UInt16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); buffer.Write(s); }
    public void Int32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); buffer.Write(s); }
    public void Int64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); buffer.Write(s); }
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { UInt16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Byte(0xE3);
        UInt16(1 + 1 + newValue.Length + 1 + oldValue.Length);
        Byte(type);
        Byte((byte)newValue.Length); Bytes(newValue);
        Byte((byte)oldValue.Length); Bytes(oldValue);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        var n = Encoding.Unicode.GetBytes(newValue);
        var o = Encoding.Unicode.GetBytes(oldValue);
        Byte(0xE3);
        UInt16(1 + 1 + n.Length + 1 + o.Length);
        Byte(type);
        Byte((byte)newValue.Length); Bytes(n);
        Byte((byte)oldValue.Length); Bytes(o);
    }

    public void CollationChange() => EnvChange(7, Collation, Array.Empty<byte>());

    public void LoginAck()
    {
        const string program = "Microsoft SQL Server";
        Byte(0xAD);
        UInt16(1 + 4 + 1 + program.Length * 2 + 4);
        Byte(1);
        Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        BVarChar(program);
        Bytes(new byte[] { 16, 0, 0x10, 0x00 });
    }

    public void Done(ushort status, long count, byte token = 0xFD, ushort command = 0xC1)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        Int64(count);
    }

    public void Message(bool error, int number, byte state, byte severity, string text, int line = 1)
    {
        const string server = "SQLSTANDIN";
        Byte(error ? (byte)0xAA : (byte)0xAB);
        UInt16(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        Int32(number);
        Byte(state);
        Byte(severity);
        UsVarChar(text);
        BVarChar(server);
        Byte(0);
        Int32(line);
    }

    public void ColumnMetadata(IReadOnlyList<Column> columns)
    {
        Byte(0x81);
        UInt16(columns.Count);
        foreach (var c in columns)
        {
            Int32(0);
            UInt16(0x01 | 0x08); // nullable, updateable
            Byte(c.Type);
            switch (c.Type)
            {
                case Column.IntN: case Column.BitN: case Column.FltN: case Column.DateTimeN: case Column.Guid:
                    Byte((byte)c.MaxLength); break;
                case Column.DecimalN:
                    Byte(17); Byte(c.Precision); Byte(c.Scale); break;
                case Column.NVarChar:
                    UInt16(c.MaxLength); Bytes(Collation); break;
                case Column.BigVarBinary:
                    UInt16(c.MaxLength); break;
            }
            BVarChar(c.Name);
        }
    }

    public void Row(IReadOnlyList<Column> columns, object?[] values)
    {
        Byte(0xD1);
        for (int i = 0; i < columns.Count; i++) Value(columns[i], values[i]);
    }

    void Value(Column c, object? v)
    {
        bool isNull = v == null || v is DBNull;
        switch (c.Type)
        {
            case Column.IntN:
                if (isNull) { Byte(0); return; }
                Byte((byte)c.MaxLength);
                long n = Convert.ToInt64(v);
                if (c.MaxLength == 1) Byte((byte)n);
                else if (c.MaxLength == 2) UInt16((ushort)(short)n);
                else if (c.MaxLength == 4) Int32((int)n);
                else Int64(n);
                return;
            case Column.BitN:
                if (isNull) { Byte(0); return; }
                Byte(1); Byte(Convert.ToBoolean(v) ? (byte)1 : (byte)0); return;
            case Column.FltN:
                if (isNull) { Byte(0); return; }
                Byte(8); Int64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); return;
            case Column.DateTimeN:
                if (isNull) { Byte(0); return; }
                Byte(8);
                var (days, ticks) = SqlDateTime((DateTime)v!);
                Int32(days); Int32(ticks);
                return;
            case Column.DecimalN:
                if (isNull) { Byte(0); return; }
                var d = Math.Round(Convert.ToDecimal(v), c.Scale, MidpointRounding.AwayFromZero);
                var scaled = new BigInteger(d * Pow10(c.Scale));
                Byte(17);
                Byte(scaled.Sign < 0 ? (byte)0 : (byte)1);
                var magnitude = BigInteger.Abs(scaled).ToByteArray(isUnsigned: true, isBigEndian: false);
                var sixteen = new byte[16];
                Array.Copy(magnitude, sixteen, Math.Min(16, magnitude.Length));
                Bytes(sixteen);
                return;
            case Column.Guid:
                if (isNull) { Byte(0); return; }
                Byte(16); Bytes(((Guid)v!).ToByteArray()); return;
            case Column.BigVarBinary:
                Variable(c, isNull ? null : (byte[])v!);
                return;
            default:
                Variable(c, isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!));
                return;
        }
    }

    void Variable(Column c, byte[]? bytes)
    {
        if (!c.IsPlp)
        {
            if (bytes == null) { UInt16(0xFFFF); return; }
            UInt16(bytes.Length); Bytes(bytes);
            return;
        }
        if (bytes == null) { Int64(-1); return; }
        Int64(bytes.Length);
        if (bytes.Length > 0) { Int32(bytes.Length); Bytes(bytes); }
        Int32(0);
    }

    static decimal Pow10(int n) { decimal p = 1; for (int i = 0; i < n; i++) p *= 10; return p; }

    public static (int days, int ticks) SqlDateTime(DateTime value)
    {
        var epoch = new DateTime(1900, 1, 1);
        int days = (value.Date - epoch).Days;
        int ticks = (int)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3);
        if (ticks >= 25920000) { days++; ticks = 0; }
        return (days, ticks);
    }

    public IEnumerable<byte[]> Packets(int packetSize, byte type = PacketType.TabularResult)
    {
        var data = buffer.ToArray();
        int payload = packetSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int length = Math.Min(payload, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = type;
            packet[1] = offset + length >= data.Length ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = id++;
            Array.Copy(data, offset, packet, 8, length);
            offset += length;
            yield return packet;
        } while (offset < data.Length);
    }
}

/// <summary>Reads the fields of a request's payload.</summary>
sealed class TdsReader
{
    readonly byte[] data;
    public int Position;

    public TdsReader(byte[] data, int position = 0) { this.data = data; Position = position; }

    public bool AtEnd => Position >= data.Length;
    public byte Byte() => data[Position++];
    public ushort UInt16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position)); Position += 2; return v; }
    public int Int32() { var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position)); Position += 4; return v; }
    public long Int64() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(Position)); Position += 8; return v; }
    public byte[] Bytes(int n) { var b = data.AsSpan(Position, n).ToArray(); Position += n; return b; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(data, Position, chars * 2); Position += chars * 2; return s; }
    public string BVarChar() => Unicode(Byte());

    /// <summary>Skips ALL_HEADERS, which starts every batch, RPC and transaction manager request.</summary>
    public void SkipAllHeaders()
    {
        int total = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position));
        Position += total;
    }

    public List<Column> ColumnMetadata()
    {
        int count = UInt16();
        var columns = new List<Column>();
        for (int i = 0; i < count; i++)
        {
            Int32();
            UInt16(); // flags
            var c = new Column { Type = Byte() };
            switch (c.Type)
            {
                case Column.IntN: case Column.BitN: case Column.FltN: case Column.DateTimeN: case Column.Guid: case Column.MoneyN:
                    c.MaxLength = Byte(); break;
                case Column.DecimalN: case Column.NumericN:
                    c.MaxLength = Byte(); c.Precision = Byte(); c.Scale = Byte(); break;
                case Column.NVarChar: case Column.BigVarChar: case Column.NChar: case Column.BigChar:
                    c.MaxLength = UInt16(); Bytes(5); break;
                case Column.BigVarBinary: case Column.BigBinary:
                    c.MaxLength = UInt16(); break;
                case Column.DateN: break;
                case Column.Int1: c.MaxLength = 1; break;
                case Column.Bit: c.MaxLength = 1; break;
                case Column.Int2: c.MaxLength = 2; break;
                case Column.Int4: case Column.Flt4: case Column.DateTime4: case Column.Money4: c.MaxLength = 4; break;
                case Column.Int8: case Column.Flt8: case Column.DateTime: case Column.Money: c.MaxLength = 8; break;
                default: throw new TsqlException(4816, "Invalid column type from bcp client: 0x" + c.Type.ToString("X2"));
            }
            c.Name = BVarChar();
            columns.Add(c);
        }
        return columns;
    }

    public object? Value(Column c)
    {
        switch (c.Type)
        {
            case Column.Int1: return (int)Byte();
            case Column.Bit: return Byte() != 0;
            case Column.Int2: return (int)(short)UInt16();
            case Column.Int4: return Int32();
            case Column.Int8: return Int64();
            case Column.Flt4: return (double)BitConverter.Int32BitsToSingle(Int32());
            case Column.Flt8: return BitConverter.Int64BitsToDouble(Int64());
            case Column.DateTime: return DateTimeValue();
            case Column.Money: return MoneyValue();
            case Column.Money4: return (decimal)Int32() / 10000m;
            case Column.DateTime4: { int days = UInt16(); int minutes = UInt16(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
            case Column.NVarChar: case Column.NChar: case Column.BigVarChar: case Column.BigChar:
            {
                var bytes = VariableBytes(c);
                if (bytes == null) return null;
                return c.Type is Column.NVarChar or Column.NChar ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            }
            case Column.BigVarBinary: case Column.BigBinary: return VariableBytes(c);
        }
        int length = Byte();
        if (length == 0) return null;
        switch (c.Type)
        {
            case Column.IntN: return length switch { 1 => (object)(int)Byte(), 2 => (int)(short)UInt16(), 4 => Int32(), _ => Int64() };
            case Column.BitN: return Byte() != 0;
            case Column.FltN: return length == 4 ? BitConverter.Int32BitsToSingle(Int32()) : BitConverter.Int64BitsToDouble(Int64());
            case Column.DateTimeN:
                if (length == 4) { int days = UInt16(); int minutes = UInt16(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
                return DateTimeValue();
            case Column.MoneyN: return length == 4 ? (decimal)Int32() / 10000m : MoneyValue();
            case Column.Guid: return new Guid(Bytes(16));
            case Column.DateN: { var b = Bytes(3); return new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16); }
            case Column.DecimalN: case Column.NumericN:
            {
                bool positive = Byte() == 1;
                var magnitude = new BigInteger(Bytes(length - 1), isUnsigned: true, isBigEndian: false);
                var value = (decimal)magnitude;
                for (int i = 0; i < c.Scale; i++) value /= 10;
                return positive ? value : -value;
            }
        }
        throw new TsqlException(4816, "Invalid column type from bcp client.");
    }

    DateTime DateTimeValue()
    {
        int days = Int32();
        uint ticks = (uint)Int32();
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3));
    }

    decimal MoneyValue()
    {
        long high = (uint)Int32();
        long low = (uint)Int32();
        return (decimal)((high << 32) | low) / 10000m;
    }

    byte[]? VariableBytes(Column c)
    {
        if (c.MaxLength != 0xFFFF)
        {
            int length = UInt16();
            return length == 0xFFFF ? null : Bytes(length);
        }
        long total = Int64();
        if (total == -1) return null;
        var result = new MemoryStream();
        while (true)
        {
            int chunk = Int32();
            if (chunk == 0) break;
            result.Write(Bytes(chunk));
        }
        return result.ToArray();
    }
}
