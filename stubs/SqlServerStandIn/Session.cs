// A stand-in for SQL Server, used only for development and tests: one client connection, spoken in TDS 7.4
// (pre-login, LOGIN7, SQL batches, RPC), whose statements run, rewritten, on a PostgreSQL session of its own.
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

sealed class Session(TcpClient client, Options options)
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    readonly NetworkStream _stream = client.GetStream();
    int _packetSize = 4096;
    byte _packetId;
    NpgsqlConnection? _pg;
    string _login = "";

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, message) = ReadMessage();
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: if (!Login(message)) return; break;
                    case 0x01 when _pg != null: Batch(message); break;
                    case 0x03 when _pg != null: Rpc(message); break;
                    // The reply is a DONE with the attention flag, and nothing is cancelled,
                    // because each request runs to its end before the next message is read. SQL
                    // Server instead stops the running request.
                    case 0x06: Send(new W().Done(0xFD, 0x20, 0, 0)); break;
                    default: return;
                }
            }
        }
        catch (Exception e)
        {
            if (e is not (IOException or EndOfStreamException or SocketException or ObjectDisposedException))
                Console.Error.WriteLine("connection closed after an error: " + e);
        }
        finally
        {
            _pg?.Dispose();
            client.Dispose();
        }
    }

    (int Type, byte[] Message) ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        int type;
        while (true)
        {
            _stream.ReadExactly(header);
            type = header[0];
            var part = new byte[((header[2] << 8) | header[3]) - 8];
            _stream.ReadExactly(part);
            body.Write(part);
            if ((header[1] & 0x01) != 0) return (type, body.ToArray());
        }
    }

    void Send(W w)
    {
        var data = w.ToArray();
        int chunk = _packetSize - 8, offset = 0;
        do
        {
            int n = Math.Min(chunk, data.Length - offset);
            bool last = offset + n >= data.Length;
            int length = n + 8;
            _stream.Write([0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, ++_packetId, 0]);
            _stream.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION = NOT_SUP, INSTOPT, THREADID (empty), MARS off.
        var w = new W();
        (byte Token, int Length)[] items = [(0, 6), (1, 1), (2, 1), (3, 0), (4, 1)];
        int offset = items.Length * 5 + 1;
        foreach (var (token, length) in items)
        {
            w.U8(token).U8((byte)(offset >> 8)).U8((byte)offset).U8(0).U8((byte)length);
            offset += length;
        }
        w.U8(0xFF).Raw([16, 0, 0x03, 0xE8, 0, 0]).U8(0x02).U8(0).U8(0);
        Send(w);
    }

    bool Login(byte[] m)
    {
        int U16(int at) => m[at] | (m[at + 1] << 8);
        string Text(int at) => Encoding.Unicode.GetString(m, U16(at), U16(at + 2) * 2);
        int size = BitConverter.ToInt32(m, 8);
        _packetSize = size < 512 || size > 32767 ? 4096 : size;
        var password = new byte[U16(46) * 2];
        for (int k = 0; k < password.Length; k++)
        {
            int b = m[U16(44) + k] ^ 0xA5;
            password[k] = (byte)(((b & 0x0F) << 4) | (b >> 4));
        }
        string user = Text(40), database = Text(68);
        var w = new W();
        if (!user.Equals(options.User, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(password) != options.Password)
            return Refuse(w.Error(18456, 14, $"Login failed for user '{user}'."));
        if (database.Length > 0 && !database.Equals(options.Database, StringComparison.OrdinalIgnoreCase))
            return Refuse(w.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed."));
        try
        {
            _login = user;
            OpenPg();
        }
        catch (NpgsqlException e)
        {
            return Refuse(w.Error(4060, 11, "The PostgreSQL database behind the stand-in is not reachable: " + e.Message));
        }
        w.EnvChange(1, options.Database, "master");
        w.Token(0xE3, b => b.U8(7).U8((byte)Collation.Length).Raw(Collation).U8(0));
        w.EnvChange(2, "us_english", "");
        w.Token(0xAD, b => b.U8(1).Raw([0x74, 0, 0, 0x04]).BVarchar("Microsoft SQL Server").Raw([16, 0, 0x03, 0xE8]));
        w.EnvChange(4, _packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        Send(w.Done(0xFD, 0, 0, 0));
        return true;
    }

    /// <summary>Opens the PostgreSQL session: search_path dbo then the stand-in's schema, and what DB_NAME() etc. answer.</summary>
    void OpenPg()
    {
        _pg?.Dispose();
        _pg = new NpgsqlConnection(options.Pg);
        _pg.Open();
        using var init = new NpgsqlCommand(
            "SELECT set_config('search_path', 'dbo, standin', false), set_config('standin.db', @db, false), " +
            "set_config('standin.login', @login, false), set_config('standin.server', @server, false)", _pg);
        init.Parameters.AddWithValue("db", options.Database);
        init.Parameters.AddWithValue("login", _login);
        init.Parameters.AddWithValue("server", Environment.MachineName);
        init.ExecuteNonQuery();
    }

    bool Refuse(W w)
    {
        Send(w.Done(0xFD, 0x02, 0, 0));
        return false;
    }

    static int SkipAllHeaders(byte[] m) => BitConverter.ToInt32(m, 0);

    void Batch(byte[] m)
    {
        int p = SkipAllHeaders(m);
        Execute(Encoding.Unicode.GetString(m, p, m.Length - p), [], false);
    }

    void Rpc(byte[] m)
    {
        var r = new R(m, SkipAllHeaders(m));
        int nameLength = r.U16();
        // Of the well-known procedure ids, only 10 (sp_executesql) is recognised, and any other id
        // leaves the name empty. SQL Server also runs sp_prepare, sp_execute and the other listed
        // ids.
        string name = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Text(nameLength * 2);
        r.U16();
        var parameters = new List<NpgsqlParameter>();
        try
        {
            while (r.More && r.Peek != 0x80 && r.Peek != 0xFF) parameters.Add(ReadParameter(r));
        }
        catch (Exception e)
        {
            Send(new W().Error(50000, 16, "The stand-in cannot read this RPC: " + e.Message).Done(0xFE, 0x02, 0, 0));
            return;
        }
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && parameters.Count > 0)
        {
            Execute(parameters[0].Value as string ?? "", parameters.Skip(2).ToList(), true);
            return;
        }
        // A stored procedure by its name as sent: Name, [Name], dbo.Name or [dbo].[Name].
        var parts = name.Replace("[", "").Replace("]", "").Split('.');
        string schema = parts.Length > 1 ? parts[^2] : "dbo";
        // Parameters read for a named procedure are dropped, and the CALL passes none. SQL Server
        // instead binds them to the procedure's parameters.
        Execute(null, [], true, $"CALL {TSql.PgName(schema)}.{TSql.PgName(parts[^1])}()");
    }

    static NpgsqlParameter ReadParameter(R r)
    {
        string name = r.Text(r.U8() * 2).TrimStart('@');
        r.U8();
        byte type = r.U8();
        object? value;
        NpgsqlDbType pgType;
        switch (type)
        {
            case 0xE7 or 0xA7 or 0xEF or 0xAF:
            {
                int max = r.U16();
                r.Skip(5);
                byte[]? bytes;
                if (max == 0xFFFF) bytes = r.Plp();
                else bytes = r.U16() is var n && n != 0xFFFF ? r.Bytes(n) : null;
                value = bytes == null ? null : (type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
                pgType = NpgsqlDbType.Text;
                break;
            }
            case 0x63 or 0x23:
            {
                r.I32();
                r.Skip(5);
                int n = r.I32();
                value = n < 0 ? null : (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(r.Bytes(n));
                pgType = NpgsqlDbType.Text;
                break;
            }
            case 0x26:
            {
                int max = r.U8(), n = r.U8();
                value = n switch { 0 => null, 1 => (short)r.U8(), 2 => (short)r.U16(), 4 => r.I32(), _ => r.I64() };
                if (max <= 2 && value != null) value = (short)System.Convert.ToInt32(value);
                pgType = max <= 2 ? NpgsqlDbType.Smallint : max == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Bigint;
                break;
            }
            case 0x68:
                r.U8();
                value = r.U8() == 0 ? null : r.U8() != 0;
                pgType = NpgsqlDbType.Boolean;
                break;
            case 0x6D:
                r.U8();
                value = r.U8() switch { 0 => null, 4 => (double)BitConverter.ToSingle(r.Bytes(4)), _ => BitConverter.ToDouble(r.Bytes(8)) };
                pgType = NpgsqlDbType.Double;
                break;
            case 0x2A or 0x28:
            {
                int scale = type == 0x2A ? r.U8() : 0, n = r.U8();
                value = null;
                if (n > 0)
                {
                    long time = type == 0x2A ? (long)r.UInt(n - 3) : 0;
                    for (int s = scale; s < 7; s++) time *= 10;
                    value = new DateTime((long)r.UInt(3) * TimeSpan.TicksPerDay + time, DateTimeKind.Unspecified);
                }
                pgType = type == 0x2A ? NpgsqlDbType.Timestamp : NpgsqlDbType.Date;
                break;
            }
            case 0x6A or 0x6C:
            {
                r.U8();
                r.U8();
                int scale = r.U8(), n = r.U8();
                value = null;
                if (n > 0)
                {
                    bool positive = r.U8() == 1;
                    decimal d = (decimal)new BigInteger(r.Bytes(n - 1), isUnsigned: true);
                    for (int s = 0; s < scale; s++) d /= 10;
                    value = positive ? d : -d;
                }
                pgType = NpgsqlDbType.Numeric;
                break;
            }
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
        return new NpgsqlParameter(name, pgType) { Value = value ?? DBNull.Value };
    }

    /// <summary>Runs one T-SQL batch (rewritten) or a PostgreSQL CALL and answers in TDS; a failure answers ERROR.</summary>
    void Execute(string? tsql, List<NpgsqlParameter> parameters, bool rpc, string? pgSql = null)
    {
        byte inner = (byte)(rpc ? 0xFF : 0xFD);
        var w = new W();
        Translation? translation = null;
        try
        {
            if (_pg!.State != System.Data.ConnectionState.Open) OpenPg();
            translation = tsql == null ? null : TSql.Translate(tsql);
            string sql = translation?.Sql ?? pgSql!;
            if (sql.Trim().Length == 0)
            {
                Send(rpc ? w.ReturnStatus().Done(0xFE, 0, 0, 0) : w.Done(0xFD, 0, 0, 0));
                return;
            }
            using var command = new NpgsqlCommand(sql, _pg) { CommandTimeout = 300 };
            command.Parameters.AddRange(parameters.ToArray());
            if (translation?.DefinitionName != null)
            {
                command.Parameters.AddWithValue("standin_name", translation.DefinitionName);
                command.Parameters.AddWithValue("standin_definition", tsql!);
            }
            using (var reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount > 0) WriteResultSet(w, reader, inner);
                } while (reader.NextResult());
                int affected = reader.RecordsAffected;
                if (rpc)
                {
                    if (affected >= 0) w.Done(0xFF, 0x11, 0, affected);
                    // The return status is always 0, whereas SQL Server reports the value the
                    // procedure returned.
                    w.ReturnStatus().Done(0xFE, 0, 0, 0);
                }
                else w.Done(0xFD, (ushort)(affected >= 0 ? 0x10 : 0), 0, Math.Max(affected, 0));
            }
        }
        catch (Exception e)
        {
            var (number, severity) = MapError(e);
            w = new W().Error(number, severity, (e as PostgresException)?.MessageText ?? e.Message, Line(e, translation)).Done((byte)(rpc ? 0xFE : 0xFD), 0x02, 0, 0);
        }
        Send(w);
    }

    /// <summary>208 missing object, 207 missing column, RAISERROR as 50000 with its severity, 50000 otherwise.</summary>
    static (int Number, byte Severity) MapError(Exception e)
    {
        if (e is not PostgresException pg) return (50000, 16);
        byte severity = 16;
        if (pg.SqlState == "P0001" && pg.Hint?.StartsWith("severity ") == true && byte.TryParse(pg.Hint[9..], out var s)) severity = s;
        // Only a missing table and a missing column get their SQL Server error numbers, and every
        // other failure is 50000. SQL Server gives each error its specific number.
        return (pg.SqlState switch { "42P01" => 208, "42703" => 207, _ => 50000 }, severity);
    }

    /// <summary>
    /// The batch line of an error: the rewrite keeps line breaks, so the line in the failing statement holds; in a
    /// DO block, PL/pgSQL's line less the two lines the block adds before the batch.
    /// </summary>
    static int Line(Exception e, Translation? translation)
    {
        if (e is not PostgresException pg) return 1;
        if (pg.Position > 0 && translation != null)
        {
            string text = translation.Sql[translation.Statement..];
            return 1 + text[..Math.Min(pg.Position - 1, text.Length)].Count(c => c == '\n');
        }
        var m = System.Text.RegularExpressions.Regex.Match(pg.Where ?? "", @"line (\d+)");
        return m.Success ? Math.Max(1, int.Parse(m.Groups[1].Value) - 2) : 1;
    }

    static void WriteResultSet(W w, NpgsqlDataReader reader, byte doneToken)
    {
        int count = reader.FieldCount;
        var kinds = new char[count];
        for (int c = 0; c < count; c++)
        {
            var t = reader.GetFieldType(c);
            kinds[c] = t == typeof(short) || t == typeof(int) || t == typeof(byte) ? 'i' : t == typeof(long) ? 'l'
                : t == typeof(bool) ? 'b' : t == typeof(float) || t == typeof(double) ? 'f' : t == typeof(decimal) ? 'd'
                : t == typeof(DateTime) ? 't' : t == typeof(DateOnly) ? 'D' : 's';
        }
        var rows = new List<object[]>();
        var scales = new byte[count];
        while (reader.Read())
        {
            var row = new object[count];
            for (int c = 0; c < count; c++)
            {
                row[c] = reader.IsDBNull(c) ? DBNull.Value : reader.GetValue(c);
                if (row[c] is decimal d) scales[c] = Math.Max(scales[c], d.Scale);
            }
            rows.Add(row);
        }
        w.U8(0x81).U16((ushort)count);
        for (int c = 0; c < count; c++)
        {
            w.Raw([0, 0, 0, 0, 0x01, 0x00]);
            // The metadata is coarser than SQL Server's. Every integer narrower than bigint is
            // described as int, and every decimal as decimal(38) with the largest scale seen in
            // the rows. Text and any other type become nvarchar(max).
            _ = kinds[c] switch
            {
                'i' => w.U8(0x26).U8(4),
                'l' => w.U8(0x26).U8(8),
                'b' => w.U8(0x68).U8(1),
                'f' => w.U8(0x6D).U8(8),
                'd' => w.U8(0x6A).U8(17).U8(38).U8(scales[c]),
                't' => w.U8(0x2A).U8(7),
                'D' => w.U8(0x28),
                _ => w.U8(0xE7).U16(0xFFFF).Raw(Collation),
            };
            string name = reader.GetName(c);
            w.BVarchar(name == "?column?" ? "" : name);
        }
        foreach (var row in rows)
        {
            w.U8(0xD1);
            for (int c = 0; c < count; c++) WriteValue(w, kinds[c], scales[c], row[c]);
        }
        w.Done(doneToken, 0x11, 0xC1, rows.Count);
    }

    static void WriteValue(W w, char kind, byte scale, object v)
    {
        bool isNull = v is DBNull;
        switch (kind)
        {
            case 'i': if (isNull) w.U8(0); else w.U8(4).I32(System.Convert.ToInt32(v)); break;
            case 'l': if (isNull) w.U8(0); else w.U8(8).I64((long)v); break;
            case 'b': if (isNull) w.U8(0); else w.U8(1).U8((byte)((bool)v ? 1 : 0)); break;
            case 'f': if (isNull) w.U8(0); else w.U8(8).Raw(BitConverter.GetBytes(System.Convert.ToDouble(v))); break;
            case 'd':
                if (isNull) { w.U8(0); break; }
                decimal d = (decimal)v;
                var magnitude = BigInteger.Parse(Math.Abs(d).ToString("F" + scale, CultureInfo.InvariantCulture).Replace(".", ""));
                var bytes = new byte[16];
                magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
                w.U8(17).U8((byte)(d < 0 ? 0 : 1)).Raw(bytes);
                break;
            case 't':
                if (isNull) { w.U8(0); break; }
                var t = (DateTime)v;
                w.U8(8).Raw(BitConverter.GetBytes(t.TimeOfDay.Ticks)[..5]).Raw(BitConverter.GetBytes(t.Date.Ticks / TimeSpan.TicksPerDay)[..3]);
                break;
            case 'D':
                if (isNull) w.U8(0);
                else w.U8(3).Raw(BitConverter.GetBytes(((DateOnly)v).DayNumber)[..3]);
                break;
            default:
                if (isNull) { w.Raw(BitConverter.GetBytes(ulong.MaxValue)); break; }
                var text = Encoding.Unicode.GetBytes(System.Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
                w.Raw(BitConverter.GetBytes((ulong)text.Length));
                if (text.Length > 0) w.I32(text.Length).Raw(text);
                w.I32(0);
                break;
        }
    }
}

/// <summary>Builds a TDS response (little-endian).</summary>
sealed class W
{
    readonly MemoryStream _m = new();
    public byte[] ToArray() => _m.ToArray();
    public W U8(byte b) { _m.WriteByte(b); return this; }
    public W U16(ushort v) => Raw(BitConverter.GetBytes(v));
    public W I32(int v) => Raw(BitConverter.GetBytes(v));
    public W I64(long v) => Raw(BitConverter.GetBytes(v));
    public W Raw(byte[] b) { _m.Write(b); return this; }
    public W BVarchar(string s) => U8((byte)s.Length).Raw(Encoding.Unicode.GetBytes(s));

    public W Token(byte token, Action<W> body)
    {
        var b = new W();
        body(b);
        var bytes = b.ToArray();
        return U8(token).U16((ushort)bytes.Length).Raw(bytes);
    }

    public W EnvChange(byte type, string value, string old) => Token(0xE3, b => b.U8(type).BVarchar(value).BVarchar(old));

    public W Error(int number, byte severity, string message, int line = 1)
    {
        if (message.Length > 4000) message = message[..4000];
        // The error names the server SQLSTANDIN and gives no procedure name, whereas SQL Server
        // gives its own server name and the failing procedure.
        return Token(0xAA, b => b.I32(number).U8(1).U8(severity).U16((ushort)message.Length)
            .Raw(Encoding.Unicode.GetBytes(message)).BVarchar("SQLSTANDIN").BVarchar("").I32(line));
    }

    public W Done(byte token, ushort status, ushort command, long count) => U8(token).U16(status).U16(command).I64(count);
    public W ReturnStatus() => U8(0x79).I32(0);
}

/// <summary>Reads a TDS request (little-endian).</summary>
sealed class R(byte[] m, int p)
{
    public bool More => p < m.Length;
    public byte Peek => m[p];
    public byte U8() => m[p++];
    public int U16() { int v = m[p] | (m[p + 1] << 8); p += 2; return v; }
    public int I32() { int v = BitConverter.ToInt32(m, p); p += 4; return v; }
    public long I64() { long v = BitConverter.ToInt64(m, p); p += 8; return v; }
    public ulong UInt(int n) { ulong v = 0; for (int k = n - 1; k >= 0; k--) v = (v << 8) | m[p + k]; p += n; return v; }
    public void Skip(int n) => p += n;
    public byte[] Bytes(int n) { var b = m[p..(p + n)]; p += n; return b; }
    public string Text(int bytes) => Encoding.Unicode.GetString(Bytes(bytes));

    /// <summary>A PLP value: total length (all ones = NULL), then chunks up to a zero length.</summary>
    public byte[]? Plp()
    {
        if ((ulong)I64() == ulong.MaxValue) return null;
        var all = new MemoryStream();
        for (int n = I32(); n > 0; n = I32()) all.Write(Bytes(n));
        return all.ToArray();
    }
}
