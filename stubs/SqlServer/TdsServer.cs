// Stand-in for Microsoft SQL Server, which can't be had here. It speaks just enough of the TDS
// protocol (MS-TDS) for System.Data.SqlClient, and of the SQL Server Resolution Protocol (MS-SQLR)
// on UDP 1434, and keeps its data in memory (SqlEngine). Not a database server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private const int PacketSize = 4096;
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly string user;
        private readonly string password;
        private TcpListener listener;
        private UdpClient browser;
        private long transactionId;

        public TdsServer(string user, string password, IEnumerable<string> databases)
        {
            this.user = user;
            this.password = password ?? string.Empty;
            this.Engine = new SqlEngine(databases);
        }

        public SqlEngine Engine { get; private set; }

        public int Port { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1: TCP on the port (0 for a free one), and UDP 1434 when browser is set.
        /// </summary>
        public void Start(int port, bool browser)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            StartThread(() =>
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    StartThread(() => Serve(client));
                }
            });
            if (browser)
            {
                this.browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
                StartThread(AnswerBrowser);
            }
        }

        public void Stop()
        {
            this.listener.Stop();
            if (this.browser != null)
            {
                this.browser.Close();
            }
        }

        private static void StartThread(ThreadStart start)
        {
            new Thread(() =>
            {
                try
                {
                    start();
                }
                catch (Exception)
                {
                    // The listener or the client went away.
                }
            }) { IsBackground = true }.Start();
        }

        #region "Resolution Protocol"
        private void AnswerBrowser()
        {
            while (true)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = this.browser.Receive(ref remote);
                // CLNT_BCAST_EX, CLNT_UCAST_EX and CLNT_UCAST_INST get the one instance.
                if (request.Length > 0 && request[0] >= 0x02 && request[0] <= 0x04)
                {
                    // The reply names a fixed server, instance and version beside this listener's
                    // port, and ignores any instance name in a request, unlike SQL Server Browser,
                    // which reports the machine's own instances.
                    byte[] text = Encoding.ASCII.GetBytes("ServerName;localhost;InstanceName;MSSQLSERVER;IsClustered;No;Version;15.0.2000.5;tcp;" + this.Port + ";;");
                    byte[] response = new byte[text.Length + 3];
                    response[0] = 0x05;
                    response[1] = (byte)text.Length;
                    response[2] = (byte)(text.Length >> 8);
                    text.CopyTo(response, 3);
                    this.browser.Send(response, response.Length, remote);
                }
            }
        }
        #endregion

        #region "Session"
        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                SqlEngine.Session session = null;
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream output = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(output, Encoding.Unicode);
                    BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    try
                    {
                        switch (type)
                        {
                            case 0x12:
                                WritePrelogin(writer);
                                break;
                            case 0x10:
                                session = Login(reader, writer);
                                break;
                            case 0x01:
                                SkipHeaders(reader);
                                Run(session, Encoding.Unicode.GetString(reader.ReadBytes(message.Length)), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), writer);
                                break;
                            case 0x03:
                                SkipHeaders(reader);
                                RunProcedure(session, reader, writer);
                                break;
                            case 0x0E:
                                SkipHeaders(reader);
                                ManageTransaction(session, reader.ReadUInt16(), writer);
                                break;
                            default:
                                // Any other packet type is not carried out and gets only a DONE
                                // with the attention bit, where SQL Server would act on it, a bulk
                                // load for example.
                                WriteDone(writer, 0x0020, 0);
                                break;
                        }
                    }
                    catch (SqlEngine.SqlError error)
                    {
                        WriteError(writer, error.Number, error.Class, error.Message);
                        WriteDone(writer, 0x0002, 0);
                    }
                    Send(stream, output.ToArray());
                    if (session == null && type == 0x10)
                    {
                        return;
                    }
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Sends a tabular result, split into packets; the last one carries END OF MESSAGE.
        /// </summary>
        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length >= data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = 1;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private static void SkipHeaders(BinaryReader reader)
        {
            // ALL_HEADERS: its total length counts its own four bytes.
            reader.ReadBytes(reader.ReadInt32() - 4);
        }
        #endregion

        #region "Login"
        private static void WritePrelogin(BinaryWriter writer)
        {
            // VERSION, ENCRYPTION (NOT_SUP: no TLS), INSTOPT, THREADID, MARS, then the terminator.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                writer.Write((byte)i);
                writer.Write(BigEndian(offset));
                writer.Write(BigEndian(options[i].Length));
                offset += options[i].Length;
            }
            writer.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                writer.Write(option);
            }
        }

        private SqlEngine.Session Login(BinaryReader reader, BinaryWriter writer)
        {
            byte[] login = reader.ReadBytes(1 << 16);
            string loginname = LoginText(login, 40, false);
            string loginpassword = LoginText(login, 44, true);
            string database = LoginText(login, 68, false);
            // Only the one SQL login given to the constructor is accepted, compared as exact
            // strings; there is no Windows authentication.
            if (loginname != this.user || loginpassword != this.password)
            {
                throw new SqlEngine.SqlError(18456, 14, "Login failed for user '" + loginname + "'.");
            }
            // An empty database name opens master, where SQL Server would use the login's default
            // database.
            SqlEngine.Session session = this.Engine.Open(string.IsNullOrEmpty(database) ? "master" : database);
            if (session == null)
            {
                throw new SqlEngine.SqlError(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            }
            WriteEnvChange(writer, 1, BVarChar(session.Database), BVarChar("master"));
            // The packet size is always reported as 4096, whatever size the client asked for,
            // while SQL Server takes the client's request.
            WriteEnvChange(writer, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            byte[] newcollation = new byte[collation.Length + 1];
            newcollation[0] = (byte)collation.Length;
            collation.CopyTo(newcollation, 1);
            WriteEnvChange(writer, 7, newcollation, new byte[] { 0 });
            byte[] program = BVarChar("Microsoft SQL Server");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + program.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write(program);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(writer, 0, 0);
            return session;
        }

        /// <summary>
        /// A LOGIN7 text field from its offset and length in characters; the password is unscrambled.
        /// </summary>
        private static string LoginText(byte[] login, int field, bool scrambled)
        {
            int offset = BitConverter.ToUInt16(login, field);
            byte[] text = new byte[BitConverter.ToUInt16(login, field + 2) * 2];
            Array.Copy(login, offset, text, 0, text.Length);
            for (int i = 0; scrambled && i < text.Length; i++)
            {
                int value = text[i] ^ 0xA5;
                text[i] = (byte)(((value << 4) & 0xF0) | (value >> 4));
            }
            return Encoding.Unicode.GetString(text);
        }
        #endregion

        #region "Requests"
        private void Run(SqlEngine.Session session, string sql, Dictionary<string, object> parameters, BinaryWriter writer)
        {
            SqlEngine.Result result = this.Engine.Execute(session, sql, parameters);
            // Every column is described as nvarchar(4000) and each value is cut to 4000
            // characters, unlike SQL Server, which sends each column's own type, so a client reads
            // every non-null value back as a string.
            if (result.Columns != null)
            {
                writer.Write((byte)0x81);
                writer.Write((ushort)result.Columns.Count);
                foreach (string column in result.Columns)
                {
                    writer.Write(0);
                    writer.Write((ushort)0x0001);
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)8000);
                    writer.Write(collation);
                    writer.Write(BVarChar(column));
                }
                foreach (string[] row in result.Rows)
                {
                    writer.Write((byte)0xD1);
                    foreach (string value in row)
                    {
                        if (value == null)
                        {
                            writer.Write((ushort)0xFFFF);
                        }
                        else
                        {
                            byte[] text = Encoding.Unicode.GetBytes(value.Length > 4000 ? value.Substring(0, 4000) : value);
                            writer.Write((ushort)text.Length);
                            writer.Write(text);
                        }
                    }
                }
            }
            WriteDone(writer, result.Count >= 0 ? 0x0010 : 0, Math.Max(result.Count, 0));
        }

        /// <summary>
        /// An RPC request: sp_executesql with its statement, its parameter list and the values.
        /// </summary>
        private void RunProcedure(SqlEngine.Session session, BinaryReader reader, BinaryWriter writer)
        {
            // The procedure name or ID is skipped, so every RPC is run as sp_executesql with
            // values[0] as the statement; the declaration list in values[1] is dropped and the
            // parameters keep no SQL types.
            ushort namelength = reader.ReadUInt16();
            if (namelength == 0xFFFF)
            {
                reader.ReadUInt16();
            }
            else
            {
                reader.ReadBytes(namelength * 2);
            }
            reader.ReadUInt16();
            List<object> values = new List<object>();
            List<string> names = new List<string>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                names.Add(Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2)));
                reader.ReadByte();
                values.Add(ReadValue(reader));
            }
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < values.Count; i++)
            {
                parameters[names[i]] = values[i];
            }
            Run(session, (string)values[0], parameters, writer);
        }

        /// <summary>
        /// A parameter's TYPE_INFO and value, for the types that SqlClient sends for int, bit, float,
        /// decimal, DateTime and string values.
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                    reader.ReadByte();
                    byte length = reader.ReadByte();
                    byte[] data = reader.ReadBytes(length);
                    if (length == 0)
                    {
                        return null;
                    }
                    if (type == 0x6D)
                    {
                        return length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                    }
                    if (type == 0x6F)
                    {
                        return length == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) * 10 / 3.0));
                    }
                    long number = 0;
                    for (int i = length - 1; i >= 0; i--)
                    {
                        number = (number << 8) | data[i];
                    }
                    return length == 1 ? number : length == 2 ? (short)number : length == 4 ? (object)(int)number : number;
                case 0x6A:
                case 0x6C:
                    reader.ReadByte();
                    reader.ReadByte();
                    byte scale = reader.ReadByte();
                    byte size = reader.ReadByte();
                    if (size == 0)
                    {
                        return null;
                    }
                    bool positive = reader.ReadByte() == 1;
                    byte[] magnitude = reader.ReadBytes(size - 1);
                    decimal value = 0;
                    for (int i = magnitude.Length - 1; i >= 0; i--)
                    {
                        value = value * 256 + magnitude[i];
                    }
                    value = value / (decimal)Math.Pow(10, scale);
                    return positive ? value : -value;
                case 0xE7:
                case 0xA7:
                case 0xEF:
                case 0xAF:
                    Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252);
                    ushort maximum = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (maximum != 0xFFFF)
                    {
                        ushort textlength = reader.ReadUInt16();
                        return textlength == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(textlength));
                    }
                    // PLP: the total length, then chunks ended by one of length 0.
                    if (reader.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    MemoryStream text = new MemoryStream();
                    for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                    {
                        text.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
                    }
                    return encoding.GetString(text.ToArray());
                default:
                    // Parameter types other than those above fail here with error 8016, which SQL
                    // Server would accept.
                    throw new SqlEngine.SqlError(8016, 16, "The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        /// <summary>
        /// Begin (5), commit (7) and rollback (8), each answered with its ENVCHANGE.
        /// </summary>
        private void ManageTransaction(SqlEngine.Session session, ushort request, BinaryWriter writer)
        {
            byte[] none = { 0 };
            byte[] descriptor = new byte[9];
            descriptor[0] = 8;
            if (request == 5)
            {
                BitConverter.GetBytes(Interlocked.Increment(ref this.transactionId)).CopyTo(descriptor, 1);
                session.Transaction = descriptor;
                this.Engine.Begin(session);
                WriteEnvChange(writer, 8, descriptor, none);
            }
            else if (request == 7 || request == 8)
            {
                this.Engine.End(session, request == 7);
                WriteEnvChange(writer, (byte)(request == 7 ? 9 : 10), none, session.Transaction ?? descriptor);
                session.Transaction = null;
            }
            // Any other request, a save point for example, gets only this DONE and changes
            // nothing, unlike SQL Server.
            WriteDone(writer, 0, 0);
        }
        #endregion

        #region "Tokens"
        private static void WriteEnvChange(BinaryWriter writer, byte type, byte[] newvalue, byte[] oldvalue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + newvalue.Length + oldvalue.Length));
            writer.Write(type);
            writer.Write(newvalue);
            writer.Write(oldvalue);
        }

        private static void WriteError(BinaryWriter writer, int number, byte errorclass, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = BVarChar("localhost");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(errorclass);
            writer.Write((ushort)message.Length);
            writer.Write(text);
            writer.Write(server);
            writer.Write((byte)0);
            writer.Write(1);
        }

        private static void WriteDone(BinaryWriter writer, int status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        private static byte[] BVarChar(string text)
        {
            byte[] value = new byte[text.Length * 2 + 1];
            value[0] = (byte)text.Length;
            Encoding.Unicode.GetBytes(text).CopyTo(value, 1);
            return value;
        }

        private static byte[] BigEndian(int value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }
        #endregion
    }
}
