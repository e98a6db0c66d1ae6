// Stand-in SQL Server (see README): SQL Server can't be had here, so this speaks enough TDS 7.4 on a
// local port for what MsSqlData sends through Mono's own SqlClient: PRELOGIN without encryption,
// LOGIN7, SQL batches, RPC calls of stored procedures with input and output parameters, and
// SqlBulkCopy's bulk load. It hands each batch and procedure call on to MariaDB through MySql.Data
// (a procedure's parameters bound by position, in the order the caller added them) and returns the
// result sets, row counts and output values that MariaDB gives.
// Start: mono TdsServer.exe PORT MARIADB_HOST MARIADB_PORT (the login's user, password and
// database are MariaDB's).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySql.Data.MySqlClient;

namespace TdsServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, args[1], args[2]).Run()) { IsBackground = true }.Start();
            }
        }
    }

    sealed class Session
    {
        const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, BulkLoad = 0x07, Login = 0x10, PreLogin = 0x12;
        const byte ColMetaData = 0x81, Row = 0xD1, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        const ushort More = 0x01, Error = 0x02, Count = 0x10, Attn = 0x20;
        const int PacketSize = 4096;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly string host, port;
        MySqlConnection db;
        string bulkTable;
        MemoryStream output = new MemoryStream();
        BinaryWriter writer;

        public Session(TcpClient client, string host, string port)
        {
            this.client = client;
            stream = client.GetStream();
            this.host = host;
            this.port = port;
            writer = new BinaryWriter(output, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte type;
                for (byte[] message = ReadMessage(out type); message != null; message = ReadMessage(out type))
                {
                    var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    try
                    {
                        switch (type)
                        {
                            case PreLogin: AnswerPreLogin(); break;
                            case Login: if (!LogIn(reader)) return; break;
                            case Batch: SkipHeaders(reader); RunBatch(Encoding.Unicode.GetString(reader.ReadBytes(message.Length - (int)reader.BaseStream.Position))); break;
                            case Rpc: SkipHeaders(reader); RunProcedure(reader); break;
                            case BulkLoad: Load(reader); break;
                            // An attention gets a DONE with the attention flag and cancels
                            // nothing. Each request has already been answered before the next
                            // message is read, whereas SQL Server cancels the request still
                            // running.
                            case Attention: WriteDone(Done, Attn, 0); break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure throws away the partial reply and is reported as error
                        // 50000, severity 16, with the exception's text, instead of SQL Server's
                        // own error numbers.
                        output.SetLength(0);
                        WriteError(ex.Message);
                        WriteDone(type == Rpc ? DoneProc : Done, Error, 0);
                    }
                    Flush();
                }
            }
            catch (IOException) { }
            finally
            {
                if (db != null) db.Dispose();
                client.Close();
            }
        }

        /// <summary>The payload of one message, joined from its packets; null when the client has gone.</summary>
        byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(header)) return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(payload)) return null;
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        /// <summary>Sends what was written as a reply message, in packets.</summary>
        void Flush()
        {
            byte[] data = output.ToArray();
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
            output.SetLength(0);
        }

        static void SkipHeaders(BinaryReader reader)
        {
            reader.BaseStream.Position = reader.ReadUInt32();
        }

        void AnswerPreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS: option table, then data.
            byte[][] options = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                writer.Write((byte)i);
                writer.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            writer.Write((byte)0xFF);
            foreach (byte[] option in options) writer.Write(option);
        }

        /// <summary>Logs in to MariaDB with the LOGIN7 record's user, password and database.</summary>
        bool LogIn(BinaryReader reader)
        {
            Func<int, string> field = at =>
            {
                reader.BaseStream.Position = at;
                int offset = reader.ReadUInt16(), length = reader.ReadUInt16();
                reader.BaseStream.Position = offset;
                return Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
            };
            string user = field(40), database = field(68);
            reader.BaseStream.Position = 44;
            int passwordOffset = reader.ReadUInt16(), passwordLength = reader.ReadUInt16();
            reader.BaseStream.Position = passwordOffset;
            // The protocol's password form: each byte's halves swapped and XORed with 0xA5.
            byte[] password = reader.ReadBytes(passwordLength * 2).Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
            var builder = new MySqlConnectionStringBuilder
            {
                Server = host, Port = uint.Parse(port), UserID = user, Password = Encoding.Unicode.GetString(password),
                Database = database, AllowUserVariables = true
            };
            try
            {
                db = new MySqlConnection(builder.ConnectionString);
                db.Open();
            }
            catch (MySqlException ex)
            {
                WriteError("Login failed for user '" + user + "'. " + ex.Message, 18456, 14);
                WriteDone(Done, Error, 0);
                Flush();
                return false;
            }
            // The database change always names master as the old database, and the LOGINACK names
            // this program rather than a real server version.
            WriteEnvChange(1, database, "master");
            writer.Write((byte)0xE3);
            writer.Write((ushort)8);
            writer.Write((byte)7);
            writer.Write((byte)5);
            writer.Write(TdsType.Collation);
            writer.Write((byte)0);
            Token(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(w, "ELLERIX TDS stand-in");
                w.Write(new byte[] { 15, 0, 0, 0 });
            });
            // The packet size is fixed at 4096 whatever LOGIN7 asked for, and Flush cuts every
            // reply to that size. SQL Server instead reports a size agreed with the client.
            WriteEnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            WriteDone(Done, 0, 0);
            return true;
        }

        static readonly Regex BulkMetaData = new Regex(@"SET FMTONLY ON select \* from (\S+) SET FMTONLY OFF", RegexOptions.IgnoreCase);
        static readonly Regex InsertBulk = new Regex(@"^insert bulk (\S+) \(", RegexOptions.IgnoreCase);

        void RunBatch(string sql)
        {
            // Only SqlBulkCopy's metadata query and its insert bulk statement are recognised, by
            // pattern. Every other batch goes to MariaDB unchanged, with no translation of T-SQL.
            Match match = BulkMetaData.Match(sql);
            if (match.Success)
            {
                DescribeForBulkCopy(match.Groups[1].Value);
                return;
            }
            match = InsertBulk.Match(sql);
            if (match.Success)
            {
                // insert bulk is never run: only the table name is kept for the following bulk
                // load, and the statement's column list and options are ignored.
                bulkTable = match.Groups[1].Value;
                WriteDone(Done, 0, 0);
                return;
            }
            using (var command = new MySqlCommand(sql, db))
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                WriteResults(reader, Done);
                reader.Close();
                WriteDone(Done, (ushort)(reader.RecordsAffected >= 0 ? Count : 0), Math.Max(reader.RecordsAffected, 0));
            }
        }

        /// <summary>Each result set: its columns, its rows, and a DONE token with its row count.</summary>
        void WriteResults(MySqlDataReader reader, byte doneToken)
        {
            do
            {
                if (reader.FieldCount == 0) continue;
                TdsType[] types = Enumerable.Range(0, reader.FieldCount).Select(i => TdsType.For(reader.GetFieldType(i))).ToArray();
                WriteColumns(types, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray());
                long rows = 0;
                while (reader.Read())
                {
                    writer.Write(Row);
                    for (int i = 0; i < types.Length; i++) types[i].WriteValue(writer, reader.GetValue(i));
                    rows++;
                }
                WriteDone(doneToken, More | Count, rows);
            }
            while (reader.NextResult());
        }

        void WriteColumns(TdsType[] types, string[] names)
        {
            writer.Write(ColMetaData);
            writer.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                writer.Write(0u);
                writer.Write((ushort)0x0001);
                types[i].WriteInfo(writer);
                WriteBVarChar(writer, names[i]);
            }
        }

        /// <summary>
        /// What SqlBulkCopy asks before a load: @@trancount, the table's columns, and their
        /// collations (none given, so the load uses the columns' own).
        /// </summary>
        void DescribeForBulkCopy(string table)
        {
            // @@trancount is always answered as 0, whatever transaction the client has open.
            WriteColumns(new[] { TdsType.For(typeof(int)) }, new[] { "" });
            writer.Write(Row);
            TdsType.For(typeof(int)).WriteValue(writer, 0);
            WriteDone(Done, More | Count, 1);

            string[] names;
            using (var command = new MySqlCommand("SELECT * FROM " + table + " LIMIT 0", db))
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                WriteColumns(Enumerable.Range(0, reader.FieldCount).Select(i => TdsType.For(reader.GetFieldType(i))).ToArray(), names);
                WriteDone(Done, More | Count, 0);
            }

            TdsType number = TdsType.For(typeof(int)), text = TdsType.For(typeof(string));
            WriteColumns(new[] { number, text, TdsType.For(typeof(byte[])), text }, new[] { "colid", "name", "tds_collation", "collation" });
            for (int i = 0; i < names.Length; i++)
            {
                writer.Write(Row);
                number.WriteValue(writer, i + 1);
                text.WriteValue(writer, names[i]);
                TdsType.For(typeof(byte[])).WriteValue(writer, null);
                text.WriteValue(writer, null);
            }
            WriteDone(Done, Count, names.Length);
        }

        /// <summary>The bulk load's rows, inserted into the table of the last "insert bulk", in one transaction.</summary>
        void Load(BinaryReader reader)
        {
            reader.ReadByte();
            int count = reader.ReadUInt16();
            var types = new TdsType[count];
            var names = new string[count];
            for (int i = 0; i < count; i++)
            {
                reader.ReadUInt32();
                reader.ReadUInt16();
                types[i] = TdsType.Read(reader);
                names[i] = ReadBVarChar(reader);
            }
            // Each row is inserted with its own INSERT inside one transaction, using the column
            // names from the load's metadata. The column flags read above are ignored.
            string sql = "INSERT INTO " + bulkTable + " (" + string.Join(", ", names.Select(n => "`" + n + "`")) + ") VALUES (" +
                         string.Join(", ", names.Select((n, i) => "@v" + i)) + ")";
            long rows = 0;
            using (MySqlTransaction transaction = db.BeginTransaction())
            {
                while (reader.ReadByte() == Row)
                {
                    using (var command = new MySqlCommand(sql, db, transaction))
                    {
                        for (int i = 0; i < count; i++) command.Parameters.AddWithValue("@v" + i, types[i].ReadValue(reader));
                        command.ExecuteNonQuery();
                    }
                    rows++;
                }
                transaction.Commit();
            }
            WriteDone(Done, Count, rows);
        }

        sealed class Parameter
        {
            public string Name;
            public bool Output;
            public TdsType Type;
            public object Value;
        }

        /// <summary>
        /// CALL proc(@_p0, ...) on MariaDB with user variables set from the parameters in order, then
        /// the output parameters read back from those variables.
        /// </summary>
        void RunProcedure(BinaryReader reader)
        {
            string name = new string(reader.ReadChars(reader.ReadUInt16()));
            // The RPC option flags are read and ignored.
            reader.ReadUInt16();
            var parameters = new List<Parameter>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var parameter = new Parameter { Name = ReadBVarChar(reader), Output = (reader.ReadByte() & 0x01) != 0 };
                parameter.Type = TdsType.Read(reader);
                parameter.Value = parameter.Type.ReadValue(reader);
                parameters.Add(parameter);
            }
            if (parameters.Count > 0)
                using (var set = new MySqlCommand("SET " + string.Join(", ", parameters.Select((p, i) => "@_p" + i + " = @v" + i)), db))
                {
                    for (int i = 0; i < parameters.Count; i++) set.Parameters.AddWithValue("@v" + i, parameters[i].Value);
                    set.ExecuteNonQuery();
                }
            string call = "CALL " + name + "(" + string.Join(", ", parameters.Select((p, i) => "@_p" + i)) + ")";
            int affected;
            using (var command = new MySqlCommand(call, db))
            using (MySqlDataReader results = command.ExecuteReader())
            {
                WriteResults(results, DoneInProc);
                results.Close();
                affected = results.RecordsAffected;
            }
            // The return status is always 0, whereas SQL Server sends the value the procedure
            // returns.
            writer.Write((byte)0x79);
            writer.Write(0);
            int[] outputs = Enumerable.Range(0, parameters.Count).Where(i => parameters[i].Output).ToArray();
            if (outputs.Length > 0)
                using (var select = new MySqlCommand("SELECT " + string.Join(", ", outputs.Select(i => "@_p" + i)), db))
                using (MySqlDataReader values = select.ExecuteReader())
                {
                    values.Read();
                    for (int j = 0; j < outputs.Length; j++)
                    {
                        Parameter parameter = parameters[outputs[j]];
                        writer.Write((byte)0xAC);
                        writer.Write((ushort)outputs[j]);
                        WriteBVarChar(writer, parameter.Name);
                        writer.Write((byte)0x01);
                        writer.Write(0u);
                        writer.Write((ushort)0x0001);
                        parameter.Type.WriteInfo(writer);
                        parameter.Type.WriteValue(writer, values.GetValue(j));
                    }
                }
            WriteDone(DoneProc, (ushort)(affected >= 0 ? Count : 0), Math.Max(affected, 0));
        }

        void Token(byte token, Action<BinaryWriter> body)
        {
            var content = new MemoryStream();
            body(new BinaryWriter(content, Encoding.Unicode));
            writer.Write(token);
            writer.Write((ushort)content.Length);
            writer.Write(content.ToArray());
        }

        static string ReadBVarChar(BinaryReader reader)
        {
            return new string(reader.ReadChars(reader.ReadByte()));
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        void WriteEnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, w =>
            {
                w.Write(type);
                WriteBVarChar(w, newValue);
                WriteBVarChar(w, oldValue);
            });
        }

        void WriteError(string message, int number = 50000, byte severity = 16)
        {
            Token(0xAA, w =>
            {
                w.Write(number);
                w.Write((byte)1);
                w.Write(severity);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                WriteBVarChar(w, "ELLERIX");
                WriteBVarChar(w, "");
                w.Write(1);
            });
        }

        void WriteDone(byte token, ushort status, long rows)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
        }
    }
}
