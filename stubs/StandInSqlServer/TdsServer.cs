// Part of the stand-in SQL Server (see Program.cs): the TDS side. Answers PRELOGIN without encryption, signs
// in SQL logins from LOGIN7, and hands SQL batches and RPC requests to the SqlEngine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInSqlServer
{
    public class TdsServer : IDisposable
    {
        const int PacketSize = 4096;
        readonly SqlEngine engine;
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Session ids start at 51 and only count up, one per connection, and are never given out
        /// again, unlike SQL Server, which reuses the ids of closed sessions.
        /// </summary>
        int nextSpid = 51;

        public TdsServer(SqlEngine engine, int port)
        {
            this.engine = engine;
            // Listens on loopback only, where SQL Server listens on the addresses it is configured
            // for.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                foreach (TcpClient c in clients)
                    c.Close();
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        void Serve(TcpClient client)
        {
            Session session = new Session { Spid = Interlocked.Increment(ref nextSpid) - 1 };
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte type, status;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type, out status)) != null)
                    {
                        TdsWriter response = new TdsWriter();
                        if (type == 0x12)
                            response.PreLoginResponse();
                        else if (type == 0x10)
                        {
                            if (!Login(session, message, response))
                            {
                                Send(stream, session, response);
                                return;
                            }
                        }
                        else if (session.Login == null)
                            return;
                        else if (type == 0x06)
                            response.Done(0xFD, 0x20, 0);
                        else
                        {
                            if ((status & 0x18) != 0)
                            {
                                // A connection reset here only restores the login's first
                                // database; SQL Server also clears the rest of the session's
                                // state, such as SET options and temporary tables.
                                session.Database = session.InitialDatabase;
                                response.ResetConnectionAck();
                            }
                            int pos = (int)BitConverter.ToUInt32(message, 0);
                            if (type == 0x01)
                                engine.ExecuteBatch(session, Encoding.Unicode.GetString(message, pos, message.Length - pos), response);
                            else if (type == 0x03)
                                ExecuteRpc(session, message, pos, response);
                            else
                                return;
                        }
                        Send(stream, session, response);
                    }
                }
            }
            catch (Exception e)
            {
                engine.Log(session, "connection closed: " + e.Message);
            }
            finally
            {
                lock (clients)
                    clients.Remove(client);
            }
        }

        bool Login(Session session, byte[] m, TdsWriter response)
        {
            Func<int, string> field = at =>
                Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), 2 * BitConverter.ToUInt16(m, at + 2));
            string user = field(40), database = field(68);
            byte[] password = new byte[2 * BitConverter.ToUInt16(m, 46)];
            Array.Copy(m, BitConverter.ToUInt16(m, 44), password, 0, password.Length);
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)((b << 4) | (b >> 4));
            }
            bool integrated = (m[25] & 0x80) != 0;
            try
            {
                session.Database = engine.SignIn(session, integrated, user, Encoding.Unicode.GetString(password), database);
            }
            catch (SqlError e)
            {
                response.Error(e);
                response.Done(0xFD, 0x02, 0);
                return false;
            }
            session.Login = user;
            session.InitialDatabase = session.Database;
            response.EnvChange(1, session.Database, "master");
            response.CollationChange();
            // The packet size is fixed at 4096 whatever LOGIN7 asks for, unlike SQL Server, which
            // takes the size the client requests.
            response.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            response.LoginAck();
            response.Done(0xFD, 0, 0);
            return true;
        }

        /// <summary>
        /// Reads one RPC request: a procedure called by name with NVARCHAR parameters.
        /// </summary>
        void ExecuteRpc(Session session, byte[] m, int pos, TdsWriter response)
        {
            int nameLength = BitConverter.ToUInt16(m, pos);
            pos += 2;
            string procedure = nameLength == 0xFFFF ? "#" + BitConverter.ToUInt16(m, pos) : Encoding.Unicode.GetString(m, pos, 2 * nameLength);
            pos += nameLength == 0xFFFF ? 4 : 2 * nameLength + 2;
            List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>();
            while (pos < m.Length)
            {
                string name = Encoding.Unicode.GetString(m, pos + 1, 2 * m[pos]);
                pos += 2 * m[pos] + 2;
                byte type = m[pos];
                // Only NCHAR and NVARCHAR parameters of non-MAX length are read; any other type
                // fails the whole call with error 8009, while SQL Server accepts all its parameter
                // types.
                if (type != 0xE7 && type != 0xEF || BitConverter.ToUInt16(m, pos + 1) == 0xFFFF)
                {
                    engine.Log(session, "rpc " + procedure + ": parameter type 0x" + type.ToString("X2") + " is not supported");
                    response.Error(new SqlError(8009, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter " + name + ": data type 0x" + type.ToString("X2") + " is unknown."));
                    response.Done(0xFD, 0x02, 0);
                    return;
                }
                int length = BitConverter.ToUInt16(m, pos + 8);
                pos += 10;
                args.Add(new KeyValuePair<string, string>(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(m, pos, length)));
                pos += length == 0xFFFF ? 0 : length;
            }
            engine.ExecuteRpc(session, procedure, args, response);
        }

        static byte[] ReadMessage(Stream stream, out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            type = status = 0;
            do
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                status |= header[1];
                byte[] body = ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
                if (body == null)
                    return null;
                message.Write(body, 0, body.Length);
            } while ((status & 0x01) == 0);
            return message.ToArray();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;
            return buffer;
        }

        static void Send(Stream stream, Session session, TdsWriter response)
        {
            byte[] data = response.ToArray();
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), (byte)(session.Spid >> 8), (byte)session.Spid, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
            stream.Flush();
        }
    }

    /// <summary>
    /// Builds the tokens of one response message.
    /// </summary>
    public class TdsWriter
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter w;

        public TdsWriter()
        {
            w = new BinaryWriter(buffer);
        }

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }

        public void PreLoginResponse()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT and MARS; their data follows the 21-byte table.
            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                9, 0, 0x13, 0x88, 0, 0, 2, 0, 0 });
        }

        public void LoginAck()
        {
            Token(0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(t, "Microsoft SQL Server");
                t.Write(new byte[] { 9, 0, 0x13, 0x88 });
            });
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, t =>
            {
                t.Write(type);
                BVarChar(t, newValue);
                BVarChar(t, oldValue);
            });
        }

        public void CollationChange()
        {
            Token(0xE3, t =>
            {
                t.Write(new byte[] { 7, 5 });
                t.Write(Collation);
                t.Write((byte)0);
            });
        }

        public void ResetConnectionAck()
        {
            w.Write(new byte[] { 0xE3, 3, 0, 18, 0, 0 });
        }

        public void Error(SqlError e)
        {
            Token(0xAA, t =>
            {
                t.Write(e.Number);
                t.Write((byte)1);
                t.Write(e.Class);
                t.Write((ushort)e.Message.Length);
                t.Write(Encoding.Unicode.GetBytes(e.Message));
                BVarChar(t, Dns.GetHostName());
                BVarChar(t, e.Procedure ?? "");
                // The line number in an error is always 1 here, where SQL Server reports the line
                // that failed.
                t.Write(1);
            });
        }

        /// <summary>
        /// One nvarchar column, without a name, holding one row.
        /// </summary>
        public void Scalar(string value)
        {
            w.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0xE7, 0x58, 0x02 });
            w.Write(Collation);
            w.Write(new byte[] { 0, 0xD1 });
            w.Write((ushort)(2 * value.Length));
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        public void ReturnStatus(int value)
        {
            w.Write((byte)0x79);
            w.Write(value);
        }

        public void Done(byte token, ushort status, long rowCount)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rowCount);
        }

        void Token(byte type, Action<BinaryWriter> body)
        {
            MemoryStream content = new MemoryStream();
            body(new BinaryWriter(content, Encoding.Unicode));
            w.Write(type);
            w.Write((ushort)content.Length);
            w.Write(content.ToArray());
        }

        static void BVarChar(BinaryWriter t, string s)
        {
            t.Write((byte)s.Length);
            t.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
