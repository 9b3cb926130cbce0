// Stand-in SQL Server: the engine. One folder per database, one SQLite file per schema (dbo = main), created from a database source folder.
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>A T-SQL variable or RPC parameter.</summary>
public sealed class Variable
{
    public Variable(string name, TypeInfo? type, object? value)
    {
        this.Name = name.StartsWith('@') ? name : "@" + name;
        this.Type = type;
        this.Value = value;
    }

    public string Name;
    public TypeInfo? Type;
    public object? Value;
    public bool Output;
    public int Ordinal;
}

/// <summary>An error as SQL Server reports it (ERROR token).</summary>
public sealed class SqlError : Exception
{
    public SqlError(int number, string message, byte severity = 16, byte state = 1, string procedure = "") : base(message)
    {
        this.Number = number;
        this.Severity = severity;
        this.State = state;
        this.Procedure = procedure;
    }

    public int Number { get; }
    public byte Severity { get; }
    public byte State { get; }
    public string Procedure { get; set; }
}

public sealed class Engine
{
    public static bool Verbose;
    private readonly string dataDir;
    private readonly string? sourceDir;
    private readonly object createLock = new();
    private readonly ConcurrentDictionary<string, int> objectIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<int, (string Schema, string Name)> objectNames = new();

    public Engine(string dataDir, string? sourceDir)
    {
        this.dataDir = Path.GetFullPath(dataDir);
        this.sourceDir = sourceDir == null ? null : Path.GetFullPath(sourceDir);
        Directory.CreateDirectory(this.dataDir);
    }

    public static void Log(string text)
    {
        if (Verbose) Console.Error.WriteLine(text);
    }

    public IEnumerable<string> DatabaseNames => Directory.GetDirectories(this.dataDir).Select(Path.GetFileName).OfType<string>();

    /// <summary>Creates the database from the source folder (tables/*.sql in file name order) unless it exists.</summary>
    public void EnsureDatabase(string name)
    {
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("..")) throw new SqlError(4060, $"Cannot open database \"{name}\".", 11);
        string folder = Path.Combine(this.dataDir, name);
        lock (this.createLock)
        {
            if (File.Exists(Path.Combine(folder, ".created"))) return;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            string? tables = this.sourceDir == null ? null : Path.Combine(this.sourceDir, "tables");
            if (!name.Equals("master", StringComparison.OrdinalIgnoreCase) && tables != null && Directory.Exists(tables))
            {
                using var db = new Db(this, name, folder);
                foreach (string file in Directory.GetFiles(tables, "*.sql").OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        db.ExecuteBatch(File.ReadAllText(file), new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase), new TdsWriter(), inProc: true);
                    }
                    catch (SqlError e)
                    {
                        throw new SqlError(e.Number, $"{Path.GetFileName(file)}: {e.Message}");
                    }
                }
            }
            File.WriteAllText(Path.Combine(folder, ".created"), DateTime.UtcNow.ToString("O"));
            Console.WriteLine($"database {name} created in {folder}");
        }
    }

    public Db Open(string name, string user)
    {
        this.EnsureDatabase(name);
        return new Db(this, name, Path.Combine(this.dataDir, name)) { User = user };
    }

    /// <summary>Schemas named by the source folder's files (tables/&lt;schema&gt;.*.sql, procedures/&lt;schema&gt;.&lt;name&gt;.sql).</summary>
    public IEnumerable<string> SourceSchemas()
    {
        if (this.sourceDir == null) yield break;
        foreach (string sub in new[] { "tables", "procedures" })
        {
            string dir = Path.Combine(this.sourceDir, sub);
            if (!Directory.Exists(dir)) continue;
            foreach (string file in Directory.GetFiles(dir, "*.sql"))
            {
                string[] parts = Path.GetFileNameWithoutExtension(file).Split('.');
                if (parts.Length == 2) yield return parts[0];
            }
        }
    }

    /// <summary>The file of a stored procedure: procedures/&lt;schema&gt;.&lt;name&gt;.sql (case-insensitive), or null.</summary>
    public string? ProcedureFile(string schema, string name)
    {
        string dir = this.sourceDir == null ? "" : Path.Combine(this.sourceDir, "procedures");
        if (!Directory.Exists(dir)) return null;
        return Directory.GetFiles(dir, "*.sql").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals($"{schema}.{name}", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>All stored procedures of the source folder as (schema, name).</summary>
    public IEnumerable<(string Schema, string Name)> Procedures()
    {
        string dir = this.sourceDir == null ? "" : Path.Combine(this.sourceDir, "procedures");
        if (!Directory.Exists(dir)) yield break;
        foreach (string file in Directory.GetFiles(dir, "*.sql"))
        {
            string[] parts = Path.GetFileNameWithoutExtension(file).Split('.', 2);
            if (parts.Length == 2) yield return (parts[0], parts[1]);
        }
    }

    public int ObjectId(string database, string schema, string name)
    {
        string key = $"{database}|{schema}|{name}";
        return this.objectIds.GetOrAdd(key, _ =>
        {
            int id = 1000 + this.objectNames.Count;
            while (!this.objectNames.TryAdd(id, (schema, name))) id++;
            return id;
        });
    }

    public (string Schema, string Name)? ObjectName(long id) => this.objectNames.TryGetValue((int)id, out var n) ? n : null;

    /// <summary>Parses "name", "schema.name", "db.schema.name" with [brackets] or "quotes".</summary>
    public static (string Schema, string Name) SplitName(string text)
    {
        var parts = NameParts(text);
        string name = parts.Count > 0 ? parts[^1] : text;
        string schema = parts.Count > 1 && parts[^2].Length > 0 ? parts[^2] : "dbo";
        return (schema, name);
    }

    /// <summary>The parts of a dotted name, each without its [brackets] or "quotes"; an empty part stays as "".</summary>
    public static List<string> NameParts(string text)
    {
        var parts = new List<string>();
        foreach (Match m in Regex.Matches(text.Trim(), @"\[((?:[^\]]|\]\])*)\]|""((?:[^""]|"""")*)""|([^.\[\]""]+)|(?<=\.)(?=\.)"))
        {
            parts.Add(m.Groups[1].Success ? m.Groups[1].Value.Replace("]]", "]") : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value.Trim());
        }
        return parts;
    }
}

/// <summary>One session's view of a database: a SQLite connection with the schema files attached and the T-SQL functions the app calls.</summary>
public sealed partial class Db : IDisposable
{
    private readonly Engine engine;
    private readonly string folder;
    private readonly Dictionary<string, List<(string Name, string Type, bool Pk)>> columnCache = new(StringComparer.OrdinalIgnoreCase);
    private SqliteTransaction? transaction;
    private bool noCount;
    private bool fmtOnly;
    private long rowCount;
    private List<string?>? selectTypes;

    public Db(Engine engine, string name, string folder)
    {
        this.engine = engine;
        this.Name = name;
        this.folder = folder;
        this.Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "dbo.db"), DefaultTimeout = 60, Pooling = false }.ToString());
        this.Connection.Open();
        this.Run("PRAGMA journal_mode=WAL");
        this.Run("PRAGMA busy_timeout=60000"); // a session waits for another's lock in SQLite's own short steps, not the driver's coarser retries
        var schemas = new HashSet<string>(engine.SourceSchemas(), StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.GetFiles(folder, "*.db").Where(f => f.EndsWith(".db", StringComparison.Ordinal)))
        {
            schemas.Add(Path.GetFileNameWithoutExtension(file));
        }
        schemas.Remove("dbo");
        foreach (string schema in schemas)
        {
            this.AttachSchema(schema);
        }
        this.Run("ATTACH DATABASE ':memory:' AS sys");
        this.Run("CREATE TABLE sys.databases (name TEXT, database_id INTEGER)");
        int id = 1;
        foreach (string database in engine.DatabaseNames)
        {
            this.Run("INSERT INTO sys.databases VALUES ($n, $i)", ("$n", database), ("$i", id++));
        }
        this.RegisterFunctions();
    }

    public string Name { get; }
    public string User { get; init; } = "sa";
    public SqliteConnection Connection { get; }

    public void Dispose()
    {
        this.transaction?.Dispose();
        this.Connection.Dispose();
    }

    /// <summary>sp_reset_connection: a pooled connection handed out again.</summary>
    public void Reset()
    {
        this.transaction?.Rollback();
        this.transaction = null;
        this.noCount = false;
        this.fmtOnly = false;
        this.columnCache.Clear(); // tables may have been made anew on another connection
    }

    public void Begin()
    {
        this.transaction ??= this.Connection.BeginTransaction();
    }

    public void Commit()
    {
        this.transaction?.Commit();
        this.transaction = null;
    }

    public void Rollback()
    {
        this.transaction?.Rollback();
        this.transaction = null;
    }

    private void AttachSchema(string schema)
    {
        string file = Path.Combine(this.folder, schema + ".db");
        this.Run($"ATTACH DATABASE '{file.Replace("'", "''")}' AS \"{schema}\"");
        this.Run($"PRAGMA \"{schema}\".journal_mode=WAL");
    }

    private SqliteCommand Command(string sql)
    {
        SqliteCommand command = this.Connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = this.transaction;
        return command;
    }

    private void Run(string sql, params (string Name, object Value)[] parameters)
    {
        using SqliteCommand command = this.Command(sql);
        foreach ((string name, object value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>The SQLite schema name of a SQL Server schema (dbo = main).</summary>
    public static string SqliteSchema(string schema) => schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? "main" : schema;

    private bool HasSchema(string schema)
    {
        using SqliteCommand command = this.Command("SELECT 1 FROM pragma_database_list WHERE name = $s COLLATE NOCASE");
        command.Parameters.AddWithValue("$s", SqliteSchema(schema));
        return command.ExecuteScalar() != null;
    }

    /// <summary>Table or view: its type ("table"/"view") and name as stored, or null.</summary>
    private (string Type, string Name, string? Sql)? FindTable(string schema, string name)
    {
        if (!this.HasSchema(schema)) return null;
        using SqliteCommand command = this.Command($"SELECT type, name, sql FROM \"{SqliteSchema(schema)}\".sqlite_master WHERE type IN ('table','view') AND name = $n COLLATE NOCASE");
        command.Parameters.AddWithValue("$n", name);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? (reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2)) : null;
    }

    /// <summary>Columns of a table as declared (name, full declared type, primary key).</summary>
    private List<(string Name, string Type, bool Pk)> TableColumns(string schema, string table)
    {
        string key = $"{schema}.{table}";
        if (this.columnCache.TryGetValue(key, out var cached)) return cached;
        var columns = new List<(string, string, bool)>();
        using (SqliteCommand command = this.Command($"SELECT name, type, pk FROM \"{SqliteSchema(schema)}\".pragma_table_info($t)"))
        {
            command.Parameters.AddWithValue("$t", table);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read()) columns.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2) > 0));
        }
        if (columns.Count > 0) this.columnCache[key] = columns;
        return columns;
    }

    private void RegisterFunctions()
    {
        SqliteConnection c = this.Connection;
        string Now(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        c.CreateFunction("GETDATE", () => Now(DateTime.Now), false);
        c.CreateFunction("SYSDATETIME", () => Now(DateTime.Now), false);
        c.CreateFunction("GETUTCDATE", () => Now(DateTime.UtcNow), false);
        c.CreateFunction("SYSUTCDATETIME", () => Now(DateTime.UtcNow), false);
        c.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        c.CreateFunction("LEN", (string? s) => s?.TrimEnd(' ').Length, true);
        c.CreateFunction("CHARINDEX", (string? find, string? s) => find == null || s == null ? (long?)null : s.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1, true);
        c.CreateFunction("REPLICATE", (string? s, long? n) => s == null || n == null ? null : string.Concat(Enumerable.Repeat(s, (int)Math.Max(0, n.Value))), true);
        c.CreateFunction("LEFT", (string? s, long? n) => s == null || n == null ? null : s[..(int)Math.Clamp(n.Value, 0, s.Length)], true);
        c.CreateFunction("RIGHT", (string? s, long? n) => s == null || n == null ? null : s[^(int)Math.Clamp(n.Value, 0, s.Length)..], true);
        c.CreateFunction("DATEADD", (string part, long n, object? date) => date == null ? null : Now(DateAdd(part, n, Values.ToDateTime(date))), true);
        c.CreateFunction("DATEDIFF", (string part, object? a, object? b) => a == null || b == null ? (long?)null : DateDiff(part, Values.ToDateTime(a), Values.ToDateTime(b)), true);
        c.CreateFunction("QUOTENAME", (string? s) => s == null ? null : "[" + s.Replace("]", "]]") + "]", true);
        c.CreateFunction("PARSENAME", (string? s, long? part) => s == null || part == null ? null : ParseName(s, (int)part.Value), true);
        c.CreateFunction("DB_NAME", () => this.Name, true);
        c.CreateFunction("SUSER_SNAME", () => this.User, true);
        c.CreateFunction("SUSER_NAME", () => this.User, true);
        c.CreateFunction("USER_NAME", () => "dbo", true);
        c.CreateFunction("SCHEMA_NAME", () => "dbo", true);
        c.CreateFunction("SCOPE_IDENTITY", () => this.LastIdentity(), false);
        c.CreateFunction("SERVERPROPERTY", (string? p) => p?.ToLowerInvariant() switch
        {
            "productversion" => "16.0.4000.0", "edition" => "Developer Edition (64-bit)", "engineedition" => (object)3L,
            "servername" or "machinename" => Program.ServerName, "collation" => "SQL_Latin1_General_CP1_CI_AS", "productlevel" => "RTM",
            _ => null,
        }, false);
        c.CreateFunction("HAS_PERMS_BY_NAME", (string? name, string? kind, string? permission) => this.ObjectId(name) == null ? 0L : 1L, false);
        c.CreateFunction("OBJECT_ID", (string? name) => this.ObjectId(name), false);
        c.CreateFunction("OBJECT_ID", (string? name, string? type) => this.ObjectId(name), false);
        c.CreateFunction("OBJECT_NAME", (long? id) => id == null ? null : this.engine.ObjectName(id.Value)?.Name, false);
        c.CreateFunction("OBJECT_SCHEMA_NAME", (long? id) => id == null ? null : this.engine.ObjectName(id.Value)?.Schema, false);
        c.CreateFunction("OBJECTPROPERTY", (long? id, string? property) => id == null ? null : this.ObjectProperty(id.Value, property ?? ""), false);
    }

    /// <summary>PARSENAME: part 1 (object), 2 (schema), 3 (database) or 4 (server) of a dotted name whose parts may be [bracketed] or "quoted".</summary>
    private static string? ParseName(string name, int part)
    {
        var parts = Engine.NameParts(name);
        return parts.Count > 4 || part < 1 || part > parts.Count || parts[^part].Length == 0 ? null : parts[^part];
    }

    private static DateTime DateAdd(string part, long n, DateTime d) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => d.AddYears((int)n), "quarter" or "qq" or "q" => d.AddMonths(3 * (int)n), "month" or "mm" or "m" => d.AddMonths((int)n),
        "week" or "wk" or "ww" => d.AddDays(7 * n), "hour" or "hh" => d.AddHours(n), "minute" or "mi" or "n" => d.AddMinutes(n),
        "second" or "ss" or "s" => d.AddSeconds(n), "millisecond" or "ms" => d.AddMilliseconds(n), _ => d.AddDays(n),
    };

    private static long DateDiff(string part, DateTime a, DateTime b) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => b.Year - a.Year, "month" or "mm" or "m" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "week" or "wk" or "ww" => (long)Math.Floor((b.Date - a.Date).TotalDays / 7), "hour" or "hh" => (long)(b - a).TotalHours,
        "minute" or "mi" or "n" => (long)(b - a).TotalMinutes, "second" or "ss" or "s" => (long)(b - a).TotalSeconds,
        "millisecond" or "ms" => (long)(b - a).TotalMilliseconds, _ => (long)(b.Date - a.Date).TotalDays,
    };

    /// <summary>sysobjects (id, name, xtype, type) as a temporary table filled from the tables, views and procedures there are now.</summary>
    private void RefreshSysObjects()
    {
        this.Run("CREATE TEMP TABLE IF NOT EXISTS sysobjects (id INTEGER, name TEXT, xtype TEXT, type TEXT, uid INTEGER)");
        this.Run("DELETE FROM temp.sysobjects");
        var schemas = new List<string>();
        using (SqliteCommand list = this.Command("SELECT name FROM pragma_database_list WHERE name NOT IN ('temp', 'sys')"))
        using (SqliteDataReader reader = list.ExecuteReader())
        {
            while (reader.Read()) schemas.Add(reader.GetString(0));
        }
        var objects = new List<(string Schema, string Name, string Type)>();
        foreach (string schema in schemas)
        {
            using SqliteCommand command = this.Command($"SELECT name, type FROM \"{schema}\".sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%'");
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read()) objects.Add((schema == "main" ? "dbo" : schema, reader.GetString(0), reader.GetString(1) == "view" ? "V" : "U"));
        }
        objects.AddRange(this.engine.Procedures().Select(p => (p.Schema, p.Name, "P")));
        foreach ((string schema, string name, string type) in objects)
        {
            this.Run("INSERT INTO temp.sysobjects VALUES ($i, $n, $t, $t, 1)", ("$i", this.engine.ObjectId(this.Name, schema, name)), ("$n", name), ("$t", type));
        }
    }

    private long LastIdentity()
    {
        using SqliteCommand command = this.Command("SELECT last_insert_rowid()");
        return (long)command.ExecuteScalar()!;
    }

    private long? ObjectId(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        (string schema, string name) = Engine.SplitName(text);
        var table = this.FindTable(schema, name);
        if (table != null) return this.engine.ObjectId(this.Name, schema.Equals("main", StringComparison.OrdinalIgnoreCase) ? "dbo" : schema, table.Value.Name);
        string? proc = this.engine.ProcedureFile(schema, name);
        return proc == null ? null : this.engine.ObjectId(this.Name, schema, name);
    }

    private long? ObjectProperty(long id, string property)
    {
        if (this.engine.ObjectName(id) is not var (schema, name)) return null;
        var table = this.FindTable(schema, name);
        switch (property.ToLowerInvariant())
        {
            case "istable": return table?.Type == "table" ? 1 : 0;
            case "isview": return table?.Type == "view" ? 1 : 0;
            case "isprocedure": return table == null ? 1 : 0;
            case "tablehasidentity":
                if (table == null) return null;
                var pk = this.TableColumns(schema, table.Value.Name).Where(c => c.Pk).ToList();
                bool identity = (pk.Count == 1 && pk[0].Type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
                    || (table.Value.Sql ?? "").Contains("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase);
                return identity ? 1 : 0;
            default: return null;
        }
    }

    /// <summary>Runs a stored procedure from procedures/&lt;schema&gt;.&lt;name&gt;.sql; returns its RETURN value (0 if none).</summary>
    public int ExecuteProcedure(string procName, List<Variable> parameters, TdsWriter w)
    {
        (string schema, string name) = Engine.SplitName(procName);
        if (name.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase) || name.Equals("sp_tablecollations_90", StringComparison.OrdinalIgnoreCase))
        {
            return this.TableCollations(Convert.ToString(parameters.FirstOrDefault()?.Value) ?? "", w);
        }
        if (name.Equals("sp_columns_managed", StringComparison.OrdinalIgnoreCase))
        {
            return this.ColumnsManaged(parameters.Select(p => p.Value is null or DBNull ? null : Convert.ToString(p.Value)).ToList(), w);
        }
        string? file = this.engine.ProcedureFile(schema, name);
        if (file == null) throw new SqlError(2812, $"Could not find stored procedure '{procName}'.");
        var variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        foreach (Variable p in parameters) variables[p.Name] = p;
        string savepoint = "proc" + Environment.TickCount64;
        bool outerNoCount = this.noCount;
        // outside a transaction the procedure takes the write lock before it reads: a deferred one that read first could not
        // write once another session had written (its snapshot outdated, SQLite answers busy until the command times out)
        bool own = SQLitePCL.raw.sqlite3_get_autocommit(this.Connection.Handle) != 0;
        this.Run(own ? "BEGIN IMMEDIATE" : $"SAVEPOINT {savepoint}");
        try
        {
            int status = this.ExecuteProcedureText(File.ReadAllText(file), variables, w);
            this.Run(own ? "COMMIT" : $"RELEASE {savepoint}");
            return status;
        }
        catch (Exception ex) // a failed conversion too: the savepoint must not stay open
        {
            this.Run(own ? "ROLLBACK" : $"ROLLBACK TO {savepoint}");
            if (!own) this.Run($"RELEASE {savepoint}");
            if (ex is SqlError e && e.Procedure.Length == 0) e.Procedure = $"{schema}.{name}";
            throw;
        }
        finally
        {
            this.noCount = outerNoCount; // SET options inside a procedure end with it
        }
    }

    /// <summary>sp_tablecollations_100 as SqlBulkCopy asks it: colid, name, tds_collation, collation per column.</summary>
    private int TableCollations(string table, TdsWriter w)
    {
        (string schema, string name) = Engine.SplitName(table);
        var columns = new List<(string, TypeInfo)> { ("colid", TypeInfo.Int(4)), ("name", TypeInfo.NVarCharOf(128)), ("tds_collation", TypeInfo.VarBinaryOf(5)), ("collation", TypeInfo.NVarCharOf(128)) };
        w.ColMetadata(columns);
        int id = 1;
        foreach (var column in this.TableColumns(schema, name))
        {
            bool text = MapDeclared(column.Type, null).IsString;
            w.Row(columns, new object?[] { id++, column.Name, text ? TypeInfo.DefaultCollation : null, text ? "SQL_Latin1_General_CP1_CI_AS" : null });
        }
        w.Done(0xFF, TdsWriter.DoneCount | TdsWriter.DoneMore, id - 1);
        return 0;
    }

    /// <summary>
    /// sys.sp_columns_managed as SqlConnection.GetSchema("Columns") asks it (@Catalog, @Owner, @Table, @Column: null for any):
    /// catalog, schema, table, column, position and type name of the columns of every table.
    /// </summary>
    private int ColumnsManaged(List<string?> restrictions, TdsWriter w)
    {
        bool Matches(int i, string value) => restrictions.Count <= i || restrictions[i] == null || string.Equals(restrictions[i], value, StringComparison.OrdinalIgnoreCase);
        var columns = new List<(string, TypeInfo)> { ("TABLE_CATALOG", TypeInfo.NVarCharOf(128)), ("TABLE_SCHEMA", TypeInfo.NVarCharOf(128)), ("TABLE_NAME", TypeInfo.NVarCharOf(128)),
            ("COLUMN_NAME", TypeInfo.NVarCharOf(128)), ("ORDINAL_POSITION", TypeInfo.Int(4)), ("DATA_TYPE", TypeInfo.NVarCharOf(128)) };
        var tables = new List<(string Schema, string Table)>();
        using (SqliteCommand command = this.Command("SELECT d.name, m.name FROM pragma_database_list d JOIN pragma_table_list m ON m.schema = d.name WHERE m.type = 'table' AND d.name NOT IN ('temp', 'sys') AND m.name NOT LIKE 'sqlite%' ORDER BY 1, 2"))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read()) tables.Add((reader.GetString(0) == "main" ? "dbo" : reader.GetString(0), reader.GetString(1)));
        }
        w.ColMetadata(columns);
        int count = 0;
        foreach ((string schema, string table) in tables.Where(t => Matches(0, this.Name) && Matches(1, t.Schema) && Matches(2, t.Table)))
        {
            int position = 1;
            foreach (var column in this.TableColumns(schema, table))
            {
                if (Matches(3, column.Name))
                {
                    w.Row(columns, new object?[] { this.Name, schema, table, column.Name, position, Regex.Replace(MapDeclared(column.Type, null).ToString(), @"\(.*\)$", "") });
                    count++;
                }
                position++;
            }
        }
        w.Done(0xFF, TdsWriter.DoneCount | TdsWriter.DoneMore, count);
        return 0;
    }

    /// <summary>Rows of a bulk load into a table, by column name.</summary>
    public int BulkInsert(string table, List<string> columns, List<object?[]> rows)
    {
        (string schema, string name) = Engine.SplitName(table);
        if (this.FindTable(schema, name) == null) throw new SqlError(4701, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
        string sql = $"INSERT INTO \"{SqliteSchema(schema)}\".\"{name}\" ({string.Join(", ", columns.Select(c => $"\"{c}\""))}) VALUES ({string.Join(", ", columns.Select((_, i) => "$p" + i))})";
        bool own = this.transaction == null;
        SqliteTransaction tx = this.transaction ?? this.Connection.BeginTransaction();
        try
        {
            using SqliteCommand command = this.Connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = tx;
            for (int i = 0; i < columns.Count; i++) command.Parameters.Add(new SqliteParameter("$p" + i, DBNull.Value));
            foreach (object?[] row in rows)
            {
                for (int i = 0; i < columns.Count; i++) command.Parameters[i].Value = Values.ToSqlite(row[i]);
                command.ExecuteNonQuery();
            }
            if (own) tx.Commit();
        }
        catch (SqliteException e)
        {
            if (own) tx.Rollback();
            throw ToSqlError(e);
        }
        finally
        {
            if (own) tx.Dispose();
        }
        return rows.Count;
    }

    public static SqlError ToSqlError(SqliteException e)
    {
        string m = e.Message;
        if (m.Contains("no such table")) return new SqlError(208, "Invalid object name '" + m[(m.LastIndexOf(':') + 1)..].Trim() + "'.");
        if (m.Contains("no such column")) return new SqlError(207, "Invalid column name '" + m[(m.LastIndexOf(':') + 1)..].Trim() + "'.");
        if (m.Contains("syntax error")) return new SqlError(102, "Incorrect syntax: " + m);
        if (m.Contains("UNIQUE constraint")) return new SqlError(2627, "Violation of UNIQUE KEY constraint: " + m, 14);
        if (m.Contains("NOT NULL constraint")) return new SqlError(515, "Cannot insert the value NULL: " + m);
        if (m.Contains("already exists")) return new SqlError(2714, "There is already an object named: " + m);
        return new SqlError(50000, m);
    }

    /// <summary>The TDS type of a result column: from its declared type (with lengths) where the column comes from a table, else from the values.</summary>
    private static TypeInfo MapDeclared(string? declared, IEnumerable<object?>? values)
    {
        string d = (declared ?? "").Replace("[", "").Replace("]", "").Trim().ToUpperInvariant();
        Match m = Regex.Match(d, @"\(\s*(\d+|MAX)\s*(?:,\s*(\d+))?\s*\)");
        int? length = m.Success && m.Groups[1].Value != "MAX" ? int.Parse(m.Groups[1].Value) : null;
        int? scale = m.Success && m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : null;
        var present = values?.Where(v => v != null && v is not DBNull).ToList() ?? new List<object?>();
        if (d.Contains("UNIQUEIDENTIFIER") || d == "GUID") return TypeInfo.Guid();
        if (d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB") || d.Contains("XML") || d.Contains("SYSNAME"))
            return TypeInfo.NVarCharOf(length ?? -1);
        if (d.Contains("BINARY") || d.Contains("BLOB") || d.Contains("IMAGE") || d.Contains("ROWVERSION")) return TypeInfo.VarBinaryOf(length ?? -1);
        if (d.Contains("DATETIMEOFFSET")) return TypeInfo.DateTimeOffset();
        if (d.Contains("DATETIME2")) return TypeInfo.DateTime2();
        if (d.Contains("DATETIME")) return TypeInfo.DateTime();
        if (d.StartsWith("DATE")) return TypeInfo.Date();
        if (d.StartsWith("TIME")) return TypeInfo.Time();
        if (d.StartsWith("BIT") || d.StartsWith("BOOL")) return TypeInfo.Bit();
        if (d.Contains("MONEY")) return TypeInfo.Decimal(19, 4);
        if (d.StartsWith("DECIMAL") || d.StartsWith("NUMERIC")) return TypeInfo.Decimal(length ?? 18, scale ?? 0);
        if (d.Contains("FLOAT") || d.Contains("REAL") || d.Contains("DOUBLE")) return TypeInfo.Float();
        if (d.Contains("INT"))
        {
            bool wide = present.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue));
            return d.StartsWith("BIGINT") || wide ? TypeInfo.Int(8) : d.StartsWith("TINYINT") ? TypeInfo.Int(1) : d.StartsWith("SMALLINT") ? TypeInfo.Int(2) : TypeInfo.Int(4);
        }
        if (d.Length > 0) return TypeInfo.NVarCharOf(length ?? -1);
        // no declared type: an expression; the values decide
        if (present.Count == 0) return TypeInfo.Int(4);
        if (present.Any(v => v is string)) return TypeInfo.NVarCharOf(-1);
        if (present.Any(v => v is byte[])) return TypeInfo.VarBinaryOf(-1);
        if (present.Any(v => v is double)) return TypeInfo.Float();
        return present.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue)) ? TypeInfo.Int(8) : TypeInfo.Int(4);
    }

    /// <summary>Runs one SQLite statement: a result set (COLMETADATA, ROWs, DONE) or a row count.</summary>
    private void RunStatement(string sql, Dictionary<string, Variable> variables, TdsWriter w, bool inProc, Action<List<string>, List<object?[]>>? assign = null)
    {
        Log($"  sqlite: {sql}");
        using SqliteCommand command = this.Command(sql);
        foreach (Match m in Regex.Matches(sql, @"(?<![\w@$])[@$][A-Za-z_#][\w#$]*"))
        {
            if (command.Parameters.Contains(m.Value)) continue;
            command.Parameters.AddWithValue(m.Value, Values.ToSqlite(this.ValueOf(m.Value, variables)));
        }
        try
        {
            using SqliteDataReader reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                this.rowCount = Math.Max(reader.RecordsAffected, 0);
                string verb = sql.TrimStart().Split(' ', 2)[0].ToUpperInvariant();
                ushort curCmd = verb switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0xC6 };
                if (!this.noCount && assign == null) w.Done(inProc ? (byte)0xFF : (byte)0xFD, TdsWriter.DoneMore | TdsWriter.DoneCount, this.rowCount, curCmd);
                return;
            }
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            string?[] declared = this.DeclaredTypes(reader);
            for (int i = 0; i < declared.Length && this.selectTypes != null && i < this.selectTypes.Count; i++) declared[i] = this.selectTypes[i] ?? declared[i];
            this.selectTypes = null;
            var rows = new List<object?[]>();
            while ((!this.fmtOnly || assign != null) && reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            this.rowCount = rows.Count;
            if (assign != null)
            {
                assign(names, rows);
                return;
            }
            var columns = names.Select((n, i) => (n, MapDeclared(declared[i], rows.Select(r => r[i])))).ToList();
            var result = new TdsWriter(); // the whole result set, so that a failed conversion leaves no half-written row
            result.ColMetadata(columns);
            foreach (object?[] row in rows)
            {
                try
                {
                    result.Row(columns, row);
                }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
                {
                    throw new SqlError(245, $"Conversion failed: {e.Message}");
                }
            }
            result.Done(inProc ? (byte)0xFF : (byte)0xFD, (ushort)(TdsWriter.DoneMore | (this.noCount ? 0 : TdsWriter.DoneCount)), rows.Count);
            w.Bytes(result.Buffer.ToArray());
        }
        catch (SqliteException e)
        {
            throw ToSqlError(e);
        }
    }

    /// <summary>Declared column types with their lengths, for the columns that come straight from a table.</summary>
    private string?[] DeclaredTypes(SqliteDataReader reader)
    {
        var result = new string?[reader.FieldCount];
        DataTable? schema = null;
        try
        {
            schema = reader.GetSchemaTable();
        }
        catch (Exception)
        {
        }
        for (int i = 0; i < result.Length; i++)
        {
            DataRow? row = schema?.Rows[i];
            string? table = row?["BaseTableName"] as string;
            string? column = row?["BaseColumnName"] as string;
            string? database = schema!.Columns.Contains("BaseSchemaName") ? row?["BaseSchemaName"] as string : null;
            if (!string.IsNullOrEmpty(table) && !string.IsNullOrEmpty(column))
            {
                string sqlSchema = string.IsNullOrEmpty(database) || database == "main" ? "dbo" : database;
                result[i] = this.TableColumns(sqlSchema, table).FirstOrDefault(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase)).Type;
            }
            result[i] ??= reader.GetDataTypeName(i) is var t && t is "INTEGER" or "REAL" or "TEXT" or "BLOB" ? null : reader.GetDataTypeName(i);
        }
        return result;
    }

    private object? ValueOf(string name, Dictionary<string, Variable> variables)
    {
        if (variables.TryGetValue("@" + name.TrimStart('@', '$'), out Variable? v)) return v.Value;
        return name.TrimStart('@', '$').ToUpperInvariant() switch
        {
            "__ROWCOUNT" => this.rowCount,
            "__TRANCOUNT" => this.transaction == null ? 0L : 1L,
            "__VERSION" => "Microsoft SQL Server 2022 (RTM) - 16.0.4000.0 (X64) RENLAREL stand-in on SQLite " + this.Connection.ServerVersion,
            "__SPID" => 51L,
            "__SERVERNAME" => Program.ServerName,
            "__IDENTITY" => this.LastIdentity(),
            "__ERROR" => 0L,
            "__LANGUAGE" => "us_english",
            _ => null,
        };
    }

    private static void Log(string text) => Engine.Log(text);
}
