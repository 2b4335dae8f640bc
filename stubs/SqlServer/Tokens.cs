// Stand-in for SQL Server: the TDS tokens of a reply, and the parameters of an RPC request.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Writes a reply's TDS tokens into one buffer in call order, returned by ToArray, and reads
    /// RPC requests with a cursor over the request bytes; each column's type comes from the C# type
    /// of its values, not from a declared column as on SQL Server.
    /// </summary>
    public class TokenWriter
    {
        private readonly MemoryStream ms = new MemoryStream();

        public byte[] ToArray() => ms.ToArray();

        public byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

        private void U16(int v) => ms.Write(BitConverter.GetBytes((ushort)v));

        public void Token(byte token, byte[] body)
        {
            ms.WriteByte(token);
            U16(body.Length);
            ms.Write(body);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
            Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());

        public void Done(byte token, ushort status, long count)
        {
            ms.WriteByte(token);
            U16(status);
            // The current-command field is one fixed value whatever statement ran, where SQL
            // Server reports the command it executed.
            U16(0xC1);
            ms.Write(BitConverter.GetBytes(count));
        }

        public void Error(string message)
        {
            var body = new MemoryStream();
            body.Write(BitConverter.GetBytes(50000));
            body.WriteByte(1);
            body.WriteByte(16);
            body.Write(BitConverter.GetBytes((ushort)message.Length));
            body.Write(Encoding.Unicode.GetBytes(message));
            body.Write(BVarChar("Valvirel"));
            body.Write(BVarChar(""));
            body.Write(BitConverter.GetBytes(1));
            Token(0xAA, body.ToArray());
        }

        /// <summary>COLMETADATA and one ROW a row, each column as the SQL Server type the
        /// program casts to.</summary>
        public void ResultSet(ResultSet set, byte[] collation)
        {
            int n = set.Names.Count;
            var kinds = new char[n];
            var scales = new int[n];
            ms.WriteByte(0x81);
            U16(n);
            for (int c = 0; c < n; c++)
            {
                Type t = set.Types[c];
                ms.Write(BitConverter.GetBytes(0));
                U16(0x0001 | 0x0008);
                if (t == typeof(int) || t == typeof(long) || t == typeof(short))
                {
                    kinds[c] = 'i';
                    ms.Write(new byte[] { 0x26, 4 });
                }
                else if (t == typeof(double) || t == typeof(float))
                {
                    kinds[c] = 'f';
                    ms.Write(new byte[] { 0x6D, 8 });
                }
                else if (t == typeof(decimal))
                {
                    kinds[c] = 'd';
                    scales[c] = set.Rows.Select(r => r[c] is decimal d ? (int)((decimal.GetBits(d)[3] >> 16) & 0xFF) : 0).DefaultIfEmpty(0).Max();
                    // Precision is always 38 and the scale is the largest scale among the values,
                    // not a declared column type as on SQL Server; for 1.5 and 2.25 the scale is
                    // 2.
                    ms.Write(new byte[] { 0x6C, 17, 38, (byte)scales[c] });
                }
                else if (t == typeof(DateTime))
                {
                    kinds[c] = 't';
                    ms.Write(new byte[] { 0x6F, 8 });
                }
                else if (t == typeof(bool))
                {
                    kinds[c] = 'b';
                    ms.Write(new byte[] { 0x68, 1 });
                }
                else if (t == typeof(byte[]))
                {
                    kinds[c] = 'x';
                    ms.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                }
                else
                {
                    // A text column becomes nvarchar(max) only when some value exceeds 4000
                    // characters, and nvarchar(4000) otherwise, judged from the data rather than a
                    // declared type.
                    bool max = set.Rows.Any(r => Convert.ToString(r[c], CultureInfo.InvariantCulture).Length > 4000);
                    kinds[c] = max ? 'm' : 's';
                    ms.WriteByte(0xE7);
                    U16(max ? 0xFFFF : 8000);
                    ms.Write(collation);
                }
                ms.Write(BVarChar(set.Names[c]));
            }
            foreach (object[] row in set.Rows)
            {
                ms.WriteByte(0xD1);
                for (int c = 0; c < n; c++)
                    Value(kinds[c], scales[c], row[c]);
            }
        }

        private void Value(char kind, int scale, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (kind)
            {
                case 'i':
                    ms.WriteByte((byte)(isNull ? 0 : 4));
                    if (!isNull) ms.Write(BitConverter.GetBytes(Convert.ToInt32(v)));
                    break;
                case 'f':
                    ms.WriteByte((byte)(isNull ? 0 : 8));
                    if (!isNull) ms.Write(BitConverter.GetBytes(Convert.ToDouble(v)));
                    break;
                case 'b':
                    ms.WriteByte((byte)(isNull ? 0 : 1));
                    if (!isNull) ms.WriteByte((byte)((bool)v ? 1 : 0));
                    break;
                case 'd':
                    ms.WriteByte((byte)(isNull ? 0 : 17));
                    if (isNull) break;
                    decimal d = (decimal)v;
                    var magnitude = BigInteger.Abs(new BigInteger(decimal.Round(d * (decimal)Math.Pow(10, scale), 0)));
                    ms.WriteByte((byte)(d < 0 ? 0 : 1));
                    var bytes = new byte[16];
                    magnitude.ToByteArray(true).CopyTo(bytes, 0);
                    ms.Write(bytes);
                    break;
                case 't':
                    ms.WriteByte((byte)(isNull ? 0 : 8));
                    if (isNull) break;
                    DateTime t = (DateTime)v;
                    ms.Write(BitConverter.GetBytes((t.Date - new DateTime(1900, 1, 1)).Days));
                    ms.Write(BitConverter.GetBytes((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3)));
                    break;
                case 's':
                    if (isNull) { U16(0xFFFF); break; }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    U16(text.Length);
                    ms.Write(text);
                    break;
                default:
                    if (isNull) { ms.Write(BitConverter.GetBytes(ulong.MaxValue)); break; }
                    byte[] data = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    ms.Write(BitConverter.GetBytes((ulong)data.Length));
                    if (data.Length > 0)
                    {
                        ms.Write(BitConverter.GetBytes(data.Length));
                        ms.Write(data);
                    }
                    ms.Write(BitConverter.GetBytes(0));
                    break;
            }
        }
    }

    public class RpcParameter
    {
        public string Name;
        public string Value;
    }

    /// <summary>Reads an RPC request: the procedure, then each parameter as text (null for
    /// NULL), which PostgreSQL then converts by context.</summary>
    public class RpcReader
    {
        private readonly byte[] d;
        private int p;

        public RpcReader(byte[] data, int pos)
        {
            d = data;
            p = pos;
        }

        private int U8() => d[p++];
        private int U16() { int v = BitConverter.ToUInt16(d, p); p += 2; return v; }

        private string Unicode(int chars)
        {
            string s = Encoding.Unicode.GetString(d, p, chars * 2);
            p += chars * 2;
            return s;
        }

        public string ProcedureName()
        {
            int length = U16();
            // Of the numbered system procedures only number 10 gets a name; any other gives
            // unknown, where SQL Server runs each of them.
            string name = length == 0xFFFF ? (U16() == 10 ? "sp_executesql" : "unknown") : Unicode(length);
            U16();
            return name;
        }

        public List<RpcParameter> Parameters()
        {
            var list = new List<RpcParameter>();
            while (p < d.Length && d[p] != 0xFF && d[p] != 0xFE)
            {
                var parameter = new RpcParameter { Name = Unicode(U8()) };
                U8();
                parameter.Value = ReadValue();
                list.Add(parameter);
            }
            return list;
        }

        private string ReadValue()
        {
            byte type = (byte)U8();
            switch (type)
            {
                case 0x26: case 0x6D: case 0x68: case 0x6F:
                {
                    U8();
                    int len = U8();
                    if (len == 0) return null;
                    var bytes = d.Skip(p).Take(len).ToArray();
                    p += len;
                    if (type == 0x6D) return (len == 8 ? BitConverter.ToDouble(bytes) : BitConverter.ToSingle(bytes)).ToString("R", CultureInfo.InvariantCulture);
                    if (type == 0x6F)
                    {
                        var date = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0));
                        date = len == 8 ? date.AddMilliseconds(BitConverter.ToUInt32(bytes, 4) / 0.3) : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(bytes, 0)).AddMinutes(BitConverter.ToUInt16(bytes, 2));
                        return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    }
                    long v = len == 1 ? bytes[0] : len == 2 ? BitConverter.ToInt16(bytes) : len == 4 ? BitConverter.ToInt32(bytes) : BitConverter.ToInt64(bytes);
                    return v.ToString(CultureInfo.InvariantCulture);
                }
                case 0x6A: case 0x6C:
                {
                    U8();
                    U8();
                    int scale = U8();
                    int len = U8();
                    if (len == 0) return null;
                    bool positive = d[p] == 1;
                    var magnitude = new BigInteger(d.Skip(p + 1).Take(len - 1).ToArray(), true);
                    p += len;
                    string digits = magnitude.ToString().PadLeft(scale + 1, '0');
                    string text = scale == 0 ? digits : digits.Substring(0, digits.Length - scale) + "." + digits.Substring(digits.Length - scale);
                    return positive ? text : "-" + text;
                }
                default:
                {
                    int max = U16();
                    if (type == 0xE7 || type == 0xA7 || type == 0xEF || type == 0xAF)
                        p += 5;
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        long total = BitConverter.ToInt64(d, p);
                        p += 8;
                        if (total == -1) return null;
                        var buffer = new MemoryStream();
                        int chunk;
                        while ((chunk = BitConverter.ToInt32(d, p)) != 0)
                        {
                            buffer.Write(d, p + 4, chunk);
                            p += 4 + chunk;
                        }
                        p += 4;
                        data = buffer.ToArray();
                    }
                    else
                    {
                        int len = U16();
                        if (len == 0xFFFF) return null;
                        data = d.Skip(p).Take(len).ToArray();
                        p += len;
                    }
                    if (type == 0xE7 || type == 0xEF) return Encoding.Unicode.GetString(data);
                    // Varchar bytes are read as Latin-1 whatever the skipped collation says; SQL
                    // Server decodes them by the collation's code page.
                    if (type == 0xA7 || type == 0xAF) return Encoding.Latin1.GetString(data);
                    return "\\x" + Convert.ToHexString(data);
                }
            }
        }
    }
}
