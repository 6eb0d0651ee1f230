// Stand-in for Microsoft SQL Server, for running and testing Quick Data Viewer; it is not SQL Server.
// It speaks just enough of SQL Server's wire protocol (TDS) on 127.0.0.1 for the program's
// System.Data.SqlClient calls (login, EXEC sp_databases, GetSchema("Tables") and GetSchema("Views"),
// SELECT * FROM [name]) and hands each query to SQLite, which does the real work. Each
// data/<Database>.sql is run into one in-memory SQLite database when it starts. Sign-in is not checked.
// Usage: dotnet run --project stubs/SqlServer [port, 1433] [data folder, data/]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Teltetia.QuickDataViewer.Stubs
{
    public static class Program
    {
        const byte NVarChar = 0xE7, IntN = 0x26, FltN = 0x6D, Done = 0xFD, DoneInProc = 0xFF, DoneProc = 0xFE;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly byte[] Version = { 11, 0, 0x0C, 0x38 };

        // SQLite has no INFORMATION_SCHEMA: these read the current database's sqlite_master instead.
        const string Tables = "(select @database as TABLE_CATALOG, 'dbo' as TABLE_SCHEMA, name as TABLE_NAME, case type when 'view' then 'VIEW' else 'BASE TABLE' end as TABLE_TYPE from sqlite_master where type in ('table', 'view') and name not like 'sqlite%')";
        const string Views = "(select @database as TABLE_CATALOG, 'dbo' as TABLE_SCHEMA, name as TABLE_NAME, 'NONE' as CHECK_OPTION, 'NO' as IS_UPDATABLE from sqlite_master where type = 'view')";

        // One open connection keeps each shared in-memory database alive.
        static readonly SortedDictionary<string, SqliteConnection> Databases = new SortedDictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);

        public static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(dataFolder, "*.sql"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                var keeper = new SqliteConnection(ConnectionString(name));
                keeper.Open();
                using (var command = new SqliteCommand(File.ReadAllText(file), keeper))
                {
                    command.ExecuteNonQuery();
                }
                Databases[name] = keeper;
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Serving {0} on 127.0.0.1:{1}", string.Join(", ", Databases.Keys), port);
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        static string ConnectionString(string database)
        {
            return new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.Memory, Cache = SqliteCacheMode.Shared }.ToString();
        }

        static void Serve(TcpClient client)
        {
            string database = null;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        var reply = new BinaryWriter(new MemoryStream());
                        switch (type)
                        {
                            case 0x12:
                                reply.Write(PreLogin());
                                break;
                            case 0x10:
                                database = Login(message, reply);
                                break;
                            case 0x01:
                                // The text follows the ALL_HEADERS block, whose first 4 bytes give its length.
                                int headers = BitConverter.ToInt32(message, 0);
                                Answer(reply, database, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>(), false);
                                break;
                            case 0x03:
                                Rpc(message, reply, database);
                                break;
                            // Any other message type is skipped without a reply. SQL Server, by
                            // contrast, answers an attention request with an acknowledgement.
                            default:
                                continue;
                        }
                        Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (Exception e) when (e is IOException || e is EndOfStreamException)
                {
                    // The client has gone.
                }
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] payload)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(4096 - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, size);
                offset += size;
            } while (offset < payload.Length);
        }

        static byte[] PreLogin()
        {
            // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID (empty) and MARS.
            return new byte[]
            {
                0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                Version[0], Version[1], Version[2], Version[3], 0, 0, 0x02, 0, 0
            };
        }

        static string Login(byte[] message, BinaryWriter reply)
        {
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
            // An empty database name falls back to the alphabetically first data file. SQL Server
            // would instead use the login's default database.
            if (database.Length == 0)
            {
                database = Databases.Keys.First();
            }
            if (!Databases.ContainsKey(database))
            {
                Error(reply, string.Format("Cannot open database \"{0}\" requested by the login.", database));
                return null;
            }

            // The old database is always reported as "master", whatever the client had before.
            EnvChange(reply, 1, BVarChar(database), BVarChar("master"));
            EnvChange(reply, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            // The packet size is fixed at 4096 and ignores the size the client asked for in its
            // login.
            EnvChange(reply, 4, BVarChar("4096"), BVarChar("4096"));
            byte[] program = BVarChar("SQL Server stand-in");
            reply.Write((byte)0xAD);
            reply.Write((ushort)(1 + 4 + program.Length + 4));
            reply.Write((byte)1);
            reply.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            reply.Write(program);
            reply.Write(Version);
            WriteDone(reply, Done, 0x0000, 0);
            return database;
        }

        static void Rpc(byte[] message, BinaryWriter reply, string database)
        {
            int position = BitConverter.ToInt32(message, 0);
            // The procedure: 0xFFFF and its id (sp_executesql), or its name.
            position += BitConverter.ToUInt16(message, position) == 0xFFFF ? 4 : 2 + 2 * BitConverter.ToUInt16(message, position);
            position += 2;
            var values = new List<SqliteParameter>();
            while (position < message.Length)
            {
                string name = Encoding.Unicode.GetString(message, position + 1, 2 * message[position]);
                // Name, status byte, then NVARCHAR's type, maximum length and collation.
                position += 1 + 2 * message[position] + 1 + 1 + 2 + 5;
                int length = BitConverter.ToUInt16(message, position);
                position += 2;
                // Every parameter value is read as NVARCHAR text or NULL, whereas SQL Server
                // accepts parameters of any type.
                object value = length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(message, position, length);
                position += length == 0xFFFF ? 0 : length;
                values.Add(new SqliteParameter(name, value));
            }
            // The statement, then its declarations, then the named values.
            Answer(reply, database, (string)values[0].Value, values.Skip(2).ToList(), true);
        }

        static void Answer(BinaryWriter reply, string database, string text, List<SqliteParameter> parameters, bool rpc)
        {
            var results = new List<(List<string> Names, List<object[]> Rows)>();
            try
            {
                if (Regex.IsMatch(text, @"^\s*exec\s+sp_databases\s*$", RegexOptions.IgnoreCase))
                {
                    // Only the DATABASE_NAME column is returned. SQL Server's sp_databases also
                    // gives DATABASE_SIZE and REMARKS.
                    results.Add((new List<string> { "DATABASE_NAME" }, Databases.Keys.Select(name => new object[] { name }).ToList()));
                }
                else
                {
                    using (var connection = new SqliteConnection(ConnectionString(database)))
                    using (var command = new SqliteCommand(Translate(text), connection))
                    {
                        connection.Open();
                        command.Parameters.AddRange(parameters);
                        command.Parameters.AddWithValue("@database", database);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                                var rows = new List<object[]>();
                                while (reader.Read())
                                {
                                    var row = new object[reader.FieldCount];
                                    reader.GetValues(row);
                                    rows.Add(row);
                                }
                                if (names.Count > 0)
                                {
                                    results.Add((names, rows));
                                }
                            } while (reader.NextResult());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The message is SQLite's own wording, for example "no such table: Missing", where
                // SQL Server would say "Invalid object name".
                Error(reply, e.Message);
                return;
            }

            for (int i = 0; i < results.Count; i++)
            {
                bool more = rpc || i < results.Count - 1;
                WriteResult(reply, results[i].Names, results[i].Rows);
                WriteDone(reply, rpc ? DoneInProc : Done, (ushort)(more ? 0x0011 : 0x0010), results[i].Rows.Count);
            }
            if (rpc)
            {
                reply.Write((byte)0x79);
                reply.Write(0);
                WriteDone(reply, DoneProc, 0x0000, 0);
            }
            else if (results.Count == 0)
            {
                WriteDone(reply, Done, 0x0000, 0);
            }
        }

        static string Translate(string text)
        {
            // SQLite's [...] cannot hold a ']': each bracketed identifier becomes a "..." one.
            text = Regex.Replace(text, @"\[((?:[^\]]|\]\])*)\]", match => "\"" + match.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"") + "\"");
            text = Regex.Replace(text, @"\bINFORMATION_SCHEMA\.TABLES\b", Tables, RegexOptions.IgnoreCase);
            return Regex.Replace(text, @"\bINFORMATION_SCHEMA\.VIEWS\b", Views, RegexOptions.IgnoreCase);
        }

        static void WriteResult(BinaryWriter reply, List<string> names, List<object[]> rows)
        {
            // A column whose values are all whole numbers is INTN, all numbers FLTN, else NVARCHAR.
            byte[] types = names.Select((_, i) =>
            {
                // Column types are guessed from the values that came back, not from the declared
                // column type. A column with no rows, or only NULLs, therefore passes the
                // whole-number test and is sent as INTN.
                var values = rows.Select(row => row[i]).Where(value => value != DBNull.Value).ToList();
                return values.All(value => value is long) ? IntN : values.All(value => value is long || value is double) ? FltN : NVarChar;
            }).ToArray();

            reply.Write((byte)0x81);
            reply.Write((ushort)names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                reply.Write(0);
                reply.Write((ushort)0x0001);
                reply.Write(types[i]);
                if (types[i] == NVarChar)
                {
                    reply.Write((ushort)8000);
                    reply.Write(Collation);
                }
                else
                {
                    reply.Write((byte)8);
                }
                reply.Write(BVarChar(names[i]));
            }

            foreach (object[] row in rows)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < names.Count; i++)
                {
                    if (row[i] == DBNull.Value)
                    {
                        if (types[i] == NVarChar)
                            reply.Write((ushort)0xFFFF);
                        else
                            reply.Write((byte)0);
                    }
                    else if (types[i] == NVarChar)
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        reply.Write((ushort)text.Length);
                        reply.Write(text);
                    }
                    else
                    {
                        reply.Write((byte)8);
                        if (types[i] == IntN)
                            reply.Write((long)row[i]);
                        else
                            reply.Write(Convert.ToDouble(row[i], CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        static void WriteDone(BinaryWriter reply, byte token, ushort status, long count)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(count);
        }

        static void Error(BinaryWriter reply, string message)
        {
            byte[] server = BVarChar("localhost"), procedure = BVarChar(string.Empty);
            reply.Write((byte)0xAA);
            reply.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + server.Length + procedure.Length + 4));
            // Every failure is sent as error 50000, state 1, severity 16, unlike SQL Server, which
            // sends each error's own number.
            reply.Write(50000);
            reply.Write((byte)1);
            reply.Write((byte)16);
            reply.Write((ushort)message.Length);
            reply.Write(Encoding.Unicode.GetBytes(message));
            reply.Write(server);
            reply.Write(procedure);
            reply.Write(1);
            WriteDone(reply, Done, 0x0002, 0);
        }

        static void EnvChange(BinaryWriter reply, byte type, byte[] newValue, byte[] oldValue)
        {
            reply.Write((byte)0xE3);
            reply.Write((ushort)(1 + newValue.Length + oldValue.Length));
            reply.Write(type);
            reply.Write(newValue);
            reply.Write(oldValue);
        }

        static byte[] BVarChar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }
    }
}
