// Stand-in for Microsoft SQL Server, which cannot be had here. A small TDS server on 127.0.0.1
// that keeps each database as a SQLite file (<name>.db) in its data folder and runs the SQL
// through System.Data.SQLite. It knows only what the library and its callers send: PRELOGIN
// without encryption, LOGIN7 without a password check (refused for a database that does not
// exist; master is an empty one), SQL batches, sp_executesql, sys.databases,
// CREATE DATABASE, IF [NOT] EXISTS, SET DATEFORMAT and @@IDENTITY.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class Server
    {
        private readonly TcpListener _listener;

        public string Folder { get; private set; }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public Server(int port, string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + ", data in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    internal class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly Server _server;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private int _packetSize = 4096;
        private string _database = "";

        public Session(Server server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            using (_client)
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Receive(out type)) != null)
                    {
                        try
                        {
                            if (type == 0x12)
                                Send(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 12, 0, 0, 0, 0, 0, 0x02 });
                            else if (type == 0x10)
                                Login(message);
                            else if (type == 0x01)
                            {
                                int headers = BitConverter.ToInt32(message, 0);
                                Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>());
                            }
                            else if (type == 0x03)
                                Rpc(message);
                        }
                        catch (Exception e) when (!(e is IOException))
                        {
                            MemoryStream tokens = new MemoryStream();
                            Error(new BinaryWriter(tokens, Encoding.Unicode), e.Message);
                            Send(tokens.ToArray());
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private byte[] Receive(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(header))
                    return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(payload))
                    return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int done = 0, n; done < buffer.Length; done += n)
                if ((n = _stream.Read(buffer, done, buffer.Length - done)) == 0)
                    return false;
            return true;
        }

        private void Send(byte[] tokens)
        {
            int chunk = _packetSize - 8, id = 1;
            for (int at = 0; at == 0 || at < tokens.Length; at += chunk, id++)
            {
                int length = Math.Min(chunk, tokens.Length - at);
                bool last = at + length >= tokens.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = (byte)id;
                Buffer.BlockCopy(tokens, at, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
            }
        }

        private void Login(byte[] login)
        {
            int size = BitConverter.ToInt32(login, 8);
            _database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            if (_database != "" && !_database.Equals("master", StringComparison.OrdinalIgnoreCase) && !File.Exists(DatabaseFile(_database)))
                throw new InvalidOperationException("Cannot open database \"" + _database + "\" requested by the login. The login failed.");
            MemoryStream tokens = new MemoryStream();
            BinaryWriter w = new BinaryWriter(tokens, Encoding.Unicode);
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Collation);
            w.Write((byte)0);
            if (size >= 512)
            {
                string newSize = size.ToString(CultureInfo.InvariantCulture), oldSize = _packetSize.ToString(CultureInfo.InvariantCulture);
                w.Write((byte)0xE3);
                w.Write((ushort)(3 + 2 * (newSize.Length + oldSize.Length)));
                w.Write((byte)4);
                BVarChar(w, newSize);
                BVarChar(w, oldSize);
            }
            const string name = "SqlServer stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * name.Length));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(w, name);
            w.Write(new byte[] { 12, 0, 0, 0 });
            Done(w, 0, 0, 0);
            Send(tokens.ToArray());
            if (size >= 512)
                _packetSize = size;
        }

        private void Rpc(byte[] rpc)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(rpc), Encoding.Unicode);
            r.ReadBytes(r.ReadInt32() - 4);
            // Procedures sent by name, or by any ID but 10, are refused here, while SQL Server
            // runs any stored procedure either way.
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
                throw new NotSupportedException("Only sp_executesql is served");
            r.ReadUInt16();
            // sp_executesql takes @stmt, then @params (the declarations), then the parameters.
            string statement = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; r.BaseStream.Position < rpc.Length; index++)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                object value = ReadValue(r);
                if (index == 0)
                    statement = (string)value;
                else if (index >= 2)
                    parameters[name] = value;
            }
            Execute(statement, parameters);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x26)
            {
                r.ReadByte();
                switch (r.ReadByte())
                {
                    case 0: return DBNull.Value;
                    case 1: return (long)r.ReadByte();
                    case 2: return (long)r.ReadInt16();
                    case 4: return (long)r.ReadInt32();
                    default: return r.ReadInt64();
                }
            }
            // Only integer, Unicode text and binary parameters are read and any other throws,
            // where SQL Server takes all its parameter types, such as dates and decimals.
            if (type != 0xE7 && type != 0xA5)
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served");
            ushort max = r.ReadUInt16();
            if (type == 0xE7)
                r.ReadBytes(5);
            byte[] data;
            if (max == 0xFFFF)
            {
                if (r.ReadUInt64() == ulong.MaxValue)
                    return DBNull.Value;
                MemoryStream plp = new MemoryStream();
                for (int chunk; (chunk = r.ReadInt32()) != 0;)
                    plp.Write(r.ReadBytes(chunk), 0, chunk);
                data = plp.ToArray();
            }
            else
            {
                ushort length = r.ReadUInt16();
                if (length == 0xFFFF)
                    return DBNull.Value;
                data = r.ReadBytes(length);
            }
            return type == 0xE7 ? (object)Encoding.Unicode.GetString(data) : data;
        }

        private void Execute(string sql, Dictionary<string, object> parameters)
        {
            MemoryStream tokens = new MemoryStream();
            BinaryWriter w = new BinaryWriter(tokens, Encoding.Unicode);
            try
            {
                string path = DatabaseFile(_database);
                // Each batch opens its own SQLite connection, so temp tables and connection state
                // end with the batch, whereas SQL Server keeps them for the session.
                using (SQLiteConnection db = new SQLiteConnection("Data Source=" + (_database != "" && File.Exists(path) ? path : ":memory:")))
                {
                    db.Open();
                    sql = Regex.Replace(sql, @"\s+SELECT\s+@@IDENTITY", ";SELECT @@IDENTITY", I);
                    foreach (string statement in Split(sql))
                        Run(db, statement.Trim(), parameters, w);
                }
                Done(w, 0, 0, 0);
            }
            catch (Exception e)
            {
                Error(w, e.Message);
            }
            Send(tokens.ToArray());
        }

        /// <summary>
        /// Every failure goes out as error 50000, state 1, class 16 carrying the exception's
        /// message, where SQL Server sends each error's own number, state and class.
        /// </summary>
        private static void Error(BinaryWriter w, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * message.Length));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(message.ToCharArray());
            w.Write((short)0);
            w.Write(1);
            Done(w, 0x02, 0, 0);
        }

        private void Run(SQLiteConnection db, string statement, Dictionary<string, object> parameters, BinaryWriter w)
        {
            statement = Regex.Replace(statement, @"^SET\s+DATEFORMAT\s+\w+\s*", "", I);
            if (statement == "")
                return;
            // Anything after the name, such as file or collation options, makes this not match,
            // and the statement goes to SQLite as written.
            Match m = Regex.Match(statement, @"^CREATE\s+DATABASE\s+\[?(\w+)\]?$", I);
            if (m.Success)
            {
                using (SQLiteConnection created = new SQLiteConnection("Data Source=" + DatabaseFile(m.Groups[1].Value)))
                    created.Open();
                Done(w, 0x01, 0, 0);
                return;
            }
            // Only the one statement after the parentheses is guarded; an ELSE is not recognised,
            // unlike in SQL Server.
            m = Regex.Match(statement, @"^IF\s+(NOT\s+)?EXISTS\s*\(", I);
            if (m.Success)
            {
                int end = m.Length;
                for (int depth = 1; depth > 0; end++)
                    depth += statement[end] == '(' ? 1 : statement[end] == ')' ? -1 : 0;
                bool found;
                using (SQLiteCommand select = Command(db, statement.Substring(m.Length, end - 1 - m.Length), parameters))
                using (SQLiteDataReader reader = select.ExecuteReader())
                    found = reader.Read();
                if (found != m.Groups[1].Success)
                    Run(db, statement.Substring(end).Trim(), parameters, w);
                return;
            }
            using (SQLiteCommand command = Command(db, statement, parameters))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                if (reader.FieldCount > 0)
                    Done(w, 0x11, 0xC1, WriteResult(reader, w));
                else if (Regex.IsMatch(statement, @"^(INSERT|UPDATE|DELETE)\b", I))
                    Done(w, 0x11, 0xC3, reader.RecordsAffected);
                else
                    Done(w, 0x01, 0, 0);
            }
        }

        private SQLiteCommand Command(SQLiteConnection db, string statement, Dictionary<string, object> parameters)
        {
            // SQLite keeps last_insert_rowid() per connection, so in a later batch it gives 0,
            // while SQL Server keeps @@IDENTITY for the session.
            statement = Regex.Replace(statement, "@@IDENTITY", "last_insert_rowid()", I);
            statement = Regex.Replace(statement, @"\(\s*max\s*\)", "", I);
            // Seed and step are dropped: declared PRIMARY KEY, the column becomes SQLite's rowid,
            // which usually gives a new row one more than the largest key, whatever seed and step
            // SQL Server would apply.
            statement = Regex.Replace(statement, @"\bINT\s+IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?", "INTEGER", I);
            if (Regex.IsMatch(statement, @"sys\.databases", I))
            {
                // Here sys.databases has only database_id and name, numbered in file order on each
                // query, and lists master only when master.db exists, unlike SQL Server.
                using (SQLiteCommand list = new SQLiteCommand("CREATE TEMP TABLE IF NOT EXISTS sysdatabases (database_id INTEGER, name TEXT COLLATE NOCASE); DELETE FROM sysdatabases;", db))
                    list.ExecuteNonQuery();
                int id = 0;
                foreach (string file in Directory.GetFiles(_server.Folder, "*.db"))
                    using (SQLiteCommand add = new SQLiteCommand("INSERT INTO sysdatabases VALUES (@id, @name)", db))
                    {
                        add.Parameters.AddWithValue("@id", ++id);
                        add.Parameters.AddWithValue("@name", Path.GetFileNameWithoutExtension(file));
                        add.ExecuteNonQuery();
                    }
                statement = Regex.Replace(statement, @"sys\.databases", "sysdatabases", I);
            }
            SQLiteCommand command = new SQLiteCommand(statement, db);
            foreach (KeyValuePair<string, object> parameter in parameters)
                if (statement.IndexOf(parameter.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            return command;
        }

        private static long WriteResult(SQLiteDataReader reader, BinaryWriter w)
        {
            int count = reader.FieldCount;
            List<object[]> rows = new List<object[]>();
            byte[] kinds = new byte[count];
            while (reader.Read())
            {
                object[] row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
                // Each column's type comes from its first non-null value rather than its declared
                // type: integers go out as 8-byte integers, other numbers, decimals included, as
                // 8-byte floats, and an all-null column as Unicode text, unlike SQL Server's
                // declared types.
                for (int c = 0; c < count; c++)
                    if (kinds[c] == 0 && row[c] != DBNull.Value)
                        kinds[c] = Kind(row[c]);
            }
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int c = 0; c < count; c++)
            {
                if (kinds[c] == 0)
                    kinds[c] = 0xE7;
                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write(kinds[c]);
                if (kinds[c] == 0x26 || kinds[c] == 0x6D)
                    w.Write((byte)8);
                else
                    w.Write((ushort)0xFFFF);
                if (kinds[c] == 0xE7)
                    w.Write(Collation);
                BVarChar(w, reader.GetName(c));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < count; c++)
                {
                    object value = row[c];
                    bool isNull = value == DBNull.Value;
                    if (kinds[c] == 0x26 || kinds[c] == 0x6D)
                    {
                        w.Write((byte)(isNull ? 0 : 8));
                        if (!isNull && kinds[c] == 0x26)
                            w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                        else if (!isNull)
                            w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    }
                    else if (isNull)
                        w.Write(ulong.MaxValue);
                    else
                    {
                        byte[] data = kinds[c] == 0xA5 ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ulong)data.Length);
                        if (data.Length > 0)
                        {
                            w.Write(data.Length);
                            w.Write(data);
                        }
                        w.Write(0);
                    }
                }
            }
            return rows.Count;
        }

        private static byte Kind(object value)
        {
            if (value is byte[])
                return 0xA5;
            TypeCode code = Type.GetTypeCode(value.GetType());
            if (code >= TypeCode.Boolean && code <= TypeCode.UInt64)
                return 0x26;
            return code >= TypeCode.Single && code <= TypeCode.Decimal ? (byte)0x6D : (byte)0xE7;
        }

        /// <summary>
        /// Splits at every semicolon outside single quotes rather than by parsing T-SQL, so a
        /// semicolon inside a bracketed name or a comment splits too.
        /// </summary>
        private static IEnumerable<string> Split(string sql)
        {
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                    quoted = !quoted;
                else if (sql[i] == ';' && !quoted)
                {
                    yield return sql.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return sql.Substring(start);
        }

        private string DatabaseFile(string name)
        {
            return Path.Combine(_server.Folder, name + ".db");
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(text.ToCharArray());
        }

        private static void Done(BinaryWriter w, ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }
    }
}
