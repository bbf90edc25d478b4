// Part of the SQL Server stand-in: one client connection, answered as SQL Server would, with its
// statements run on its own PostgreSQL connection.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

sealed class Session : IDisposable
{
    readonly Stream? stream;
    readonly Settings settings;
    NpgsqlConnection? connection;
    NpgsqlTransaction? transaction;
    long transactionId;
    int packetSize = 4096;
    bool noCount, formatOnly;
    string? bulkTable;
    string user = "";

    // The DONE of the last statement is held back: it ends the batch unless another statement follows.
    (ushort status, long count)? pendingDone;

    public Session(Stream? stream, Settings settings) { this.stream = stream; this.settings = settings; }

    public void Dispose()
    {
        transaction?.Dispose();
        connection?.Dispose();
        stream?.Dispose();
    }

    public async Task RunAsync()
    {
        while (true)
        {
            var message = await ReadMessageAsync();
            if (message == null) return;
            var (type, status, payload) = message.Value;
            var writer = new TdsWriter();
            switch (type)
            {
                case PacketType.PreLogin: PreLogin(writer); break;
                case PacketType.Login7: if (!Login(payload, writer)) { await SendAsync(writer); return; } break;
                case PacketType.SqlBatch:
                    Reset(status, writer);
                    var reader = new TdsReader(payload);
                    reader.SkipAllHeaders();
                    ExecuteBatch(reader.Unicode((payload.Length - reader.Position) / 2), writer);
                    break;
                case PacketType.TransactionManager: Reset(status, writer); TransactionRequest(payload, writer); break;
                case PacketType.BulkLoad: BulkLoad(payload, writer); break;
                case PacketType.Attention: writer.Done(0x0020, 0); break;
                default:
                    writer.Message(true, 50000, 1, 16, "The SQL Server stand-in does not take requests of type " + type + ".");
                    writer.Done(0x0002, 0);
                    break;
            }
            await SendAsync(writer);
        }
    }

    async Task<(byte type, byte status, byte[] payload)?> ReadMessageAsync()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type = 0, firstStatus = 0;
        bool first = true;
        while (true)
        {
            if (!await ReadExactlyAsync(header)) return null;
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var body = new byte[length - 8];
            if (!await ReadExactlyAsync(body)) return null;
            payload.Write(body);
            if (first) { type = header[0]; firstStatus = header[1]; first = false; }
            if ((header[1] & 0x01) != 0) return (type, firstStatus, payload.ToArray());
        }
    }

    async Task<bool> ReadExactlyAsync(byte[] buffer)
    {
        try
        {
            await stream!.ReadExactlyAsync(buffer);
            return true;
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or SocketException) { return false; }
    }

    async Task SendAsync(TdsWriter writer)
    {
        if (writer.IsEmpty) return;
        foreach (var packet in writer.Packets(packetSize)) await stream!.WriteAsync(packet);
        await stream!.FlushAsync();
    }

    static void PreLogin(TdsWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), terminator.
        byte[][] values = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.Byte((byte)i);
            w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
            w.Byte((byte)(values[i].Length >> 8)); w.Byte((byte)values[i].Length);
            offset += values[i].Length;
        }
        w.Byte(0xFF);
        foreach (var v in values) w.Bytes(v);
    }

    bool Login(byte[] payload, TdsWriter w)
    {
        var r = new TdsReader(payload);
        string Field(int at, bool password = false)
        {
            r.Position = at;
            int offset = r.UInt16(), chars = r.UInt16();
            var bytes = payload.AsSpan(offset, chars * 2).ToArray();
            if (password)
                for (int i = 0; i < bytes.Length; i++)
                {
                    byte b = (byte)(bytes[i] ^ 0xA5);
                    bytes[i] = (byte)((b << 4) | (b >> 4));
                }
            return System.Text.Encoding.Unicode.GetString(bytes);
        }
        r.Position = 8;
        int requested = r.Int32();
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        user = Field(40);
        string password = Field(44, password: true), database = Field(68);
        if (database == "") database = "master";
        try
        {
            Open(user, password, database);
        }
        catch (PostgresException e)
        {
            bool noDatabase = e.SqlState == "3D000";
            w.Message(true, noDatabase ? 4060 : 18456, 1, noDatabase ? (byte)11 : (byte)14,
                noDatabase ? "Cannot open database \"" + database + "\" requested by the login. The login failed." : "Login failed for user '" + user + "'.");
            w.Done(0x0002, 0);
            return false;
        }
        w.EnvChange(1, database, "master");
        w.CollationChange();
        w.LoginAck();
        w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        w.Done(0, 0);
        return true;
    }

    /// <summary>Opens the PostgreSQL connection that stands for the login's database.</summary>
    public void Open(string user, string password, string database)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = settings.PgHost,
            Port = settings.PgPort,
            Username = user,
            Password = password,
            Database = database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : database.ToLowerInvariant(),
            Options = "-c DateStyle=ISO,DMY",
            Pooling = false
        };
        connection = new NpgsqlConnection(builder.ConnectionString);
        connection.Open();
    }

    void Reset(byte status, TdsWriter w)
    {
        if ((status & 0x18) == 0) return;
        if ((status & 0x08) != 0 && transaction != null) { transaction.Rollback(); transaction = null; }
        noCount = formatOnly = false;
        bulkTable = null;
        w.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
    }

    void Done(TdsWriter w, ushort status, long count)
    {
        if (pendingDone is { } previous) w.Done((ushort)(previous.status | 0x0001), previous.count);
        pendingDone = (status, count);
    }

    /// <summary>Runs one batch; returns the error messages it gave (empty when it ran whole).</summary>
    public List<string> ExecuteBatch(string sql, TdsWriter w)
    {
        var errors = new List<string>();
        pendingDone = null;
        try
        {
            Execute(BatchParser.Parse(sql), w);
            if (pendingDone is { } last) w.Done(last.status, last.count);
            else w.Done(0, 0);
        }
        catch (Exception e)
        {
            if (pendingDone is { } previous) w.Done((ushort)(previous.status | 0x0001), previous.count);
            var (number, message) = e switch
            {
                TsqlException t => (t.Number, t.Message),
                PostgresException p => (ErrorNumber(p.SqlState), p.MessageText),
                _ => (50000, e.Message)
            };
            w.Message(true, number, 1, 16, message);
            w.Done(0x0002, 0);
            errors.Add(message);
            Console.Error.WriteLine("error " + number + ": " + message + Environment.NewLine + "  in: " + sql.Trim());
        }
        pendingDone = null;
        return errors;
    }

    static int ErrorNumber(string sqlState) => sqlState switch
    {
        "42P01" => 208,   // Invalid object name
        "42703" => 207,   // Invalid column name
        "22P02" => 245,   // Conversion failed
        "22003" => 8115,  // Arithmetic overflow
        "22001" => 8152,  // String or binary data would be truncated
        "23505" => 2627,  // Violation of a unique key
        "23502" => 515,   // Cannot insert NULL
        "42P07" => 2714,  // There is already an object named
        "42601" => 102,   // Incorrect syntax
        "22012" => 8134,  // Divide by zero
        _ => 50000
    };

    void Execute(List<Statement> statements, TdsWriter w)
    {
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case SetOptionStatement set:
                    if (set.Option == "NOCOUNT") noCount = set.On;
                    else if (set.Option == "FMTONLY") formatOnly = set.On;
                    break;
                case BlockStatement block:
                    Execute(block.Statements, w);
                    break;
                case IfStatement conditional:
                    var test = new List<Token> { new(TokenKind.Word, "SELECT"), new(TokenKind.Word, "CASE"), new(TokenKind.Word, "WHEN") };
                    test.AddRange(conditional.Condition);
                    test.Add(new Token(TokenKind.Raw, "then 1 else 0 end"));
                    var translated = Translator.Translate(test, TranCount);
                    bool holds = Convert.ToInt32(Command(translated.Sql).ExecuteScalar()) == 1;
                    Execute(holds ? conditional.Then : conditional.Else, w);
                    break;
                case ExecStatement exec:
                    Exec(exec.Tokens, w);
                    break;
                case SimpleStatement simple:
                    Run(simple.Tokens, w);
                    break;
            }
        }
    }

    string TranCount() => transaction == null ? "0" : "1";

    NpgsqlCommand Command(string sql) => new(sql, connection, transaction) { CommandTimeout = 0 };

    void Run(List<Token> tokens, TdsWriter w)
    {
        if (tokens.Count > 1 && tokens[0].Is("INSERT") && tokens[1].Is("BULK"))
        {
            // SqlBulkCopy announces the table; its rows follow in a BULK LOAD message.
            int i = 2;
            bulkTable = tokens[i].Text;
            while (i + 2 < tokens.Count && tokens[i + 1].IsSymbol(".")) { bulkTable = tokens[i + 2].Text; i += 2; }
            Done(w, 0, 0);
            return;
        }
        if (tokens.Count > 1 && tokens[0].Is("CREATE") && tokens[1].Is("DATABASE"))
        {
            Command("create database " + Translator.Identifier(tokens[2].Text)).ExecuteNonQuery();
            Done(w, 0, 0);
            return;
        }
        var translated = Translator.Translate(tokens, TranCount);
        if (formatOnly)
        {
            if (!translated.IsQuery) return;
            translated = translated with { Sql = "select * from (" + translated.Sql + ") as __fmt limit 0" };
        }
        if (transaction != null)
            foreach (var table in translated.ExclusiveLocks)
                Command("lock table " + Translator.Identifier(table) + " in exclusive mode").ExecuteNonQuery();
        if (transaction != null) Command("savepoint tsql_statement").ExecuteNonQuery();
        try
        {
            using (var reader = Command(translated.Sql).ExecuteReader())
            {
                if (reader.FieldCount > 0) Results(reader, w);
                else Done(w, (ushort)(noCount || reader.RecordsAffected < 0 ? 0 : 0x0010), Math.Max(reader.RecordsAffected, 0));
            }
            if (transaction != null) Command("release savepoint tsql_statement").ExecuteNonQuery();
        }
        catch (PostgresException) when (transaction != null)
        {
            // In SQL Server a failed statement leaves the transaction open for the caller to end.
            Command("rollback to savepoint tsql_statement").ExecuteNonQuery();
            throw;
        }
    }

    void Results(NpgsqlDataReader reader, TdsWriter w)
    {
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var values = new object?[reader.FieldCount];
            for (int i = 0; i < values.Length; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(values);
        }
        var schema = reader.GetColumnSchema();
        var columns = new List<Column>();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var c = new Column { Name = reader.GetName(i) };
            var type = reader.GetFieldType(i);
            if (type == typeof(int) || type == typeof(short) || type == typeof(long) || type == typeof(byte))
            {
                c.Type = Column.IntN;
                c.MaxLength = type == typeof(long) ? 8 : type == typeof(short) ? 2 : type == typeof(byte) ? 1 : 4;
            }
            else if (type == typeof(decimal))
            {
                c.Type = Column.DecimalN;
                int? scale = schema[i].NumericScale, precision = schema[i].NumericPrecision;
                if (precision is > 0 and <= 38 && scale is >= 0)
                {
                    c.Precision = (byte)precision.Value;
                    c.Scale = (byte)scale.Value;
                }
                else
                {
                    // An expression without a declared scale keeps the scale its values have.
                    c.Precision = 38;
                    c.Scale = (byte)Math.Min(rows.Count == 0 ? 2 : rows.Max(r => r[i] is decimal d ? (int)d.Scale : 0), 18);
                }
            }
            else if (type == typeof(double) || type == typeof(float)) { c.Type = Column.FltN; c.MaxLength = 8; }
            else if (type == typeof(bool)) { c.Type = Column.BitN; c.MaxLength = 1; }
            else if (type == typeof(DateTime)) { c.Type = Column.DateTimeN; c.MaxLength = 8; }
            else if (type == typeof(Guid)) { c.Type = Column.Guid; c.MaxLength = 16; }
            else if (type == typeof(byte[]))
            {
                c.Type = Column.BigVarBinary;
                c.MaxLength = rows.Any(r => r[i] is byte[] b && b.Length > 8000) ? 0xFFFF : 8000;
            }
            else
            {
                c.Type = Column.NVarChar;
                int? size = schema[i].ColumnSize;
                int longest = rows.Count == 0 ? 0 : rows.Max(r => r[i] == null ? 0 : Convert.ToString(r[i], CultureInfo.InvariantCulture)!.Length);
                c.MaxLength = size is > 0 and <= 4000 && longest <= size ? size.Value * 2 : longest <= 4000 ? 8000 : 0xFFFF;
            }
            columns.Add(c);
        }
        w.ColumnMetadata(columns);
        foreach (var row in rows) w.Row(columns, row);
        Done(w, (ushort)(noCount ? 0 : 0x0010), rows.Count);
    }

    void Exec(List<Token> tokens, TdsWriter w)
    {
        var name = tokens.FirstOrDefault(t => t.IsName)?.Text ?? "";
        if (!name.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))
            throw new TsqlException(2812, "Could not find stored procedure '" + name + "'.");
        // One row a column of the table: colid, name, tds_collation, collation_name (none: no COLLATE clause).
        var table = tokens.First(t => t.Kind == TokenKind.String).Text;
        using var command = Command("select a.attnum::int as colid, a.attname::text as name, null::text as tds_collation_100, null::text as collation_name " +
                                    "from pg_attribute a where a.attrelid = object_id(@table) and a.attnum > 0 and not a.attisdropped order by a.attnum");
        command.Parameters.AddWithValue("table", table);
        using var reader = command.ExecuteReader();
        Results(reader, w);
    }

    void TransactionRequest(byte[] payload, TdsWriter w)
    {
        var r = new TdsReader(payload);
        r.SkipAllHeaders();
        int request = r.UInt16();
        byte[] Descriptor() => BitConverter.GetBytes(transactionId);
        switch (request)
        {
            case 5: // begin
                transaction ??= connection!.BeginTransaction();
                transactionId++;
                w.EnvChange(8, Descriptor(), Array.Empty<byte>());
                break;
            case 7: // commit
                transaction?.Commit();
                transaction = null;
                w.EnvChange(9, Array.Empty<byte>(), Descriptor());
                break;
            case 8: // rollback
                transaction?.Rollback();
                transaction = null;
                w.EnvChange(10, Array.Empty<byte>(), Descriptor());
                break;
            default:
                w.Message(true, 50000, 1, 16, "The SQL Server stand-in does not take transaction request " + request + ".");
                w.Done(0x0002, 0);
                return;
        }
        w.Done(0, 0);
    }

    /// <summary>The rows of SqlBulkCopy: COLMETADATA, ROW tokens and DONE, inserted into the announced table.</summary>
    void BulkLoad(byte[] payload, TdsWriter w)
    {
        var r = new TdsReader(payload);
        var rows = new List<object?[]>();
        List<Column>? columns = null;
        try
        {
            while (!r.AtEnd)
            {
                byte token = r.Byte();
                if (token == 0x81) columns = r.ColumnMetadata();
                else if (token == 0xD1) rows.Add(columns!.Select(c => r.Value(c)).ToArray());
                else if (token == 0xFD) break;
                else throw new TsqlException(4804, "Unexpected token 0x" + token.ToString("X2") + " in the bulk load data.");
            }
            if (bulkTable == null || columns == null) throw new TsqlException(4804, "No INSERT BULK announced the rows.");
            var names = string.Join(", ", columns.Select(c => Translator.Identifier(c.Name)));
            var parameters = string.Join(", ", columns.Select((_, i) => "@p" + i));
            foreach (var row in rows)
            {
                using var insert = Command("insert into " + Translator.Identifier(bulkTable) + " (" + names + ") values (" + parameters + ")");
                for (int i = 0; i < row.Length; i++) insert.Parameters.AddWithValue("p" + i, row[i] ?? DBNull.Value);
                insert.ExecuteNonQuery();
            }
            w.Done(0x0010, rows.Count);
        }
        catch (Exception e) when (e is TsqlException or PostgresException)
        {
            w.Message(true, e is TsqlException t ? t.Number : 4819, 1, 16, e is PostgresException p ? p.MessageText : e.Message);
            w.Done(0x0002, 0);
        }
        finally { bulkTable = null; }
    }
}
