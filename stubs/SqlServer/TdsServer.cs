// Stand-in for SQL Server, which can't run here: answers the TDS 7.4 requests of
// System.Data.SqlClient on 127.0.0.1 and hands the SQL to SqlEngine (SQLite).
// Start: mono SqlServer.exe PORT DATAFOLDER
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public class TdsServer
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly string folder;
        private SqlEngine engine;
        private string loginDb;
        private int packetSize = 4096;
        private long transaction;

        private TdsServer(TcpClient client, string folder)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.folder = folder;
        }

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            SqlEngine.CreateMaster(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TdsServer session = new TdsServer(listener.AcceptTcpClient(), args[1]);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        private void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = this.Read(out type)) != null)
                {
                    BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    if (type == 0x12)
                    {
                        // PRELOGIN: version 15.0.2000, no encryption, no MARS.
                        w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF });
                        w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
                    }
                    else if (type == 0x10)
                    {
                        this.Login(reader, w);
                    }
                    else if (type == 0x06)
                    {
                        Done(w, 0xFD, 0x20, 0);
                    }
                    else
                    {
                        this.Request(type, reader, w);
                    }
                    this.Send(reply.ToArray());
                }
            }
            catch (Exception)
            {
                // The client went away or sent what this stand-in can't read: only this session ends.
            }
            finally
            {
                if (this.engine != null)
                {
                    this.engine.Dispose();
                }
                this.client.Close();
            }
        }

        private void Login(BinaryReader r, BinaryWriter w)
        {
            // Only the packet size and the database are read from the login; the user name and
            // password are never checked, unlike SQL Server, which refuses a wrong login.
            r.BaseStream.Position = 8;
            this.packetSize = r.ReadInt32();
            r.BaseStream.Position = 68;
            int offset = r.ReadUInt16();
            int length = r.ReadUInt16();
            r.BaseStream.Position = offset;
            this.loginDb = new string(r.ReadChars(length));
            try
            {
                this.engine = new SqlEngine(this.folder, this.loginDb);
            }
            catch (SqlError)
            {
                Error(w, 4060, 11, "Cannot open database \"" + this.loginDb + "\" requested by the login. The login failed.");
                Done(w, 0xFD, 0x02, 0);
                return;
            }
            EnvChange(w, 1, this.engine.Database, "master");
            w.Write((byte)0xE3);
            w.Write((short)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Collation);
            w.Write((byte)0);
            byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((short)(10 + name.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
            w.Write(name);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            EnvChange(w, 4, this.packetSize.ToString(), "4096");
            Done(w, 0xFD, 0, 0);
        }

        /// <summary>SQL batch (1), RPC sp_executesql (3) or transaction manager request (14).</summary>
        private void Request(byte type, BinaryReader r, BinaryWriter w)
        {
            r.BaseStream.Position = r.ReadInt32();
            string database = this.engine.Database;
            List<Result> results = new List<Result>();
            int status = 0;
            try
            {
                if (type == 0x01)
                {
                    string sql = new string(r.ReadChars((int)(r.BaseStream.Length - r.BaseStream.Position) / 2));
                    results = this.engine.Execute(sql, new Dictionary<string, object>());
                }
                else if (type == 0x03)
                {
                    this.Rpc(r, results);
                }
                else
                {
                    this.Transaction(r.ReadUInt16(), w);
                }
            }
            catch (Exception e)
            {
                SqlError error = e as SqlError;
                Error(w, error != null ? error.Number : 50000, 16, e.Message.Replace("\r\n", " "));
                status = 0x02;
            }
            if (this.engine.Database != database)
            {
                EnvChange(w, 1, this.engine.Database, database);
            }
            foreach (Result result in results)
            {
                if (result.Columns.Count > 0)
                {
                    Rows(w, result);
                }
                Done(w, type == 0x03 ? 0xFF : 0xFD, 0x11, result.Affected);
            }
            if (type == 0x03)
            {
                w.Write((byte)0x79);
                w.Write(0);
            }
            Done(w, type == 0x03 ? 0xFE : 0xFD, status, 0);
        }

        private void Rpc(BinaryReader r, List<Result> results)
        {
            // Only sp_executesql is accepted; SQL Server would run any stored procedure called by
            // RPC.
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
            {
                throw new SqlError(2812, "Only sp_executesql can be called.");
            }
            r.ReadUInt16();
            // The statement, then the parameters' declarations, then the parameters.
            List<object> values = new List<object>();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                values.Add(ReadValue(r));
                if (values.Count > 2)
                {
                    parameters[name] = values[values.Count - 1];
                }
            }
            results.AddRange(this.engine.Execute((string)values[0], parameters));
        }

        /// <summary>
        /// Transaction descriptors come from a counter kept per session, and only begin, commit and
        /// rollback are served; any other transaction manager request, such as a save point, fails
        /// with error 8525.
        /// </summary>
        private void Transaction(int request, BinaryWriter w)
        {
            byte[] descriptor = BitConverter.GetBytes(this.transaction);
            if (request == 5)
            {
                this.engine.Begin();
                descriptor = BitConverter.GetBytes(++this.transaction);
                w.Write((byte)0xE3);
                w.Write((short)11);
                w.Write(new byte[] { 8, 8 });
                w.Write(descriptor);
                w.Write((byte)0);
                return;
            }
            if (request == 7)
            {
                this.engine.Commit();
            }
            else if (request == 8)
            {
                this.engine.Rollback();
            }
            else
            {
                throw new SqlError(8525, "Distributed transactions are not supported.");
            }
            w.Write((byte)0xE3);
            w.Write((short)11);
            w.Write(new byte[] { (byte)(request + 2), 0, 8 });
            w.Write(descriptor);
        }

        /// <summary>A parameter value of the types SqlClient sends for strings, whole numbers, bits and floats.</summary>
        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7 || type == 0xEF || type == 0xA7 || type == 0xAF)
            {
                int max = r.ReadUInt16();
                r.ReadBytes(5);
                byte[] data;
                if (max == 0xFFFF)
                {
                    if (r.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    MemoryStream plp = new MemoryStream();
                    for (int chunk; (chunk = r.ReadInt32()) != 0;)
                    {
                        plp.Write(r.ReadBytes(chunk), 0, chunk);
                    }
                    data = plp.ToArray();
                }
                else
                {
                    int length = r.ReadUInt16();
                    if (length == 0xFFFF)
                    {
                        return null;
                    }
                    data = r.ReadBytes(length);
                }
                // varchar and char data are decoded as UTF-8 here, while SQL Server reads them in
                // the code page of the collation.
                return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.UTF8).GetString(data);
            }
            if (type == 0x26 || type == 0x68 || type == 0x6D)
            {
                r.ReadByte();
                int length = r.ReadByte();
                byte[] data = r.ReadBytes(length);
                if (length == 0)
                {
                    return null;
                }
                if (type == 0x6D)
                {
                    return length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                }
                Array.Resize(ref data, 8);
                return BitConverter.ToInt64(data, 0);
            }
            // Dates, decimals, GUIDs, binary and other parameter types fail here, though SQL
            // Server accepts them.
            throw new SqlError(8016, "Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }

        /// <summary>A result set, every column as nvarchar(max).</summary>
        private static void Rows(BinaryWriter w, Result result)
        {
            // Because every column goes out as nvarchar(max), SqlDataReader gives each non-null
            // value as a string, with numbers formatted in the invariant culture, where SQL Server
            // would send each column's own type.
            w.Write((byte)0x81);
            w.Write((short)result.Columns.Count);
            foreach (string column in result.Columns)
            {
                w.Write(0);
                w.Write((short)1);
                w.Write((byte)0xE7);
                w.Write((ushort)0xFFFF);
                w.Write(Collation);
                w.Write((byte)column.Length);
                w.Write(column.ToCharArray());
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                foreach (object value in row)
                {
                    if (value == null)
                    {
                        w.Write(ulong.MaxValue);
                        continue;
                    }
                    byte[] data = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((long)data.Length);
                    if (data.Length > 0)
                    {
                        w.Write(data.Length);
                        w.Write(data);
                    }
                    w.Write(0);
                }
            }
        }

        private static void EnvChange(BinaryWriter w, byte type, string value, string old)
        {
            w.Write((byte)0xE3);
            w.Write((short)(3 + (2 * (value.Length + old.Length))));
            w.Write(type);
            w.Write((byte)value.Length);
            w.Write(value.ToCharArray());
            w.Write((byte)old.Length);
            w.Write(old.ToCharArray());
        }

        private static void Error(BinaryWriter w, int number, byte level, string message)
        {
            w.Write((byte)0xAA);
            w.Write((short)(4 + 1 + 1 + 2 + (2 * message.Length) + 1 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(level);
            w.Write((short)message.Length);
            w.Write(message.ToCharArray());
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(1);
        }

        private static void Done(BinaryWriter w, int token, int status, long count)
        {
            w.Write((byte)token);
            w.Write((short)status);
            w.Write((short)0);
            w.Write(count);
        }

        /// <summary>One whole message; a reset flag in its first packet takes the login's database back.</summary>
        private byte[] Read(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!this.ReadFully(header))
                {
                    return null;
                }
                // The reset flag only switches back to the login's database here; SQL Server's
                // connection reset also clears the rest of the session's state.
                if (message.Length == 0 && (header[1] & 0x08) != 0 && this.engine != null)
                {
                    this.engine.Use(this.loginDb);
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!this.ReadFully(body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = this.stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void Send(byte[] payload)
        {
            int size = this.packetSize - 8;
            for (int offset = 0, id = 1; offset < payload.Length || offset == 0; offset += size, id++)
            {
                int length = Math.Min(size, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                this.stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, (byte)id, 0 }, 0, 8);
                this.stream.Write(payload, offset, length);
                if (last)
                {
                    break;
                }
            }
        }
    }
}
