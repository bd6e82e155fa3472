// A stand-in for Microsoft SQL Server that runs DataLayer here: a TDS listener on 127.0.0.1 that runs the
// batches of BlogSite.sql on an in-memory SQLite database, and its procedures when they are called.
// Only what DataLayer's calls use; no sign-in is rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Server
    {
        #region Main Vars

        private static readonly Encoding Cp1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252);
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:;Foreign Keys=True");
        private readonly Dictionary<string, string> Procs = new Dictionary<string, string>();
        private readonly Dictionary<string, string> Declared = new Dictionary<string, string>();
        private readonly TcpListener Listener;

        public int Port { get; }

        #endregion

        #region Start

        public static void Main(string[] args)
        {
            Server server = new Server(args[0], int.Parse(args[1]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(string scriptPath, int port)
        {
            Db.Open();
            Db.CreateFunction("YEAR", (string date) => DateTime.Parse(date).Year);
            Db.CreateFunction("MONTH", (string date) => DateTime.Parse(date).Month);
            foreach (string batch in Regex.Split(File.ReadAllText(scriptPath), @"^GO$", RegexOptions.Multiline))
            {
                Match proc = Regex.Match(batch, @"^\s*CREATE PROCEDURE (\w+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline);
                if (proc.Success)
                {
                    Procs[proc.Groups[1].Value] = proc.Groups[3].Value;
                    Declared[proc.Groups[1].Value] = proc.Groups[2].Value;
                }
                else if (batch.Trim().Length > 0)
                {
                    new SqliteCommand(Translate(batch), Db).ExecuteNonQuery();
                }
            }
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = Listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        #endregion

        #region Packets

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                while (true)
                {
                    MemoryStream request = new MemoryStream();
                    byte[] header = new byte[8];
                    do
                    {
                        stream.ReadExactly(header);
                        byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                        stream.ReadExactly(payload);
                        request.Write(payload);
                    }
                    while ((header[1] & 0x01) == 0);
                    Send(stream, Answer(header[0], request.ToArray()));
                }
            }
            catch (IOException)
            {
                client.Close();
            }
        }

        private static void Send(Stream stream, byte[] reply)
        {
            for (int at = 0; at < reply.Length; at += 4088)
            {
                int length = Math.Min(4088, reply.Length - at);
                byte last = (byte)(at + length == reply.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, last, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                stream.Write(reply, at, length);
            }
        }

        #endregion

        #region Requests

        private byte[] Answer(byte type, byte[] request)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            if (type == 0x12)
            {
                // VERSION at offset 11, 6 bytes; ENCRYPTION at offset 17, 1 byte: 0x02, not supported
                w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
            }
            else if (type == 0x10)
            {
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                w.Write(Collation);
                w.Write((byte)0);
                string name = "SqlServer stand-in";
                w.Write((byte)0xAD);
                w.Write((ushort)(10 + name.Length * 2));
                w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
                WriteName(w, name);
                w.Write(new byte[] { 16, 0, 0, 0 });
                Done(w, 0xFD, 0, 0, 0);
            }
            else if (type == 0x01)
            {
                int start = BitConverter.ToInt32(request, 0);
                ushort status = Run(w, Encoding.Unicode.GetString(request, start, request.Length - start), new Dictionary<string, object>(), 0xFD);
                Done(w, 0xFD, status, 0, 0);
            }
            else if (type == 0x03)
            {
                int at = BitConverter.ToInt32(request, 0);
                int nameLength = BitConverter.ToUInt16(request, at);
                string name = Encoding.Unicode.GetString(request, at + 2, nameLength * 2);
                at += 4 + nameLength * 2;
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                while (at < request.Length)
                {
                    // name, status byte, then VarChar: A7 size collation, uint16 length; Int or DateTime: 26 04 or 6F 08, byte length
                    string parameter = Encoding.Unicode.GetString(request, at + 1, request[at] * 2);
                    at += 2 + request[at] * 2;
                    bool text = request[at] == 0xA7;
                    int length = text ? BitConverter.ToUInt16(request, at + 8) : request[at + 2];
                    bool isNull = text ? length == 0xFFFF : length == 0;
                    at += text ? 10 : 3;
                    parameters[parameter] = isNull ? DBNull.Value
                        : text ? Cp1252.GetString(request, at, length)
                        : length == 4 ? BitConverter.ToInt32(request, at)
                        : BaseDate.AddDays(BitConverter.ToInt32(request, at)).AddMilliseconds(BitConverter.ToUInt32(request, at + 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss");
                    at += isNull ? 0 : length;
                }
                string body;
                ushort status = !Procs.TryGetValue(name, out body) ? Error(w, "Could not find stored procedure '" + name + "'.")
                    : parameters.Keys.Any(p => !Regex.IsMatch(Declared[name], p + @"\b")) ? Error(w, "Procedure or function " + name + " has too many arguments specified.")
                    : Run(w, body, parameters, 0xFF);
                w.Write((byte)0x79);
                // The return status is always 0 here, whereas SQL Server sends the value the
                // procedure actually returned.
                w.Write(0);
                Done(w, 0xFE, status, 0xE0, 0);
            }
            // Any other packet type, such as an attention, leaves the reply empty, and Send then
            // writes no packet at all, whereas SQL Server answers each request it receives.
            return reply.ToArray();
        }

        #endregion

        #region Results

        // Runs T-SQL on SQLite and writes each result set, followed by DONE (batch) or DONEINPROC (procedure).
        // Returns the final DONE's status: 0, or 0x0002 after an error.
        private ushort Run(BinaryWriter w, string sql, Dictionary<string, object> parameters, byte doneToken)
        {
            lock (Db)
            {
                try
                {
                    using SqliteCommand command = new SqliteCommand(Translate(sql), Db);
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    }
                    using SqliteDataReader reader = command.ExecuteReader();
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            WriteResultSet(w, reader, doneToken);
                        }
                    }
                    while (reader.NextResult());
                    return 0;
                }
                catch (Exception e)
                {
                    return Error(w, e.Message);
                }
            }
        }

        private static void WriteResultSet(BinaryWriter w, SqliteDataReader reader, byte doneToken)
        {
            // the type of each column: i (INTN), d (DATETIMN) or s (BIGVARCHR)
            char[] types = new char[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                string declared = reader.GetDataTypeName(i);
                types[i] = declared.Contains("INT") ? 'i' : declared.Contains("DATE") ? 'd' : 's';
                w.Write(0);
                w.Write((ushort)0x0001);
                // Every text column is described as varchar(8000) and every INT column as a 4-byte
                // int, whatever the SQLite declaration says, while SQL Server sends each column's
                // own declared type and length.
                w.Write(types[i] == 'i' ? new byte[] { 0x26, 4 } : types[i] == 'd' ? new byte[] { 0x6F, 8 } : new byte[] { 0xA7, 0x40, 0x1F });
                w.Write(types[i] == 's' ? Collation : new byte[0]);
                WriteName(w, reader.GetName(i));
            }
            int count = 0;
            for (; reader.Read(); count++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        w.Write(types[i] == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                    }
                    else if (types[i] == 'i')
                    {
                        w.Write((byte)4);
                        w.Write(reader.GetInt32(i));
                    }
                    else if (types[i] == 'd')
                    {
                        DateTime date = reader.GetDateTime(i);
                        w.Write((byte)8);
                        w.Write((date - BaseDate).Days);
                        w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 3 / 10));
                    }
                    else
                    {
                        byte[] text = Cp1252.GetBytes(reader.GetString(i));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, doneToken, 0x0011, 0x00C1, count);
        }

        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"INT IDENTITY\(1,1\)", "INTEGER");
            // Only these three T-SQL forms are rewritten; any other T-SQL syntax reaches SQLite
            // unchanged, where SQL Server would run it natively.
            sql = Regex.Replace(sql, @"SELECT TOP (\d+) ([^;]*);", "SELECT $2 LIMIT $1;");
            return sql.Replace("SCOPE_IDENTITY()", "last_insert_rowid()");
        }

        private static ushort Error(BinaryWriter w, string message)
        {
            // number, state, class 16, message, server name "SqlServer", no procedure name, line 1
            w.Write((byte)0xAA);
            w.Write((ushort)(32 + message.Length * 2));
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteName(w, "SqlServer");
            WriteName(w, "");
            w.Write(1);
            return 0x0002;
        }

        private static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private static void WriteName(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        #endregion
    }
}
