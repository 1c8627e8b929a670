// Stand-in for SQL Server (see Program.cs): the TDS that System.Data.SqlClient needs to log in and
// run one parameterized query (an RPC to sp_executesql), answered from SQLite.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Stubs
{
    /// <summary>
    /// Serves each client on its own task; statements run one at a time on one in-memory SQLite
    /// database that the script given to the constructor fills.
    /// </summary>
    public class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly SqliteConnection m_database;
        private readonly object m_lock = new object();
        private TcpListener m_listener;

        public TdsServer(string scriptPath)
        {
            m_database = new SqliteConnection("Data Source=:memory:");
            m_database.Open();

            using (var command = m_database.CreateCommand())
            {
                command.CommandText = File.ReadAllText(scriptPath);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port (0 picks a free one) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            _ = AcceptAsync();

            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await m_listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var message = ReadMessage(stream, out var type);
                        if (message == null)
                        {
                            return;
                        }

                        switch (type)
                        {
                            case 0x12: // PRELOGIN: VERSION, then ENCRYPTION 0x02 (not supported).
                                Send(stream, new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x10, 0x00, 0x03, 0xE8, 0x00, 0x00, 0x02 });
                                break;
                            case 0x10: // LOGIN7: any login is accepted.
                                Send(stream, LoginAnswer());
                                break;
                            case 0x03: // RPC
                                Send(stream, Execute(message));
                                break;
                            default:
                                return;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Joins the packets of one message; returns null when the client closed the connection.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                var header = new byte[8];
                if (!ReadFully(stream, header))
                {
                    return null;
                }

                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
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
            var read = 0;
            while (read < buffer.Length)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply message (type 0x04) in packets of at most PacketSize bytes.
        /// </summary>
        private static void Send(Stream stream, byte[] message)
        {
            var packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, message.Length - offset);
                var last = offset + length == message.Length;
                var total = length + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0x00, 0x33, (byte)packetId++, 0x00 }, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            }
            while (offset < message.Length);
            stream.Flush();
        }

        /// <summary>
        /// The login answer holds only the collation ENVCHANGE, LOGINACK and DONE; SQL Server also
        /// reports the current database, language and packet size.
        /// </summary>
        private static byte[] LoginAnswer()
        {
            var answer = new MemoryStream();
            var writer = new BinaryWriter(answer);

            // ENVCHANGE type 7: the SQL collation.
            writer.Write((byte)0xE3);
            writer.Write((ushort)8);
            writer.Write(new byte[] { 0x07, 0x05 });
            writer.Write(Collation);
            writer.Write((byte)0x00);

            // LOGINACK: interface 1, TDS 7.4, program name and version.
            var name = Encoding.Unicode.GetBytes("stand-in");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            writer.Write(name);
            writer.Write(new byte[] { 0x10, 0x00, 0x03, 0xE8 });

            WriteDone(writer, 0x0000, 0);
            return answer.ToArray();
        }

        /// <summary>
        /// Runs the statement of an sp_executesql RPC with its parameters and answers its rows, or
        /// a TDS error with the failure's message.
        /// </summary>
        private byte[] Execute(byte[] message)
        {
            var answer = new MemoryStream();
            var writer = new BinaryWriter(answer);
            try
            {
                var reader = new BinaryReader(new MemoryStream(message));
                // ALL_HEADERS: its total length counts its own four bytes.
                reader.BaseStream.Position = reader.ReadInt32();
                // Only an RPC that names its procedure by id 10, sp_executesql, gets past here;
                // SQL Server also accepts procedures given by name or by other ids.
                if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
                {
                    throw new NotSupportedException("Only sp_executesql is supported.");
                }
                reader.ReadUInt16();

                var parameters = new List<KeyValuePair<string, object>>();
                while (reader.BaseStream.Position < message.Length)
                {
                    var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                    reader.ReadByte();
                    parameters.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
                }

                // The first two are the statement and the parameter definitions.
                var columns = new List<string>();
                var rows = new List<object[]>();
                lock (m_lock)
                {
                    using (var command = m_database.CreateCommand())
                    {
                        // The statement runs as SQLite SQL, not T-SQL: only ISNULL( calls are
                        // renamed to SQLite's IFNULL(, and other T-SQL syntax fails.
                        command.CommandText = Regex.Replace((string)parameters[0].Value, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
                        foreach (var parameter in parameters.Skip(2))
                        {
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                        }

                        using (var rowReader = command.ExecuteReader())
                        {
                            for (var i = 0; i < rowReader.FieldCount; i++)
                            {
                                columns.Add(rowReader.GetName(i));
                            }
                            while (rowReader.Read())
                            {
                                var row = new object[rowReader.FieldCount];
                                rowReader.GetValues(row);
                                rows.Add(row);
                            }
                        }
                    }
                }

                WriteRows(writer, columns, rows);
            }
            catch (Exception ex)
            {
                answer.SetLength(0);
                WriteError(writer, ex.Message);
            }

            return answer.ToArray();
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value: NVARCHAR or INTN.
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            if (type == 0xE7)
            {
                reader.ReadUInt16();
                reader.ReadBytes(Collation.Length);
                var length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            if (type == 0x26)
            {
                reader.ReadByte();
                var length = reader.ReadByte();
                return length == 0 ? null : length == 8 ? reader.ReadInt64() : (object)reader.ReadInt32();
            }
            throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
        }

        /// <summary>
        /// A column whose values are all integers or NULL is sent as int, any other as nvarchar.
        /// </summary>
        private static void WriteRows(BinaryWriter writer, List<string> columns, List<object[]> rows)
        {
            // Column types are guessed from the returned values, unlike SQL Server, which sends
            // each column's declared type; a result with no rows sends every column as int.
            var isInt = columns.Select((c, i) => rows.All(r => r[i] is long || r[i] is DBNull)).ToArray();

            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Count);
            for (var i = 0; i < columns.Count; i++)
            {
                writer.Write(0);
                writer.Write((ushort)0x0001);
                if (isInt[i])
                {
                    writer.Write(new byte[] { 0x26, 0x04 });
                }
                else
                {
                    writer.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    writer.Write(Collation);
                }
                WriteBVarChar(writer, columns[i]);
            }

            foreach (var row in rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < columns.Count; i++)
                {
                    if (row[i] is DBNull && isInt[i])
                    {
                        writer.Write((byte)0);
                    }
                    else if (row[i] is DBNull)
                    {
                        writer.Write((ushort)0xFFFF);
                    }
                    else if (isInt[i])
                    {
                        writer.Write((byte)4);
                        // An integer outside the int range throws here and the client gets an
                        // error, where SQL Server would return a bigint column's value.
                        writer.Write(checked((int)(long)row[i]));
                    }
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        writer.Write((ushort)text.Length);
                        writer.Write(text);
                    }
                }
            }

            WriteDone(writer, 0x0010, rows.Count);
        }

        private static void WriteError(BinaryWriter writer, string message)
        {
            var text = Encoding.Unicode.GetBytes(message);
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            // Every failure is reported as number 50000, state 1, class 16, whatever went wrong;
            // SQL Server reports each error's own number.
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)(text.Length / 2));
            writer.Write(text);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write(1);

            WriteDone(writer, 0x0002, 0);
        }

        private static void WriteBVarChar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        private static void WriteDone(BinaryWriter writer, ushort status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0x00C1);
            writer.Write(rowCount);
        }

        public void Dispose()
        {
            m_listener?.Stop();
            m_database.Dispose();
        }
    }
}
