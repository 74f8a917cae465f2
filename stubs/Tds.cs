// Stand-in for SQL Server: TDS 7.4 without encryption (Encrypt=False), tables in memory, and the two statement
// shapes that the site sends: INSERT INTO t (columns) VALUES (@parameters) and SELECT columns FROM t.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

static class Tds
{
    static readonly Dictionary<string, List<Dictionary<string, string?>>> Tables = new(StringComparer.OrdinalIgnoreCase);
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public static void Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client.GetStream())); // a statement it can't run ends the connection
            }
        });
    }

    static void Serve(Stream stream)
    {
        using (stream)
            while (true)
            {
                var header = new byte[8];
                var message = new MemoryStream();
                do
                {
                    stream.ReadExactly(header);
                    var body = new byte[(header[2] << 8 | header[3]) - 8];
                    stream.ReadExactly(body);
                    message.Write(body);
                } while ((header[1] & 0x01) == 0);
                var reply = new MemoryStream();
                message.Position = 0;
                Answer(header[0], new BinaryReader(message), new BinaryWriter(reply));
                var payload = reply.ToArray();
                for (int offset = 0, id = 1, size = 4088; ; offset += size, id++)
                {
                    int length = Math.Min(size, payload.Length - offset);
                    bool last = offset + length == payload.Length;
                    stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0]);
                    stream.Write(payload, offset, length);
                    if (last) break;
                }
            }
    }

    static void Answer(byte type, BinaryReader request, BinaryWriter reply)
    {
        switch (type)
        {
            case 0x12: // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
                reply.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                break;
            case 0x10: // LOGIN7: the collation, LOGINACK, DONE
                var program = Encoding.Unicode.GetBytes("stand-in");
                // Any login is accepted here without checking the user or password, where SQL
                // Server refuses wrong credentials.
                reply.Write([0xE3, 8, 0, 7, 5, .. Collation, 0, 0xAD, (byte)(10 + program.Length), 0, 1, 0x74, 0, 0, 4, (byte)(program.Length / 2), .. program, 0, 0, 0, 0]);
                Done(reply, 0, 0, 0);
                break;
            case 0x01: // SQL batch
                request.BaseStream.Position = request.ReadInt32();
                Execute(reply, Encoding.Unicode.GetString(request.ReadBytes((int)request.BaseStream.Length)), []);
                break;
            case 0x03: // RPC: sp_executesql with the statement, the declarations, then the values by name, all nvarchar
                request.BaseStream.Position = request.ReadInt32();
                var nameLength = request.ReadUInt16();
                request.ReadBytes((nameLength == 0xFFFF ? 1 : nameLength) * 2 + 2);
                var parameters = new List<(string Name, string? Value)>();
                while (request.BaseStream.Position < request.BaseStream.Length)
                {
                    var name = Encoding.Unicode.GetString(request.ReadBytes(request.ReadByte() * 2));
                    request.ReadBytes(2);
                    var maxLength = request.ReadUInt16();
                    request.ReadBytes(5);
                    string? value = null;
                    if (maxLength == 0xFFFF)
                    {
                        if (request.ReadInt64() != -1)
                        {
                            var bytes = new MemoryStream();
                            for (int chunk; (chunk = request.ReadInt32()) > 0;) bytes.Write(request.ReadBytes(chunk));
                            value = Encoding.Unicode.GetString(bytes.ToArray());
                        }
                    }
                    else if (request.ReadUInt16() is var length && length != 0xFFFF)
                        value = Encoding.Unicode.GetString(request.ReadBytes(length));
                    parameters.Add((name, value));
                }
                Execute(reply, parameters[0].Value!, parameters.Skip(2).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase));
                break;
        }
    }

    static void Execute(BinaryWriter reply, string sql, Dictionary<string, string?> values)
    {
        var insert = Regex.Match(sql, @"^\s*INSERT\s+INTO\s+(\w+)\s*\(([^)]*)\)\s*VALUES\s*\(([^)]*)\)\s*;?\s*$", RegexOptions.IgnoreCase);
        var select = Regex.Match(sql, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (insert.Success)
        {
            var columns = Names(insert.Groups[2].Value);
            var parameters = Names(insert.Groups[3].Value);
            var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // Any column name is accepted and no type or constraint is checked, while SQL Server
            // refuses columns the table lacks.
            for (int i = 0; i < columns.Length; i++) row[columns[i]] = values[parameters[i]];
            lock (Tables) Table(insert.Groups[1].Value).Add(row);
            Done(reply, 0x10, 0xC3, 1);
            return;
        }
        var selected = Names(select.Success ? select.Groups[1].Value : throw new NotSupportedException(sql));
        List<Dictionary<string, string?>> rows;
        // Rows come back in the order they were inserted, while SQL Server promises no order
        // without ORDER BY.
        lock (Tables) rows = Table(select.Groups[2].Value).ToList();
        reply.Write((byte)0x81); // COLMETADATA: every column as nvarchar(max)
        reply.Write((short)selected.Length);
        foreach (var column in selected)
            reply.Write([0, 0, 0, 0, 9, 0, 0xE7, 0xFF, 0xFF, .. Collation, (byte)column.Length, .. Encoding.Unicode.GetBytes(column)]);
        foreach (var row in rows)
        {
            reply.Write((byte)0xD1);
            foreach (var column in selected)
            {
                // A column that no insert gave comes back as NULL here, where SQL Server refuses a
                // column the table lacks.
                var bytes = row.GetValueOrDefault(column) is string value ? Encoding.Unicode.GetBytes(value) : null;
                reply.Write(bytes?.LongLength ?? -1);
                if (bytes?.Length > 0) reply.Write([.. BitConverter.GetBytes(bytes.Length), .. bytes]);
                if (bytes != null) reply.Write(0);
            }
        }
        Done(reply, 0x10, 0xC1, rows.Count);
    }

    static string[] Names(string list) => list.Split(',').Select(name => name.Trim().Trim('[', ']')).ToArray();

    /// <summary>
    /// An unknown table name quietly creates an empty table, where SQL Server fails with an invalid
    /// object name error.
    /// </summary>
    static List<Dictionary<string, string?>> Table(string name) => Tables.TryGetValue(name, out var table) ? table : Tables[name] = [];

    static void Done(BinaryWriter reply, short status, short command, long count)
    {
        reply.Write((byte)0xFD);
        reply.Write(status);
        reply.Write(command);
        reply.Write(count);
    }
}
