// Stand-in for the lab's SQL Server, which can't be had here. It listens on loopback (port 1433 unless a second
// argument says otherwise), speaks the part of TDS 7.4 that Mono's SqlClient uses (PRELOGIN without encryption,
// LOGIN7, SQL batches and sp_executesql), and hands each query to SQLite, on the data that the SQL script named
// by its first argument loads at start (each catalog is a SQLite database attached under its name).
// Every column comes back as NVARCHAR; a SQLite error comes back as a TDS ERROR, so SqlClient throws SqlException.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Loads the script into one in-memory SQLite database that every connection shares, then gives
// each accepted client a background thread and a TdsSession, which reads one whole message at a
// time, builds its reply in a memory buffer and sends it split into packets.
var database = new SqliteConnection("Data Source=:memory:");
database.Open();
using (var load = database.CreateCommand())
{
    load.CommandText = File.ReadAllText(args[0]);
    load.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on " + listener.LocalEndpoint);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client.GetStream(), database).Serve()) { IsBackground = true }.Start();
}

class TdsSession(NetworkStream stream, SqliteConnection database)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS
    const ushort DoneCount = 0x10, DoneError = 0x02;

    readonly BinaryWriter w = new BinaryWriter(new MemoryStream());
    MemoryStream reply => (MemoryStream)w.BaseStream;

    public void Serve()
    {
        using (stream)
        {
            for (var message = Read(out var type); message != null; message = Read(out type))
            {
                try
                {
                    switch (type)
                    {
                        case 0x12: Prelogin(); break;
                        case 0x10: Login(); break;
                        case 0x01: Execute(Text(message, AllHeadersLength(message), message.Length), new Dictionary<string, string>()); break;
                        case 0x03: Rpc(message); break;
                        default: Done(0, 0); break;
                    }
                }
                catch (Exception e) when (e is SqliteException || e is NotSupportedException)
                {
                    reply.SetLength(0);
                    Error(e.Message);
                }
                Send();
            }
        }
    }

    byte[] Read(out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(header)) return null;
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(body)) return null;
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    bool ReadFully(byte[] buffer)
    {
        try
        {
            stream.ReadExactly(buffer);
            return true;
        }
        catch (Exception e) when (e is EndOfStreamException || e is IOException)
        {
            return false;
        }
    }

    void Send()
    {
        var data = reply.ToArray();
        reply.SetLength(0);
        byte packetId = 1;
        for (int offset = 0; offset < data.Length || offset == 0; offset += 4088)
        {
            int length = Math.Min(4088, data.Length - offset);
            bool last = offset + length >= data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
            stream.Write(data, offset, length);
            if (last) break;
        }
    }

    void Prelogin()
    {
        // VERSION (6 bytes at 11) and ENCRYPTION (1 byte at 17): encryption not supported, so LOGIN7 comes in the clear.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0, 0, 0x02 });
    }

    /// <summary>
    /// Any login is accepted: the LOGIN7 body is never read, so user, password and database are
    /// ignored, where SQL Server checks them and refuses a bad login.
    /// </summary>
    void Login()
    {
        const string program = "SQL Server stand-in";
        w.Write((byte)0xAD);                                   // LOGINACK
        w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
        w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });  // interface, TDS 7.4
        BVarchar(w, program);
        w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
        w.Write((byte)0xE3);                                   // ENVCHANGE: SQL collation
        w.Write((ushort)8);
        w.Write(new byte[] { 7, 5 });
        w.Write(Collation);
        w.Write((byte)0);
        Done(0, 0);
    }

    void Rpc(byte[] message)
    {
        int pos = AllHeadersLength(message);
        if (BitConverter.ToUInt16(message, pos) != 0xFFFF || BitConverter.ToUInt16(message, pos + 2) != 10)
            throw new NotSupportedException("Only sp_executesql is served.");
        pos += 6;                                              // proc id 10 and the option flags
        var parameters = new List<(string name, string value)>();
        while (pos < message.Length)
        {
            int nameLength = message[pos++];
            var name = Text(message, pos, pos += nameLength * 2);
            pos++;                                             // status flags
            byte type = message[pos++];
            if (type != 0xE7 && type != 0xEF)
                throw new NotSupportedException($"Parameter {name}: only NVARCHAR and NCHAR are served.");
            ushort maxLength = BitConverter.ToUInt16(message, pos);
            pos += 2 + Collation.Length;
            string value = null;
            if (maxLength == 0xFFFF)                           // NVARCHAR(MAX): chunks until a zero length
            {
                bool isNull = BitConverter.ToUInt64(message, pos) == ulong.MaxValue;
                pos += 8;
                var chunks = new StringBuilder();
                for (int chunk; !isNull && (chunk = BitConverter.ToInt32(message, pos)) > 0; pos += chunk)
                    chunks.Append(Text(message, pos += 4, pos + chunk));
                pos += isNull ? 0 : 4;
                value = isNull ? null : chunks.ToString();
            }
            else
            {
                ushort length = BitConverter.ToUInt16(message, pos);
                pos += 2;
                if (length != 0xFFFF) value = Text(message, pos, pos += length);
            }
            parameters.Add((name, value));
        }
        Execute(parameters[0].value, parameters.Skip(2).ToDictionary(p => p.name, p => p.value));
    }

    void Execute(string sql, Dictionary<string, string> parameters)
    {
        // All sessions share this one connection, so statements run one at a time and no session
        // has its own transactions, unlike SQL Server.
        lock (database)
        {
            using var command = database.CreateCommand();
            command.CommandText = ForSqlite(sql);
            foreach (var parameter in parameters)
                command.Parameters.AddWithValue(parameter.Key, (object)parameter.Value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
                if (reader.FieldCount > 0)
            {
                w.Write((byte)0x81);                           // COLMETADATA
                w.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    w.Write(0);                                // user type
                    w.Write((ushort)0x0001);                   // nullable
                    w.Write((byte)0xE7);                       // NVARCHAR(4000)
                    w.Write((ushort)8000);
                    w.Write(Collation);
                    BVarchar(w, reader.GetName(i));
                }
            }
            ulong rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);                           // ROW
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        w.Write((ushort)0xFFFF);
                        continue;
                    }
                    var value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                    w.Write((ushort)value.Length);
                    w.Write(value);
                }
            }
            // Only rows read back are counted, so an INSERT, UPDATE or DELETE reports 0 and
            // ExecuteNonQuery returns 0, where SQL Server reports the rows affected.
            Done(DoneCount, rows);
        }
    }

    // The T-SQL forms that the program sends, rewritten for SQLite.
    static string ForSqlite(string sql)
    {
        var top = Regex.Match(sql, @"\bTOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
        if (top.Success)
            sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
        sql = Regex.Replace(sql, @"\bwith\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\]\s*\.\s*\[dbo\]\s*\.\s*\[", "].[", RegexOptions.IgnoreCase);
        return Regex.Replace(Regex.Replace(sql, @"'\s*\+", "' ||"), @"\+\s*'", "|| '");
    }

    void Error(string text)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + 1 + 4));
        w.Write(50000);                                        // number
        w.Write(new byte[] { 1, 16 });                         // state, class
        w.Write((ushort)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
        w.Write(new byte[] { 0, 0 });                          // server and procedure names
        w.Write(1);                                            // line
        Done(DoneError, 0);
    }

    void Done(ushort status, ulong rows)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0xC1);
        w.Write(rows);
    }

    static int AllHeadersLength(byte[] message) => BitConverter.ToInt32(message, 0);

    static string Text(byte[] message, int from, int to) => Encoding.Unicode.GetString(message, from, to - from);

    static void BVarchar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
