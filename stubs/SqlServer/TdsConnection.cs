// Stand-in for SQL Server: one client connection spoken in TDS 7.4 (with MARS), each request run
// in PostgreSQL through TSql and the results sent back as SQL Server types.
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace SqlServerStandIn
{
    public class TdsConnection
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        /// <summary>
        /// This size is fixed: whatever packet size the client asks for at login is ignored, and
        /// 4096 is always announced and used, where SQL Server honours the client's requested size.
        /// </summary>
        private const int PacketSize = 4096;
        private readonly Stream stream;
        private readonly TSql tsql;
        private bool mars;
        private readonly Dictionary<ushort, MemoryStream> messages = new Dictionary<ushort, MemoryStream>();
        private readonly Dictionary<ushort, uint> sent = new Dictionary<ushort, uint>();
        private readonly Dictionary<ushort, uint> received = new Dictionary<ushort, uint>();

        public TdsConnection(TcpClient client, TSql tsql)
        {
            stream = client.GetStream();
            this.tsql = tsql;
        }

        public void Run()
        {
            try
            {
                // PRELOGIN and LOGIN7 come as plain TDS, even when MARS is agreed.
                var (type, data) = ReadPlainMessage();
                SendPlain(PreloginReply(data));
                (type, data) = ReadPlainMessage();
                // The LOGIN7 message is not examined, so any user name and password is accepted,
                // unlike SQL Server, which checks the credentials. Every connection uses the same
                // PostgreSQL database, whatever database the login names.
                SendPlain(LoginReply());
                if (!mars)
                {
                    while (true)
                    {
                        (type, data) = ReadPlainMessage();
                        SendPlain(Handle(type, data));
                    }
                }
                while (true)
                    ReadSmp();
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        private (byte, byte[]) ReadPlainMessage()
        {
            var message = new MemoryStream();
            byte type;
            bool last;
            do
            {
                byte[] header = ReadExactly(8);
                type = header[0];
                last = (header[1] & 0x01) != 0;
                message.Write(ReadExactly(((header[2] << 8) | header[3]) - 8));
            } while (!last);
            return (type, message.ToArray());
        }

        /// <summary>One SMP packet: SYN, ACK and FIN need no answer; DATA carries a TDS packet.</summary>
        private void ReadSmp()
        {
            byte[] header = ReadExactly(16);
            byte flags = header[1];
            ushort session = BitConverter.ToUInt16(header, 2);
            int length = BitConverter.ToInt32(header, 4);
            uint seq = BitConverter.ToUInt32(header, 8);
            byte[] payload = ReadExactly(length - 16);
            if ((flags & 0x08) == 0)
                return;
            received[session] = seq;
            if (!messages.TryGetValue(session, out var message))
                messages[session] = message = new MemoryStream();
            message.Write(payload, 8, payload.Length - 8);
            if ((payload[1] & 0x01) == 0)
            {
                // The client sends no further than the window it was given: widen it.
                stream.Write(Smp(0x02, session, sent.TryGetValue(session, out var last) ? last : 0, new byte[0]));
                return;
            }
            messages.Remove(session);
            byte[] reply = Handle(payload[0], message.ToArray());
            foreach (byte[] packet in Packets(reply))
            {
                uint next = sent.TryGetValue(session, out var s) ? s + 1 : 1;
                sent[session] = next;
                stream.Write(Smp(0x08, session, next, packet));
            }
            stream.Flush();
        }

        /// <summary>An SMP packet; its window lets the client send 4 more on the session.</summary>
        private byte[] Smp(byte flags, ushort session, uint seq, byte[] packet)
        {
            var smp = new byte[16 + packet.Length];
            smp[0] = 0x53;
            smp[1] = flags;
            BitConverter.GetBytes(session).CopyTo(smp, 2);
            BitConverter.GetBytes(smp.Length).CopyTo(smp, 4);
            BitConverter.GetBytes(seq).CopyTo(smp, 8);
            BitConverter.GetBytes(received[session] + 4).CopyTo(smp, 12);
            packet.CopyTo(smp, 16);
            return smp;
        }

        private void SendPlain(byte[] reply)
        {
            foreach (byte[] packet in Packets(reply))
                stream.Write(packet);
            stream.Flush();
        }

        private static IEnumerable<byte[]> Packets(byte[] reply)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, reply.Length - offset);
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + size >= reply.Length ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = id++;
                Array.Copy(reply, offset, packet, 8, size);
                offset += size;
                yield return packet;
            } while (offset < reply.Length);
        }

        private byte[] PreloginReply(byte[] data)
        {
            // The client's options: token, offset and length (big-endian), ended by 0xFF.
            for (int i = 0; data[i] != 0xFF; i += 5)
            {
                if (data[i] == 0x04)
                    mars = data[(data[i + 1] << 8) | data[i + 2]] == 0x01;
            }
            var options = new (byte token, byte[] value)[]
            {
                (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, new byte[0]),
                (0x04, new byte[] { (byte)(mars ? 1 : 0) }),
            };
            var reply = new MemoryStream();
            int offset = options.Length * 5 + 1;
            foreach (var (token, value) in options)
            {
                reply.Write(new byte[] { token, (byte)(offset >> 8), (byte)offset, 0, (byte)value.Length });
                offset += value.Length;
            }
            reply.WriteByte(0xFF);
            foreach (var (_, value) in options)
                reply.Write(value);
            return reply.ToArray();
        }

        private byte[] LoginReply()
        {
            var w = new TokenWriter();
            w.EnvChange(1, w.BVarChar("Valvirel"), w.BVarChar("master"));
            w.EnvChange(7, Prefixed(Collation), new byte[] { 0 });
            w.EnvChange(4, w.BVarChar("4096"), w.BVarChar("4096"));
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.Write(w.BVarChar("Microsoft SQL Server"));
            ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Token(0xAD, ack.ToArray());
            w.Done(0xFD, 0, 0);
            return w.ToArray();
        }

        private static byte[] Prefixed(byte[] value) => new[] { (byte)value.Length }.Concat(value).ToArray();

        /// <summary>Runs one request (SQL batch or RPC) and builds the reply's tokens.</summary>
        private byte[] Handle(byte type, byte[] data)
        {
            var w = new TokenWriter();
            bool rpc = type == 0x03;
            if (type == 0x06)
            {
                w.Done(0xFD, 0x20, 0);
                return w.ToArray();
            }
            try
            {
                int pos = BitConverter.ToInt32(data, 0);
                BatchResult result;
                if (type == 0x01)
                {
                    result = tsql.Execute(Encoding.Unicode.GetString(data, pos, data.Length - pos), new Dictionary<string, string>());
                }
                else
                {
                    var reader = new RpcReader(data, pos);
                    string procedure = reader.ProcedureName();
                    var parameters = reader.Parameters();
                    if (procedure == "sp_executesql")
                    {
                        // The declaration string in the second argument is skipped, so declared
                        // parameter types are never applied, and every value reaches PostgreSQL as
                        // text.
                        string statement = parameters[0].Value;
                        var named = parameters.Skip(2).ToDictionary(p => p.Name.TrimStart('@'), p => p.Value);
                        result = tsql.Execute(statement, named);
                    }
                    else
                    {
                        result = tsql.Call(procedure, parameters.ToDictionary(p => p.Name.TrimStart('@'), p => p.Value));
                    }
                }
                foreach (var set in result.Sets)
                {
                    w.ResultSet(set, Collation);
                    w.Done(0xFD, 0x11, set.Rows.Count);
                }
                w.Done(rpc ? (byte)0xFE : (byte)0xFD, (ushort)(result.Sets.Count == 0 ? 0x10 : 0), result.Sets.Count == 0 ? result.RecordsAffected : 0);
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is InvalidOperationException || ex is FormatException)
            {
                // The message text comes from PostgreSQL or .NET, so a client sees their wording
                // rather than the message SQL Server would give for the same failure.
                w.Error(ex is PostgresException pg ? pg.MessageText : ex.Message);
                w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            }
            return w.ToArray();
        }
    }
}
