// Stand-in for SQL Azure: a TDS server on 127.0.0.1 that speaks the part of the protocol SqlClient
// uses here (pre-login without encryption, login, SQL batch, RPC, transaction requests) and hands the
// work to PostgreSQL. Arguments: [port (1433)] [PostgreSQL host (127.0.0.1)].
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
listener.Start();
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() =>
    {
        using (client)
        using (var session = new Session(client.GetStream(), args.Length > 1 ? args[1] : "127.0.0.1"))
            try { session.Serve(); }
            catch (IOException) { } // the client went away
    });
}

class Session(Stream stream, string postgresHost) : IDisposable
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    NpgsqlConnection? db;
    BinaryWriter w = new(new MemoryStream());
    byte packetId;

    public void Serve()
    {
        while (true)
        {
            byte type = Read(out byte[] p);
            var r = new BinaryReader(new MemoryStream(p));
            w = new BinaryWriter(new MemoryStream());
            try
            {
                switch (type)
                {
                    case 18: // pre-login: version 11.0, encryption not supported
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
                        break;
                    case 16:
                        if (!Login(p)) { Send(); return; }
                        break;
                    case 1:
                        r.BaseStream.Position = r.ReadInt32(); // past ALL_HEADERS
                        Batch(Encoding.Unicode.GetString(r.ReadBytes(p.Length)));
                        break;
                    case 3:
                        Rpc(r);
                        break;
                    case 14: // transaction manager: begin, commit or rollback, with the descriptor in ENVCHANGE
                        r.BaseStream.Position = r.ReadInt32();
                        int request = r.ReadUInt16();
                        new NpgsqlCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", db).ExecuteNonQuery();
                        // Every transaction gets descriptor 1, where SQL Server gives each
                        // transaction its own.
                        byte[] descriptor = BitConverter.GetBytes(1L);
                        if (request == 5) EnvChange(8, descriptor, []);
                        else EnvChange((byte)(request == 7 ? 9 : 10), [], descriptor);
                        Done(0xFD, 0, 0);
                        break;
                    case 6: // attention
                        // Attention is only acknowledged and nothing is cancelled, unlike SQL
                        // Server, which stops the running request.
                        Done(0xFD, 0x20, 0);
                        break;
                    default:
                        throw new NotSupportedException($"TDS packet type {type}");
                }
            }
            catch (Exception e) when (e is not IOException)
            {
                w = new BinaryWriter(new MemoryStream());
                Error(e.Message);
                Done((byte)(type == 3 ? 0xFE : 0xFD), 2, 0);
            }
            Send();
        }
    }

    /// <summary>
    /// Any login is passed on to PostgreSQL: the user name, the unscrambled password and the
    /// lowercased database name form its connection string; unlike SQL Server, which also sends
    /// database, language and packet-size ENVCHANGEs, only the collation is announced.
    /// </summary>
    bool Login(byte[] p)
    {
        string Field(int at, bool scrambled = false) => Encoding.Unicode.GetString(p
            .Skip(BitConverter.ToUInt16(p, at)).Take(BitConverter.ToUInt16(p, at + 2) * 2)
            .Select(b => scrambled ? (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) : b).ToArray());
        db = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
        {
            Host = postgresHost, Database = Field(68).ToLowerInvariant(), Username = Field(40), Password = Field(44, true),
        }.ConnectionString);
        try { db.Open(); }
        catch (Exception e)
        {
            Error("Login failed: " + e.Message, 18456);
            Done(0xFD, 2, 0);
            return false;
        }
        EnvChange(7, Collation, []);
        const string program = "SqlAzure";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + program.Length * 2));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); // TDS 7.4
        BVarChar(program);
        w.Write(new byte[] { 11, 0, 0, 0 });
        Done(0xFD, 0, 0);
        return true;
    }

    void Batch(string sql)
    {
        using var reader = new NpgsqlCommand(Plain(sql), db).ExecuteReader();
        do
        {
            if (reader.FieldCount == 0) continue;
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                w.Write(0); // user type
                // Every column is flagged nullable, unlike SQL Server, which reports each column's
                // real nullability.
                w.Write((ushort)1); // nullable
                TypeInfo(reader.GetFieldType(i));
                BVarChar(reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++) Value(reader.GetFieldType(i), reader.GetValue(i));
            }
            Done(0xFD, 0x11, rows);
        } while (reader.NextResult());
        Done(0xFD, 0x10, Math.Max(reader.RecordsAffected, 0));
    }

    // An RPC by name becomes CALL name(param => $1, ...); output parameters come back from the CALL's row.
    void Rpc(BinaryReader r)
    {
        r.BaseStream.Position = r.ReadInt32();
        int nameLength = r.ReadUInt16();
        if (nameLength == 0xFFFF) throw new NotSupportedException("RPC by procedure id");
        string procedure = Unicode(r, nameLength * 2);
        r.ReadUInt16(); // option flags
        var command = new NpgsqlCommand("", db);
        var outputs = new List<(string Name, Type Type)>();
        var arguments = new List<string>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Unicode(r, r.ReadByte() * 2);
            bool output = (r.ReadByte() & 1) != 0;
            byte tdsType = r.ReadByte();
            (Type type, NpgsqlDbType dbType, object value) = tdsType switch
            {
                0xE7 => (typeof(string), NpgsqlDbType.Text, NVarChar(r)),
                0x24 => (typeof(Guid), NpgsqlDbType.Uuid, Fixed(r, b => new Guid(b))),
                0x26 => (typeof(int), NpgsqlDbType.Integer, Fixed(r, b => BitConverter.ToInt32(b))),
                _ => throw new NotSupportedException($"TDS parameter type {tdsType:X2}"),
            };
            command.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = dbType, Value = value });
            arguments.Add($"{name.TrimStart('@')} => ${arguments.Count + 1}");
            if (output) outputs.Add((name, type));
        }
        command.CommandText = $"CALL {Plain(procedure)}({string.Join(", ", arguments)})";
        using (var reader = command.ExecuteReader())
        {
            bool row = reader.Read();
            for (int i = 0; i < outputs.Count; i++)
            {
                (string name, Type type) = outputs[i];
                w.Write((byte)0xAC);
                w.Write((ushort)i);
                BVarChar(name);
                w.Write((byte)1); // output parameter
                w.Write(0);
                w.Write((ushort)1);
                TypeInfo(type);
                Value(type, row ? reader[name.TrimStart('@')] : DBNull.Value);
            }
        }
        Done(0xFE, 0, 0);
    }

    public void Dispose() => db?.Dispose();

    /// <summary>
    /// Brackets are simply removed, so bracketed names reach PostgreSQL unquoted, unlike SQL
    /// Server, where brackets delimit an identifier.
    /// </summary>
    static string Plain(string sql) => Regex.Replace(sql, @"\[([^\]]*)\]", "$1");

    static string Unicode(BinaryReader r, int bytes) => Encoding.Unicode.GetString(r.ReadBytes(bytes));

    static object NVarChar(BinaryReader r)
    {
        int maxLength = r.ReadUInt16();
        r.ReadBytes(5); // collation
        if (maxLength != 0xFFFF)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? DBNull.Value : Unicode(r, length);
        }
        if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value; // PLP: total length, then chunks
        var text = new StringBuilder();
        for (int chunk; (chunk = r.ReadInt32()) > 0;) text.Append(Unicode(r, chunk));
        return text.ToString();
    }

    static object Fixed(BinaryReader r, Func<byte[], object> convert)
    {
        r.ReadByte(); // maximum length
        int length = r.ReadByte();
        return length == 0 ? DBNull.Value : convert(r.ReadBytes(length));
    }

    /// <summary>
    /// Only int, long, Guid and bool keep a TDS type of their own; every other column goes out as
    /// Unicode text, unlike SQL Server, which sends each column's own type.
    /// </summary>
    static (byte Type, int Length) Tds(Type type) =>
        type == typeof(int) ? ((byte)0x26, 4) : type == typeof(long) ? ((byte)0x26, 8) :
        type == typeof(Guid) ? ((byte)0x24, 16) : type == typeof(bool) ? ((byte)0x68, 1) : ((byte)0xE7, 8000);

    void TypeInfo(Type type)
    {
        (byte tdsType, int length) = Tds(type);
        w.Write(tdsType);
        if (tdsType != 0xE7) { w.Write((byte)length); return; }
        w.Write((ushort)length);
        w.Write(Collation);
    }

    void Value(Type type, object value)
    {
        (byte tdsType, int length) = Tds(type);
        if (tdsType == 0xE7)
        {
            byte[] text = value is DBNull ? [] : Encoding.Unicode.GetBytes(value.ToString()!);
            w.Write((ushort)(value is DBNull ? 0xFFFF : text.Length));
            w.Write(text);
        }
        else if (value is DBNull) w.Write((byte)0);
        else
        {
            w.Write((byte)length);
            w.Write(value switch
            {
                Guid g => g.ToByteArray(),
                bool b => [(byte)(b ? 1 : 0)],
                _ => BitConverter.GetBytes(Convert.ToInt64(value))[..length],
            });
        }
    }

    void BVarChar(string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)newValue.Length);
        w.Write(newValue);
        w.Write((byte)oldValue.Length);
        w.Write(oldValue);
    }

    /// <summary>
    /// Database errors get number 50000 with state 1 and class 16, unlike SQL Server, which reports
    /// each error's own number and severity.
    /// </summary>
    void Error(string message, int number = 50000)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + message.Length * 2));
        w.Write(number);
        w.Write(new byte[] { 1, 16 }); // state, class
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write(new byte[] { 0, 0 }); // server and procedure names
        w.Write(0); // line
    }

    void Done(byte token, ushort status, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    byte Read(out byte[] payload)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(data);
            message.Write(data);
        } while ((header[1] & 1) == 0);
        payload = message.ToArray();
        return header[0];
    }

    // The response goes out as tabular-result packets of at most 4096 bytes.
    void Send()
    {
        byte[] tokens = ((MemoryStream)w.BaseStream).ToArray();
        // The packet size the client asked for at login is ignored, unlike SQL Server, which uses
        // the size agreed then.
        for (int at = 0; at == 0 || at < tokens.Length; at += 4088)
        {
            int length = Math.Min(4088, tokens.Length - at);
            stream.Write([4, (byte)(at + length >= tokens.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0]);
            stream.Write(tokens, at, length);
        }
    }
}
