// Stand-in for SQL Server: speaks enough of TDS for Microsoft.Data.SqlClient (no TLS) and runs the
// SQL on SQLite files, one file <data folder>/<database>.db for each database name.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class TdsServer : IDisposable
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly DateTime Epoch = new(1900, 1, 1);
    private readonly TcpListener listener;
    private readonly string dataFolder;
    private readonly string[] sqlFiles;

    public TdsServer(int port, string dataFolder, params string[] sqlFiles)
    {
        this.dataFolder = Directory.CreateDirectory(dataFolder).FullName;
        this.sqlFiles = sqlFiles.Select(f => f.Contains('=') ? f : Path.GetFullPath(f)).ToArray();
        this.listener = new TcpListener(IPAddress.Loopback, port);
        this.listener.Start();
        _ = this.AcceptAsync();
    }

    public int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

    public void Dispose() => this.listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await this.listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => this.Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        SqliteConnection db = null;
        int packetSize = 4096;
        using var stream = client.GetStream();
        try
        {
            while (Read(stream) is ({ } data, var type))
            {
                var reply = new BinaryWriter(new MemoryStream());
                switch (type)
                {
                    case 0x12: // PRELOGIN: version, and encryption not supported
                        reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 2 });
                        break;
                    case 0x10: // LOGIN7
                        packetSize = BitConverter.ToInt32(data, 8);
                        var name = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
                        db = this.Open(name.Length > 0 ? name : "master");
                        EnvChange(reply, 1, w => { BVarChar(w, name); BVarChar(w, ""); });
                        EnvChange(reply, 7, w => { w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
                        Token(reply, 0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "SQL Server stand-in"); w.Write(new byte[] { 16, 0, 0, 0 }); });
                        EnvChange(reply, 4, w => { BVarChar(w, packetSize.ToString()); BVarChar(w, packetSize.ToString()); });
                        Done(reply, 0, 0);
                        break;
                    case 0x01: // SQLBatch
                        this.Execute(db, reply, Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), new());
                        break;
                    case 0x03: // RPC sp_executesql: statement, declarations, values
                        var reader = new BinaryReader(new MemoryStream(data));
                        reader.ReadBytes(reader.ReadInt32() - 4 + 6);
                        var parameters = new List<(string, object)>();
                        while (reader.BaseStream.Position < data.Length)
                            parameters.Add((Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2)), ReadValue(reader)));
                        this.Execute(db, reply, (string)parameters[0].Item2, parameters.Skip(2).ToList());
                        break;
                    case 0x06: // attention
                        Done(reply, 0x20, 0);
                        break;
                    default:
                        Error(reply, $"Message type {type} is not supported.");
                        break;
                }
                Send(stream, ((MemoryStream)reply.BaseStream).ToArray(), packetSize);
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    private SqliteConnection Open(string database)
    {
        var path = Path.Combine(this.dataFolder, database + ".db");
        lock (this.listener)
        {
            var isNew = !File.Exists(path);
            var db = new SqliteConnection("Data Source=" + path);
            db.Open();
            if (isNew)
            {
                var named = this.sqlFiles.Where(f => f.StartsWith(database + "=", StringComparison.OrdinalIgnoreCase)).Select(f => f[(database.Length + 1)..]).ToList();
                foreach (var file in named.Count > 0 ? named : this.sqlFiles.Where(f => !f.Contains('=')))
                {
                    using var command = db.CreateCommand();
                    command.CommandText = File.ReadAllText(file);
                    command.ExecuteNonQuery();
                }
            }
            return db;
        }
    }

    private void Execute(SqliteConnection db, BinaryWriter reply, string sql, List<(string Name, object Value)> parameters)
    {
        try
        {
            using var command = db.CreateCommand();
            // SQLite has no TOP: a single SELECT TOP n takes LIMIT n instead.
            command.CommandText = Regex.Replace(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*;?\s*$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                    WriteResult(reader, reply);
            }
            while (reader.NextResult());
            Done(reply, reader.RecordsAffected >= 0 ? 0x10 : 0, Math.Max(reader.RecordsAffected, 0));
        }
        catch (Exception e) when (e is SqliteException or InvalidOperationException or FormatException)
        {
            Error(reply, e.Message);
        }
    }

    private static void WriteResult(SqliteDataReader reader, BinaryWriter reply)
    {
        var rows = new List<object[]>();
        string[] types = null;
        while (reader.Read())
        {
            types ??= TypesOf(reader);
            var row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
                row[i] = reader.IsDBNull(i) ? null : types[i] == "DATETIME" ? reader.GetDateTime(i) : reader.GetValue(i);
            rows.Add(row);
        }
        types ??= TypesOf(reader);

        reply.Write((byte)0x81);
        reply.Write((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            reply.Write(0);
            reply.Write((ushort)1); // nullable
            switch (types[i])
            {
                case "INT": reply.Write(new byte[] { 0x26, 4 }); break;
                case "BIT": reply.Write(new byte[] { 0x68, 1 }); break;
                case "DATETIME": reply.Write(new byte[] { 0x6F, 8 }); break;
                default: reply.Write((byte)0xE7); reply.Write((ushort)8000); reply.Write(Collation); break;
            }
            BVarChar(reply, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            reply.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
                WriteValue(reply, types[i], row[i]);
        }
        Done(reply, 0x11, rows.Count);
    }

    /// <summary>
    /// The SQL Server type for each column, from its declared SQLite type, else from the value.
    /// </summary>
    private static string[] TypesOf(SqliteDataReader reader) => Enumerable.Range(0, reader.FieldCount).Select(i =>
    {
        string type;
        try { type = reader.GetDataTypeName(i).ToUpperInvariant(); }
        catch (InvalidOperationException) { type = ""; }
        return type.StartsWith("DATETIME") ? "DATETIME" : type == "BIT" ? "BIT" : type.StartsWith("INT") ? "INT" : "NVARCHAR";
    }).ToArray();

    private static void WriteValue(BinaryWriter w, string type, object value)
    {
        if (value == null)
        {
            w.Write(type == "NVARCHAR" ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
            return;
        }
        switch (type)
        {
            case "INT": w.Write((byte)4); w.Write(Convert.ToInt32(value)); break;
            case "BIT": w.Write((byte)1); w.Write(Convert.ToBoolean(value)); break;
            case "DATETIME":
                var date = (DateTime)value;
                w.Write((byte)8);
                w.Write((date.Date - Epoch).Days);
                w.Write((uint)Math.Round((date - date.Date).TotalMilliseconds * 0.3));
                break;
            default:
                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((ushort)text.Length);
                w.Write(text);
                break;
        }
    }

    /// <summary>
    /// Reads a parameter's status byte, TYPE_INFO and value.
    /// </summary>
    private static object ReadValue(BinaryReader r)
    {
        r.ReadByte();
        switch (r.ReadByte())
        {
            case 0xE7: // NVARCHAR
                r.ReadBytes(7);
                var length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            case 0x26: // INTN
                r.ReadByte();
                return r.ReadByte() switch { 0 => null, 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
            case 0x68: // BITN
                r.ReadByte();
                return r.ReadByte() == 0 ? null : r.ReadByte() != 0;
            case 0x6F: // DATETIMN
                r.ReadByte();
                return r.ReadByte() == 0 ? null : Epoch.AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() / 0.3);
            case var type:
                throw new FormatException($"Parameter type {type} is not supported.");
        }
    }

    private static (byte[], int) Read(NetworkStream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8)
                return (null, 0);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        }
        while ((header[1] & 1) == 0);
        return (message.ToArray(), header[0]);
    }

    /// <summary>
    /// Each packet goes out in one write: separate writes of header and data stall the client.
    /// </summary>
    private static void Send(NetworkStream stream, byte[] data, int packetSize)
    {
        byte id = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + length == data.Length ? 1 : 0);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = id++;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        }
        while (offset < data.Length);
    }

    private static void Token(BinaryWriter reply, byte token, Action<BinaryWriter> body)
    {
        var content = new BinaryWriter(new MemoryStream());
        body(content);
        var bytes = ((MemoryStream)content.BaseStream).ToArray();
        reply.Write(token);
        reply.Write((ushort)bytes.Length);
        reply.Write(bytes);
    }

    private static void EnvChange(BinaryWriter reply, byte type, Action<BinaryWriter> values) =>
        Token(reply, 0xE3, w => { w.Write(type); values(w); });

    private static void Error(BinaryWriter reply, string message)
    {
        Token(reply, 0xAA, w =>
        {
            w.Write(50000);
            w.Write((byte)1); // state
            w.Write((byte)16); // class
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, "SQL Server stand-in");
            BVarChar(w, "");
            w.Write(1); // line
        });
        Done(reply, 0x02, 0);
    }

    private static void Done(BinaryWriter reply, int status, long count)
    {
        reply.Write((byte)0xFD);
        reply.Write((ushort)status);
        reply.Write((ushort)0);
        reply.Write(count);
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
