// Stands in for Microsoft SQL Server: the TDS 7.4 wire format (packets, tokens, typed values) as
// Mono's System.Data.SqlClient speaks it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>TDS 包的收发</summary>
    class TdsStream
    {
        readonly Stream _s;
        public int PacketSize = 4096;
        public bool ResetConnection;
        public TdsStream(Stream s) { _s = s; }

        void ReadFull(byte[] b, int n)
        {
            int o = 0;
            while (o < n)
            {
                int r = _s.Read(b, o, n - o);
                if (r <= 0) throw new EndOfStreamException();
                o += r;
            }
        }

        /// <summary>读一条完整的消息（多个包直到 EOM），返回类型</summary>
        public byte[] ReadMessage(out byte type)
        {
            var ms = new MemoryStream();
            var h = new byte[8];
            type = 0;
            ResetConnection = false;
            while (true)
            {
                ReadFull(h, 8);
                type = h[0];
                if ((h[1] & 0x08) != 0) ResetConnection = true;
                int len = (h[2] << 8) | h[3];
                var body = new byte[len - 8];
                ReadFull(body, body.Length);
                ms.Write(body, 0, body.Length);
                if ((h[1] & 0x01) != 0) break;
            }
            return ms.ToArray();
        }

        public void WriteMessage(byte type, byte[] data)
        {
            int max = PacketSize - 8, off = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - off);
                var p = new byte[n + 8];
                p[0] = type;
                p[1] = (byte)(off + n >= data.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
                p[4] = 0; p[5] = 51; p[6] = id++; p[7] = 0;
                Buffer.BlockCopy(data, off, p, 8, n);
                _s.Write(p, 0, p.Length);
                off += n;
            } while (off < data.Length);
            _s.Flush();
        }
    }

    /// <summary>读取请求体</summary>
    class TdsReader
    {
        public readonly byte[] B;
        public int Pos;
        public TdsReader(byte[] b, int pos = 0) { B = b; Pos = pos; }
        public bool Eof { get { return Pos >= B.Length; } }
        public byte U8() { return B[Pos++]; }
        public ushort U16() { var v = BitConverter.ToUInt16(B, Pos); Pos += 2; return v; }
        public int I32() { var v = BitConverter.ToInt32(B, Pos); Pos += 4; return v; }
        public ulong U64() { var v = BitConverter.ToUInt64(B, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(B, Pos, r, 0, n); Pos += n; return r; }
        public string UStr(int chars) { var s = Encoding.Unicode.GetString(B, Pos, chars * 2); Pos += chars * 2; return s; }

        /// <summary>跳过 ALL_HEADERS</summary>
        public void SkipAllHeaders()
        {
            int total = BitConverter.ToInt32(B, Pos);
            Pos += total;
        }

        byte[] Plp()
        {
            ulong len = U64();
            if (len == 0xFFFFFFFFFFFFFFFF) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int n = I32();
                if (n == 0) break;
                ms.Write(B, Pos, n);
                Pos += n;
            }
            return ms.ToArray();
        }

        static Encoding CollationEncoding(byte[] col)
        {
            int lcid = (col[0] | (col[1] << 8) | ((col[2] & 0x0F) << 16));
            try { return Encoding.GetEncoding(new System.Globalization.CultureInfo(lcid).TextInfo.ANSICodePage); }
            catch { return Encoding.GetEncoding(1252); }
        }

        /// <summary>读 TYPE_INFO 和随后的值（RPC 参数）</summary>
        public object TypedValue()
        {
            byte t = U8();
            switch (t)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    {
                        U8();
                        int n = U8();
                        if (n == 0) return null;
                        var b = Bytes(n);
                        switch (t)
                        {
                            case 0x26: return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b, 0) : n == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                            // A BITN parameter is returned here as a long holding 0 or 1. SQL
                            // Server itself handles it as the bit type.
                            case 0x68: return (long)b[0];
                            case 0x6D: return n == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                            case 0x6F: return Tds.DecodeDateTime(b);
                            default: return new Guid(b).ToString();
                        }
                    }
                case 0x6A: case 0x6C:
                    {
                        U8(); U8(); int scale = U8();
                        int n = U8();
                        if (n == 0) return null;
                        var b = Bytes(n);
                        var m = new byte[16];
                        // Only the first 12 bytes of the magnitude are kept, so values that need
                        // more than 96 bits are not represented. SQL Server's decimal type allows
                        // precision up to 38 digits, which can exceed 96 bits.
                        Buffer.BlockCopy(b, 1, m, 0, Math.Min(12, n - 1));
                        var d = new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), b[0] == 0, (byte)scale);
                        return d;
                    }
                case 0x28:
                    {
                        int n = U8();
                        if (n == 0) return null;
                        var b = Bytes(3);
                        return new DateTime(1, 1, 1).AddDays(b[0] | (b[1] << 8) | (b[2] << 16));
                    }
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int scale = U8();
                        int n = U8();
                        if (n == 0) return null;
                        var b = Bytes(n);
                        int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        long ticks = 0;
                        for (int i = tl - 1; i >= 0; i--) ticks = (ticks << 8) | b[i];
                        for (int i = scale; i < 7; i++) ticks *= 10;
                        if (t == 0x29) return new DateTime(1900, 1, 1).AddTicks(ticks);
                        int days = b[tl] | (b[tl + 1] << 8) | (b[tl + 2] << 16);
                        return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
                    }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    {
                        int max = U16();
                        var col = Bytes(5);
                        byte[] b;
                        if (max == 0xFFFF) b = Plp();
                        else { int n = U16(); b = n == 0xFFFF ? null : Bytes(n); }
                        if (b == null) return null;
                        return (t == 0xE7 || t == 0xEF) ? Encoding.Unicode.GetString(b) : CollationEncoding(col).GetString(b);
                    }
                case 0xA5: case 0xAD:
                    {
                        int max = U16();
                        if (max == 0xFFFF) return Plp();
                        int n = U16();
                        return n == 0xFFFF ? null : Bytes(n);
                    }
            }
            // Any TYPE_INFO byte outside the cases above throws here. SQL Server accepts further
            // TDS types, such as the fixed-length integer types.
            throw new NotSupportedException("TDS type 0x" + t.ToString("X2"));
        }
    }

    /// <summary>结果列的类型</summary>
    enum ColType { Int, BigInt, SmallInt, TinyInt, Bit, Float, Decimal, DateTime, NVarChar, VarBinary }

    class Column
    {
        public string Name;
        public ColType Type;
        public byte Precision = 18, Scale = 0;
        public bool Max;
    }

    /// <summary>组装响应令牌</summary>
    class TokenWriter
    {
        public readonly MemoryStream Ms = new MemoryStream();
        public static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        int _lastDone = -1;

        public void U8(int v) { Ms.WriteByte((byte)v); }
        public void U16(int v) { U8(v); U8(v >> 8); }
        public void I32(int v) { U16(v); U16(v >> 16); }
        public void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
        public void Raw(byte[] b) { Ms.Write(b, 0, b.Length); }
        public void BStr(string s) { s = s ?? ""; U8(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public void UsStr(string s) { s = s ?? ""; U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

        void Token(byte type, Action<TokenWriter> body)
        {
            var t = new TokenWriter();
            body(t);
            var b = t.Ms.ToArray();
            U8(type); U16(b.Length); Raw(b);
        }

        public void EnvChange(int type, string newV, string oldV)
        {
            Token(0xE3, t => { t.U8(type); t.BStr(newV); t.BStr(oldV); });
        }

        public void EnvChangeBytes(int type, byte[] newV, byte[] oldV)
        {
            Token(0xE3, t => { t.U8(type); t.U8(newV.Length); t.Raw(newV); t.U8(oldV.Length); t.Raw(oldV); });
        }

        public void LoginAck(string prog)
        {
            Token(0xAD, t =>
            {
                t.U8(1);
                // The interface and TDS version bytes are fixed in this stub, whatever the client
                // sent at login. SQL Server answers with the version it negotiated.
                t.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BStr(prog);
                t.Raw(new byte[] { 11, 0, 0x0C, 0x38 });
            });
        }

        public void Message(bool error, int number, int cls, string text, string proc)
        {
            Token((byte)(error ? 0xAA : 0xAB), t =>
            {
                // State and line number are always 1 and the server name is fixed. SQL Server
                // reports the actual state, server and line of the error.
                t.I32(number); t.U8(1); t.U8(cls);
                t.UsStr(text); t.BStr("SQLSTANDIN"); t.BStr(proc); t.I32(1);
            });
        }

        /// <summary>DONE (0xFD) / DONEPROC (0xFE) / DONEINPROC (0xFF)</summary>
        public void Done(byte token, int status, int curCmd, long count)
        {
            _lastDone = (int)Ms.Position;
            U8(token); U16(status); U16(curCmd); I64(count);
        }

        /// <summary>去掉最后一个 DONE* 的 MORE 标志</summary>
        public void ClearLastMore()
        {
            if (_lastDone < 0) return;
            var b = Ms.GetBuffer();
            b[_lastDone + 1] &= 0xFE;
        }

        public void ReturnStatus(int v) { U8(0x79); I32(v); }

        public void ColMetadata(List<Column> cols)
        {
            U8(0x81); U16(cols.Count);
            foreach (var c in cols)
            {
                // Every column is sent with user type 0 and flags marking it nullable. SQL Server
                // reports each column's real nullability and other flags.
                I32(0); U16(0x0001);
                switch (c.Type)
                {
                    case ColType.Int: U8(0x26); U8(4); break;
                    case ColType.BigInt: U8(0x26); U8(8); break;
                    case ColType.SmallInt: U8(0x26); U8(2); break;
                    case ColType.TinyInt: U8(0x26); U8(1); break;
                    case ColType.Bit: U8(0x68); U8(1); break;
                    case ColType.Float: U8(0x6D); U8(8); break;
                    case ColType.Decimal: U8(0x6A); U8(17); U8(c.Precision); U8(c.Scale); break;
                    case ColType.DateTime: U8(0x6F); U8(8); break;
                    // Non-max nvarchar and varbinary columns are always declared with length 8000,
                    // and nvarchar always uses the one fixed collation. SQL Server reports each
                    // column's declared length and collation.
                    case ColType.NVarChar: U8(0xE7); U16(c.Max ? 0xFFFF : 8000); Raw(Collation); break;
                    case ColType.VarBinary: U8(0xA5); U16(c.Max ? 0xFFFF : 8000); break;
                }
                BStr(c.Name);
            }
        }

        void Plp(byte[] b)
        {
            I64(b.Length);
            if (b.Length > 0) { I32(b.Length); Raw(b); }
            I32(0);
        }

        public void Row(List<Column> cols, object[] vals)
        {
            U8(0xD1);
            for (int i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                var v = vals[i];
                if (v == null || v is DBNull)
                {
                    if (c.Type == ColType.NVarChar || c.Type == ColType.VarBinary)
                    {
                        if (c.Max) I64(-1); else U16(0xFFFF);
                    }
                    else U8(0);
                    continue;
                }
                switch (c.Type)
                {
                    case ColType.Int: U8(4); I32(Convert.ToInt32(v)); break;
                    case ColType.BigInt: U8(8); I64(Convert.ToInt64(v)); break;
                    case ColType.SmallInt: U8(2); U16(Convert.ToInt16(v)); break;
                    case ColType.TinyInt: U8(1); U8(Convert.ToByte(v)); break;
                    case ColType.Bit: U8(1); U8(Convert.ToBoolean(v) ? 1 : 0); break;
                    case ColType.Float: U8(8); Raw(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                    case ColType.Decimal: U8(17); Raw(Tds.EncodeDecimal(Tds.ToDecimal(v), c.Scale)); break;
                    case ColType.DateTime: U8(8); Raw(Tds.EncodeDateTime(Tds.ToDateTime(v))); break;
                    case ColType.NVarChar:
                        {
                            var b = Encoding.Unicode.GetBytes(v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Tds.ToText(v));
                            if (c.Max) Plp(b); else { U16(b.Length); Raw(b); }
                            break;
                        }
                    case ColType.VarBinary:
                        {
                            var b = v as byte[] ?? Encoding.UTF8.GetBytes(Tds.ToText(v));
                            if (c.Max) Plp(b); else { U16(b.Length); Raw(b); }
                            break;
                        }
                }
            }
        }
    }

    static class Tds
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly DateTime Base = new DateTime(1900, 1, 1);

        public static DateTime DecodeDateTime(byte[] b)
        {
            if (b.Length == 4)
                return Base.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
            int days = BitConverter.ToInt32(b, 0);
            uint t = BitConverter.ToUInt32(b, 4);
            return Base.AddDays(days).AddMilliseconds(Math.Round(t * 10 / 3.0));
        }

        public static byte[] EncodeDateTime(DateTime d)
        {
            int days = (int)(d.Date - Base).TotalDays;
            uint t = (uint)Math.Round((d - d.Date).TotalMilliseconds * 0.3);
            var r = new byte[8];
            BitConverter.GetBytes(days).CopyTo(r, 0);
            BitConverter.GetBytes(t).CopyTo(r, 4);
            return r;
        }

        /// <summary>sign + 16 字节小端的 scale 后整数</summary>
        public static byte[] EncodeDecimal(decimal d, int scale)
        {
            d = Math.Round(d, scale, MidpointRounding.AwayFromZero);
            var bits = decimal.GetBits(d);
            int cur = (bits[3] >> 16) & 0xFF;
            while (cur < scale) { d *= 1.0m; bits = decimal.GetBits(d); cur = (bits[3] >> 16) & 0xFF; }
            var r = new byte[17];
            r[0] = (byte)(d < 0 ? 0 : 1);
            BitConverter.GetBytes(bits[0]).CopyTo(r, 1);
            BitConverter.GetBytes(bits[1]).CopyTo(r, 5);
            BitConverter.GetBytes(bits[2]).CopyTo(r, 9);
            return r;
        }

        public static decimal ToDecimal(object v)
        {
            if (v is string) return decimal.Parse((string)v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            if (v is double) return (decimal)(double)v;
            return Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static DateTime ToDateTime(object v)
        {
            if (v is DateTime) return (DateTime)v;
            if (v is string) return DateTime.Parse((string)v, System.Globalization.CultureInfo.InvariantCulture);
            if (v is double || v is long) return DateTime.FromOADate(Convert.ToDouble(v) - 2415018.5); // julian day
            return Convert.ToDateTime(v);
        }

        public static string ToText(object v)
        {
            if (v is DateTime) return ((DateTime)v).ToString(DateFormat);
            if (v is double) return ((double)v).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? "1" : "0";
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
