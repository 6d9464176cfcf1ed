// One client connection of the SQL Server stand-in: reads TDS messages and answers them from SQLite.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

class Session
{
    const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
    static long lastTransaction;

    readonly NetworkStream stream;
    readonly SqliteConnection db = new(Program.ConnectionString);
    long transaction;

    public Session(Socket socket)
    {
        stream = new NetworkStream(socket, true);
    }

    public void Run()
    {
        try
        {
            db.Open();
            while (ReadMessage(out byte type, out byte[] payload))
            {
                var w = new TdsWriter();
                switch (type)
                {
                    case PreLogin: PreLoginResponse(w); break;
                    case Login7: LoginResponse(w); break;
                    case SqlBatch: Batch(new TdsReader(payload), w); break;
                    case Rpc: RpcCall(new TdsReader(payload), w); break;
                    case TransactionManager: TransactionRequest(new TdsReader(payload), w); break;
                    case Attention: w.DoneToken(TdsWriter.Done, TdsWriter.DoneAttn, 0, 0); break;
                    default: throw new InvalidDataException("TDS message type " + type + " is not served");
                }
                w.Send(stream);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is InvalidDataException)
        {
            Console.Error.WriteLine("session ended: " + ex.Message);
        }
        finally
        {
            db.Dispose();
            stream.Dispose();
        }
    }

    bool ReadMessage(out byte type, out byte[] payload)
    {
        var body = new MemoryStream();
        type = 0;
        byte[] header = new byte[8];
        while (true)
        {
            if (!Fill(header)) { payload = null; return false; }
            type = header[0];
            byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
            if (!Fill(data)) { payload = null; return false; }
            body.Write(data, 0, data.Length);
            if ((header[1] & 0x01) != 0) break;
        }
        payload = body.ToArray();
        return true;
    }

    bool Fill(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    static void PreLoginResponse(TdsWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT (instance matches), MARS (off), terminator
        int offset = 5 * 4 + 1;
        foreach (var (token, length) in new (byte, int)[] { (0x00, 6), (0x01, 1), (0x02, 1), (0x04, 1) })
        {
            w.Byte(token); w.Byte((byte)(offset >> 8)); w.Byte((byte)offset); w.Byte(0); w.Byte((byte)length);
            offset += length;
        }
        w.Byte(0xFF);
        w.Bytes(new byte[] { 11, 0, 0x08, 0x34, 0, 0 });
        w.Byte(0x02);
        w.Byte(0x00);
        w.Byte(0x00);
    }

    /// <summary>
    /// Login7 is not read: every login is accepted and the database is always reported as
    /// A0Platform. SQL Server checks the login and opens the requested database.
    /// </summary>
    static void LoginResponse(TdsWriter w)
    {
        w.EnvChangeChars(1, "A0Platform", "master");
        w.EnvChangeBytes(7, TdsWriter.Collation, Array.Empty<byte>());
        const string prog = "Microsoft SQL Server";
        w.Byte(TdsWriter.LoginAck);
        w.UShort(1 + 4 + 1 + prog.Length * 2 + 4);
        w.Byte(1);
        w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.BVarchar(prog);
        w.Bytes(new byte[] { 11, 0, 0x08, 0x34 });
        w.EnvChangeChars(4, "4096", "4096");
        w.DoneToken(TdsWriter.Done, 0, 0, 0);
    }

    static readonly Regex CreateProcedure = new(@"^\s*CREATE\s+PROC(?:EDURE)?\s+([\[\]\w.]+)(.*?)\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    void Batch(TdsReader r, TdsWriter w)
    {
        r.AllHeaders();
        string sql = r.Rest();
        Match m = CreateProcedure.Match(sql);
        if (m.Success)
        {
            // A procedure lives only in this in-memory dictionary, shared by all sessions and lost
            // when the process ends. Its parameter list is ignored and its body runs as SQLite
            // SQL, whereas SQL Server stores procedures in the database and checks their
            // parameters.
            Program.Procedures[BareName(m.Groups[1].Value)] = Bridge(m.Groups[3].Value);
            w.DoneToken(TdsWriter.Done, 0, 0, 0);
            return;
        }
        try
        {
            long affected = Execute(Bridge(sql), new List<(string, object)>(), w, TdsWriter.Done);
            w.DoneToken(TdsWriter.Done, (ushort)(affected >= 0 ? TdsWriter.DoneCount : 0), 0, Math.Max(affected, 0));
        }
        catch (SqliteException ex)
        {
            // The error text is SQLite's message, not SQL Server's error number and text.
            w.Failure(ex.Message, TdsWriter.Done);
        }
    }

    void RpcCall(TdsReader r, TdsWriter w)
    {
        r.AllHeaders();
        ushort nameLength = r.UShort();
        // Of the numbered procedures only ProcID 10, sp_executesql, is known. Others such as
        // sp_prepare get an empty name and fail as not found, though SQL Server serves them.
        string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "") : r.Unicode(nameLength);
        r.UShort();
        var parameters = new List<(string Name, object Value)>();
        while (!r.End)
        {
            string name = r.BVarchar();
            r.Byte();
            parameters.Add((name, Value(r)));
        }
        try
        {
            long affected = -1;
            string bare = BareName(proc);
            if (bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                affected = Execute(Bridge((string)parameters[0].Value), parameters.Skip(2).ToList(), w, TdsWriter.DoneInProc);
            else if (bare.Equals("P0TableInfoGet", StringComparison.OrdinalIgnoreCase))
                TableInfo(Convert.ToString(parameters.FirstOrDefault().Value), w);
            else if (Program.Procedures.TryGetValue(bare, out string body))
                affected = Execute(body, parameters, w, TdsWriter.DoneInProc);
            else
                throw new SqliteException($"Could not find stored procedure '{proc}'.", 1);
            if (affected >= 0) w.DoneToken(TdsWriter.DoneInProc, TdsWriter.DoneMore | TdsWriter.DoneCount, 0, affected);
            w.Byte(TdsWriter.ReturnStatus);
            w.Int(0);
            w.DoneToken(TdsWriter.DoneProc, 0, 0, 0);
        }
        catch (SqliteException ex)
        {
            w.Failure(ex.Message, TdsWriter.DoneProc);
        }
    }

    void TransactionRequest(TdsReader r, TdsWriter w)
    {
        r.AllHeaders();
        ushort request = r.UShort();
        try
        {
            // Only begin, commit and rollback are served. Other transaction-manager requests, such
            // as save points, fail here though SQL Server serves them.
            switch (request)
            {
                case 5: // TM_BEGIN_XACT
                    Run("BEGIN");
                    transaction = Interlocked.Increment(ref lastTransaction);
                    w.EnvChangeBytes(8, BitConverter.GetBytes(transaction), Array.Empty<byte>());
                    break;
                case 7: // TM_COMMIT_XACT
                    Run("COMMIT");
                    w.EnvChangeBytes(9, Array.Empty<byte>(), BitConverter.GetBytes(transaction));
                    break;
                case 8: // TM_ROLLBACK_XACT
                    Run("ROLLBACK");
                    w.EnvChangeBytes(10, Array.Empty<byte>(), BitConverter.GetBytes(transaction));
                    break;
                default:
                    throw new SqliteException("Transaction request " + request + " is not served.", 1);
            }
            w.DoneToken(TdsWriter.Done, 0, 0, 0);
        }
        catch (SqliteException ex)
        {
            w.Failure(ex.Message, TdsWriter.Done);
        }
    }

    void Run(string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Runs the SQL, writes each result set, and returns the rows changed (-1 for none).</summary>
    long Execute(string sql, List<(string Name, object Value)> parameters, TdsWriter w, byte doneToken)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, Bind(value));
        using var reader = cmd.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0) continue;
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var columns = Enumerable.Range(0, reader.FieldCount)
                .Select(i => (reader.GetName(i), ColumnType(rows.Select(row => row[i]), reader.GetDataTypeName(i)))).ToArray();
            WriteResult(w, columns, rows);
            w.DoneToken(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, 0xC1, rows.Count);
        } while (reader.NextResult());
        return reader.RecordsAffected;
    }

    /// <summary>
    /// Decimals reach SQLite as double, so digits beyond double precision are lost, and DateTime
    /// values become text. SQL Server keeps both as their own types.
    /// </summary>
    static object Bind(object value) => value switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString(d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        Guid g => g.ToString(),
        _ => value
    };

    /// <summary>Answers P0TableInfoGet: ColName, IsPK, Colstat (1 for an autoincrement key), xType.</summary>
    void TableInfo(string tableName, TdsWriter w)
    {
        string table = BareName(tableName);
        string createSql = "";
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name=@name";
            cmd.Parameters.AddWithValue("@name", table);
            createSql = Convert.ToString(cmd.ExecuteScalar()) ?? "";
        }
        bool autoIncrement = createSql.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0;
        var rows = new List<object[]>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT name, type, pk FROM pragma_table_info(@name)";
            cmd.Parameters.AddWithValue("@name", table);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string type = reader.GetString(1);
                bool pk = reader.GetInt64(2) > 0;
                bool identity = pk && autoIncrement && type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
                rows.Add(new object[] { reader.GetString(0), pk ? 1L : 0L, identity ? 1L : 0L, (long)XType(type) });
            }
        }
        WriteResult(w, new[] { ("ColName", typeof(string)), ("IsPK", typeof(long)), ("Colstat", typeof(long)), ("xType", typeof(long)) }, rows);
        w.DoneToken(TdsWriter.DoneInProc, TdsWriter.DoneMore | TdsWriter.DoneCount, 0xC1, rows.Count);
    }

    /// <summary>syscolumns.xtype of a declared type, as SqlxType numbers it.</summary>
    static int XType(string declared)
    {
        string t = declared.Split('(')[0].Trim().ToUpperInvariant();
        return t switch
        {
            "BIT" => 104, "DATETIME" => 61, "DATE" => 40, "DATETIME2" => 42, "DECIMAL" => 106, "NUMERIC" => 108,
            "FLOAT" or "REAL" or "DOUBLE" => 62, "INT" or "INTEGER" => 56, "BIGINT" => 127, "SMALLINT" => 52,
            "TINYINT" => 48, "MONEY" => 60, "UNIQUEIDENTIFIER" => 36, "VARCHAR" => 167, "CHAR" => 175,
            "NCHAR" => 239, "TEXT" => 35, "NTEXT" => 99, "VARBINARY" or "BLOB" => 165, "IMAGE" => 34,
            _ => 231 // NVARCHAR
        };
    }

    static Type ColumnType(IEnumerable<object> values, string declared)
    {
        var types = values.Where(v => v != null && v != DBNull.Value).Select(v => v.GetType()).Distinct().ToList();
        if (types.Count == 0)
        {
            string t = declared.ToUpperInvariant();
            if (t.Contains("INT") || t == "BIT") return typeof(long);
            if (t.Contains("REAL") || t.Contains("FLOA") || t.Contains("DOUB")) return typeof(double);
            if (t.Contains("BLOB") || t.Contains("BINARY")) return typeof(byte[]);
            return typeof(string);
        }
        if (types.All(t => t == typeof(long))) return typeof(long);
        if (types.All(t => t == typeof(long) || t == typeof(double))) return typeof(double);
        if (types.All(t => t == typeof(byte[]))) return typeof(byte[]);
        return typeof(string);
    }

    static void WriteResult(TdsWriter w, (string Name, Type Type)[] columns, List<object[]> rows)
    {
        w.Byte(TdsWriter.ColMetadata);
        w.UShort(columns.Length);
        foreach (var (name, type) in columns)
        {
            w.Int(0);
            w.UShort(0x0001);
            // Every column is sent as bigint, float, varbinary(8000) or nvarchar(8000), chosen by
            // ColumnType from the values read. SQL Server reports each column's declared type, so
            // here bits, dates and decimals arrive as numbers or strings.
            if (type == typeof(long)) { w.Byte(0x26); w.Byte(8); }
            else if (type == typeof(double)) { w.Byte(0x6D); w.Byte(8); }
            else if (type == typeof(byte[])) { w.Byte(0xA5); w.UShort(8000); }
            else { w.Byte(0xE7); w.UShort(8000); w.Bytes(TdsWriter.Collation); }
            w.BVarchar(name);
        }
        foreach (object[] row in rows)
        {
            w.Byte(TdsWriter.Row);
            for (int i = 0; i < columns.Length; i++)
            {
                object v = row[i] == DBNull.Value ? null : row[i];
                Type type = columns[i].Type;
                if (type == typeof(long) || type == typeof(double))
                {
                    if (v == null) { w.Byte(0); continue; }
                    w.Byte(8);
                    if (type == typeof(long)) w.Long(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                    else w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
                }
                else
                {
                    if (v == null) { w.UShort(0xFFFF); continue; }
                    byte[] bytes = type == typeof(byte[]) ? (byte[])v
                        : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    w.UShort(bytes.Length);
                    w.Bytes(bytes);
                }
            }
        }
    }

    /// <summary>Reads one RPC parameter value (TYPE_INFO and data).</summary>
    static object Value(TdsReader r)
    {
        byte type = r.Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                r.Byte();
                int n = r.Byte();
                return n switch { 0 => null, 1 => (long)r.Byte(), 2 => (long)(short)r.UShort(), 4 => (long)r.Int(), _ => r.Long() };
            }
            case 0x68: // BITN
                r.Byte();
                return r.Byte() == 0 ? null : r.Byte() != 0;
            case 0x6D: // FLTN
            {
                r.Byte();
                int n = r.Byte();
                return n == 0 ? null : n == 4 ? BitConverter.ToSingle(r.Bytes(4)) : BitConverter.ToDouble(r.Bytes(8));
            }
            case 0x6F: // DATETIMN
            {
                r.Byte();
                int n = r.Byte();
                if (n == 0) return null;
                if (n == 4) { int days = r.UShort(), minutes = r.UShort(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
                int d = r.Int(), ticks = r.Int();
                return new DateTime(1900, 1, 1).AddDays(d).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
            }
            case 0x6A: case 0x6C: // DECIMALN, NUMERICN
            {
                r.Byte(); r.Byte();
                int scale = r.Byte(), n = r.Byte();
                if (n == 0) return null;
                bool positive = r.Byte() == 1;
                byte[] magnitude = r.Bytes(n - 1);
                decimal value = 0;
                for (int i = magnitude.Length - 1; i >= 0; i--) value = value * 256 + magnitude[i];
                for (int i = 0; i < scale; i++) value /= 10;
                return positive ? value : -value;
            }
            case 0x24: // GUID
            {
                r.Byte();
                int n = r.Byte();
                return n == 0 ? null : new Guid(r.Bytes(16));
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
            {
                int max = r.UShort();
                r.Bytes(5);
                byte[] bytes = max == 0xFFFF ? Plp(r) : Short(r);
                if (bytes == null) return null;
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            }
            case 0xA5: case 0xAD: // VARBINARY, BINARY
                return r.UShort() == 0xFFFF ? Plp(r) : Short(r);
            default:
                // Parameter types not listed here, such as date, datetime2 or money, end the
                // connection, while SQL Server accepts them.
                throw new InvalidDataException("parameter type 0x" + type.ToString("X2") + " is not served");
        }
    }

    static byte[] Short(TdsReader r)
    {
        int n = r.UShort();
        return n == 0xFFFF ? null : r.Bytes(n);
    }

    static byte[] Plp(TdsReader r)
    {
        if (r.Long() == -1) return null;
        var ms = new MemoryStream();
        for (int n = r.Int(); n != 0; n = r.Int()) ms.Write(r.Bytes(n));
        return ms.ToArray();
    }

    /// <summary>"[dbo].[T]" or "dbo.T" gives "T".</summary>
    static string BareName(string name) => name.Split('.').Last().Trim().Trim('[', ']');

    /// <summary>T-SQL to SQLite, outside string literals: N'..' becomes '..' and a dbo schema is dropped.</summary>
    static string Bridge(string sql)
    {
        // Other T-SQL syntax and functions pass to SQLite unchanged, so statements SQLite does not
        // accept fail even where SQL Server would run them.
        var sb = new StringBuilder();
        for (int i = 0; i < sql.Length;)
        {
            char c = sql[i];
            bool boundary = i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_' || sql[i - 1] == '@');
            if (c == '\'')
            {
                int j = i + 1;
                while (j < sql.Length && !(sql[j] == '\'' && (j + 1 >= sql.Length || sql[j + 1] != '\''))) j += sql[j] == '\'' ? 2 : 1;
                j = Math.Min(j + 1, sql.Length);
                sb.Append(sql, i, j - i);
                i = j;
            }
            else if ((c == 'N' || c == 'n') && boundary && i + 1 < sql.Length && sql[i + 1] == '\'') i++;
            else if (boundary && string.Compare(sql, i, "[dbo].", 0, 6, StringComparison.OrdinalIgnoreCase) == 0) i += 6;
            else if (boundary && string.Compare(sql, i, "dbo.", 0, 4, StringComparison.OrdinalIgnoreCase) == 0) i += 4;
            else { sb.Append(c); i++; }
        }
        return sb.ToString();
    }
}
