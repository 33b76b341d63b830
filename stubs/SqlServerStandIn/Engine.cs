// Stand-in for Microsoft SQL Server: runs translated statements on SQLite (Microsoft.Data.Sqlite), keeps the
// schema script's stored procedures and inline table-valued functions, and types each result column.
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

public class Engine
{
    public string DatabaseName = "RalteNex";
    public readonly object Lock = new();
    public readonly Dictionary<string, Routine> Routines = new(StringComparer.OrdinalIgnoreCase);
    // the declared type of each column name that has one type in every table, for result columns that
    // SQLite cannot trace to a table (a UNION's, a subquery's)
    public readonly Dictionary<string, string> ColumnTypes = new(StringComparer.OrdinalIgnoreCase);
    readonly string connectionString;

    public Engine(string dbFile, string schemaFile)
    {
        bool fresh = !File.Exists(dbFile);
        connectionString = new SqliteConnectionStringBuilder { DataSource = dbFile }.ToString();
        try
        {
            using var s = Open();
            foreach (var batch in TSql.SplitGo(File.ReadAllText(schemaFile)))
            {
                var routine = TSql.ParseRoutine(TSql.Lex(batch));
                if (routine != null) Routines[routine.Name] = routine;
                else if (fresh) s.Execute(batch, new Dictionary<string, object>());
            }
            var columns = s.Execute("SELECT c.name, c.type FROM sqlite_master AS t JOIN pragma_table_info(t.name) AS c WHERE t.type = 'table'", new Dictionary<string, object>());
            foreach (var group in columns[0].Set.Rows.GroupBy(r => (string)r[0], StringComparer.OrdinalIgnoreCase))
                if (group.Select(r => Session.FromDeclared((string)r[1])).Distinct().Count() == 1) ColumnTypes[group.Key] = (string)group.First()[1];
        }
        catch
        {
            if (fresh) { SqliteConnection.ClearAllPools(); File.Delete(dbFile); }
            throw;
        }
    }

    public Session Open() => new Session(this, connectionString);
}

public class Session : IDisposable
{
    readonly Engine engine;
    readonly SqliteConnection conn;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public Session(Engine engine, string connectionString)
    {
        this.engine = engine;
        conn = new SqliteConnection(connectionString);
        conn.Open();
        conn.CreateFunction("getdate", () => TSql.Store(DateTime.Now));
        // LEN here strips every trailing white-space character through TrimEnd, whereas SQL
        // Server's LEN drops only trailing spaces and still counts, for example, a trailing tab.
        conn.CreateFunction("len", (string s) => s == null ? (long?)null : s.TrimEnd().Length);
        conn.CreateFunction("tsql_cast", (object v, string type) => TSql.Cast(v, type));
        conn.CreateFunction("tsql_convert", (string type, object v) => TSql.ConvertTo(type, v, 0));
        conn.CreateFunction("tsql_convert", (string type, object v, long style) => TSql.ConvertTo(type, v, style));
        conn.CreateFunction("tsql_dateadd", (string part, long n, object d) => TSql.DateAdd(part, n, d));
        conn.CreateFunction("tsql_datediff", (string part, object a, object b) => TSql.DateDiff(part, a, b));
    }

    public void Dispose() => conn.Dispose();

    public List<StatementResult> Call(string proc, Dictionary<string, object> args)
    {
        string name = proc.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? proc.Substring(4) : proc;
        if (!engine.Routines.TryGetValue(name, out var r) || r.IsFunction) throw new Exception("Could not find stored procedure '" + proc + "'.");
        return Execute(TSql.Join(r.Body), args);
    }

    public List<StatementResult> Execute(string sql, Dictionary<string, object> args)
    {
        lock (engine.Lock)
        {
            var results = new List<StatementResult>();
            foreach (var statement in TSql.Translate(sql, engine.Routines))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = statement;
                foreach (var a in args)
                    if (statement.Contains(a.Key.ToLowerInvariant()))
                        cmd.Parameters.AddWithValue(a.Key.ToLowerInvariant(), ToSqlite(a.Value));
                var declared = DeclaredTypes(statement);
                using var reader = cmd.ExecuteReader();
                if (reader.FieldCount == 0)
                {
                    results.Add(new StatementResult { Count = Math.Max(0, reader.RecordsAffected) });
                    continue;
                }
                var set = new ResultSet();
                for (int i = 0; i < reader.FieldCount; i++) set.Names.Add(reader.GetName(i));
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    set.Rows.Add(row);
                }
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string decl = i < declared.Count ? declared[i] : null;
                    if (string.IsNullOrEmpty(decl)) engine.ColumnTypes.TryGetValue(set.Names[i], out decl);
                    Type(set, i, decl);
                }
                results.Add(set.Names.Count > 0 ? new StatementResult { Set = set } : new StatementResult());
            }
            return results;
        }
    }

    List<string> DeclaredTypes(string statement)
    {
        var types = new List<string>();
        if (raw.sqlite3_prepare_v2(conn.Handle, statement, out sqlite3_stmt stmt) != raw.SQLITE_OK) return types;
        using (stmt)
            for (int i = 0; i < raw.sqlite3_column_count(stmt); i++) types.Add(raw.sqlite3_column_decltype(stmt, i).utf8_to_string());
        return types;
    }

    static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        DateTime d => TSql.Store(d),
        bool b => b ? 1L : 0L,
        byte or short or int => Convert.ToInt64(v),
        float f => (double)f,
        _ => v
    };

    public static ColType FromDeclared(string decl)
    {
        string d = decl.ToUpperInvariant();
        if (d.Contains("INT")) return ColType.Int;
        if (d.Contains("BIT")) return ColType.Bit;
        if (d.Contains("DATE") || d.Contains("TIME")) return ColType.DateTime;
        if (d.Contains("FLOAT") || d.Contains("REAL") || d.Contains("DOUBLE") || d.Contains("DECIMAL") || d.Contains("NUMERIC") || d.Contains("MONEY")) return ColType.Float;
        if (d.Contains("BINARY") || d.Contains("IMAGE") || d.Contains("BLOB")) return ColType.VarBinary;
        return ColType.NVarChar;
    }

    static ColType Infer(IEnumerable<object> values)
    {
        var v = values.Where(x => x != null).ToList();
        if (v.Count == 0) return ColType.NVarChar;
        if (v.All(x => x is long)) return v.All(x => (long)x is >= int.MinValue and <= int.MaxValue) ? ColType.Int : ColType.BigInt;
        if (v.All(x => x is long || x is double)) return ColType.Float;
        if (v.All(x => x is byte[])) return ColType.VarBinary;
        if (v.All(x => x is string s && TSql.StoredDate.IsMatch(s) && s.Length > 10)) return ColType.DateTime;
        return ColType.NVarChar;
    }

    static void Type(ResultSet set, int c, string declared)
    {
        var type = string.IsNullOrEmpty(declared) ? Infer(set.Rows.Select(r => r[c])) : FromDeclared(declared);
        try
        {
            foreach (var row in set.Rows) row[c] = Coerce(type, row[c]);
        }
        catch (Exception) when (type != ColType.NVarChar)
        {
            type = ColType.NVarChar;
            foreach (var row in set.Rows) row[c] = Coerce(type, row[c]);
        }
        set.Types.Add(type);
    }

    static object Coerce(ColType type, object v)
    {
        if (v == null) return null;
        switch (type)
        {
            case ColType.Int:
            case ColType.BigInt:
                return v is string si ? (si.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : si.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0L : long.Parse(si, Inv)) : Convert.ToInt64(v, Inv);
            case ColType.Bit:
                // A string gives 1 only for "true" or "1", and any other string gives 0. Other
                // values keep their number, so 5 stays 5. SQL Server instead stores any non-zero
                // bit as 1 and fails on a string it cannot convert.
                return v is string sb ? (sb.Equals("true", StringComparison.OrdinalIgnoreCase) || sb == "1" ? 1L : 0L) : Convert.ToInt64(v, Inv);
            case ColType.Float: return Convert.ToDouble(v, Inv);
            case ColType.DateTime: return TSql.ToDate(v).Value;
            case ColType.VarBinary: return v is byte[] ? v : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, Inv));
            default: return v is byte[] b ? System.Text.Encoding.UTF8.GetString(b) : v is double d ? d.ToString(Inv) : Convert.ToString(v, Inv);
        }
    }
}
