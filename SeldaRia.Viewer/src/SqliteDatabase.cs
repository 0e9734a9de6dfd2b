using Microsoft.Data.Sqlite;

namespace SeldaRia.Viewer;

/// <summary>One result grid from a (read-only) query. Cells are strings for display.</summary>
public sealed class SqlResult
{
    public string[] Columns { get; set; } = [];
    public List<string[]> Rows { get; set; } = new();
    public bool Truncated { get; set; }
    public double Elapsed { get; set; }
}

/// <summary>Browse <c>.db</c> / <c>.sqlite</c>: open with SQLite's <c>immutable=1</c>
/// read-only mode — the file is used exactly as it is, never written — then read the
/// schema and run arbitrary read queries. Table names travel inside double quotes with
/// embedded quotes doubled (<see cref="Quote"/>).</summary>
public sealed class SqliteDatabase : IDisposable
{
    private readonly SqliteConnection _db;
    private readonly SemaphoreSlim _gate = new(1, 1);  // one command at a time per connection

    public SqliteDatabase(string path)
    {
        // The file path becomes a file: URI so the appended query part is read by SQLite.
        string uri = new Uri(path).AbsoluteUri + "?immutable=1";
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = uri, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        }.ToString());
        _db.Open();
    }

    /// <summary>A SQL identifier in double quotes with embedded quotes doubled (never
    /// bind an identifier).</summary>
    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    public async Task<SqlResult> QueryAsync(string sql, int limit = 10_000, CancellationToken ct = default)
    {
        // Waiting happens before Task.Run, so a caller cancelled while queued never touches the
        // connection, and the gate is released only after the reader is disposed.
        await _gate.WaitAsync(ct);
        try
        {
            return await Task.Run(() =>
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                using var command = _db.CreateCommand();
                command.CommandText = sql;
                // Columns are read before the first row, so an empty result still reports its
                // column names.
                using var reader = command.ExecuteReader();
                SqlResult result = new()
                {
                    Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(),
                };
                while (reader.Read())
                {
                    // The limit check runs after Read, so one extra row is fetched only to learn
                    // that more exist; Truncated is set only when the query really had more than
                    // limit rows.
                    if (result.Rows.Count >= limit) { result.Truncated = true; break; }
                    var row = new string[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = Cell(reader, i);
                    result.Rows.Add(row);
                    // Cancellation is polled every 1024 rows to keep the per-row cost low; a query
                    // that returns few rows runs to completion once started.
                    if ((result.Rows.Count & 1023) == 0) ct.ThrowIfCancellationRequested();
                }
                result.Elapsed = clock.Elapsed.TotalSeconds;
                return result;
            }, ct);
        }
        finally { _gate.Release(); }
    }

    private static string Cell(SqliteDataReader reader, int i)
    {
        if (reader.IsDBNull(i)) return "NULL";
        var type = reader.GetFieldType(i);
        if (type == typeof(byte[]))
        {
            // The whole blob is loaded just to report its size and first 12 bytes; a 13-byte blob
            // shows 12 hex bytes plus an ellipsis.
            byte[] bytes = (byte[])reader.GetValue(i);
            string hex = string.Concat(bytes.Take(12).Select(b => b.ToString("x2")));
            return $"<BLOB {SeldaRia.Core.Util.Format.Size(bytes.Length, 1)} {hex}{(bytes.Length > 12 ? "…" : "")}>";
        }
        if (type == typeof(double))
            return reader.GetDouble(i).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        string text = reader.GetValue(i)?.ToString() ?? "";
        // Long text is cut to 4000 characters plus an ellipsis to bound grid memory.
        return text.Length > 4000 ? text[..4000] + "…" : text;
    }

    /// <summary>Tables, views, and shadow tables (FTS5 etc.) with their raw CREATE SQL.</summary>
    public async Task<List<SqlTable>> TablesAsync()
    {
        SqlResult result = await QueryAsync(
            "SELECT name, type, COALESCE(sql, '') FROM sqlite_master "
            + "WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' ORDER BY type, name");
        return result.Rows.Select(x => new SqlTable(x[0], x[1], x[2])).ToList();
    }

    /// <summary>Row count, or null when the table cannot be counted (e.g. a virtual table).</summary>
    public async Task<long?> CountAsync(string table)
    {
        try
        {
            // The name is quoted as an identifier, so names with spaces or quotes still count
            // correctly.
            SqlResult result = await QueryAsync("SELECT count(*) FROM " + Quote(table));
            return long.TryParse(result.Rows.FirstOrDefault()?[0], out long n) ? n : null;
        }
        catch { return null; }
    }

    /// <summary>(label, value) pairs: page size, pages, encoding, user version, app id,
    /// journal mode, auto-vacuum, SQLite version.</summary>
    public async Task<List<(string, string)>> InfoAsync()
    {
        var output = new List<(string, string)>();
        foreach (string p in new[] { "page_size", "page_count", "encoding", "user_version",
                                     "application_id", "journal_mode", "auto_vacuum" })
        {
            try
            {
                string[]? row = (await QueryAsync("PRAGMA " + p)).Rows.FirstOrDefault();
                if (row?.FirstOrDefault() is { } value)
                    output.Add((char.ToUpperInvariant(p[0]) + p[1..].Replace('_', ' '), value));
            }
            catch { }
        }
        try
        {
            SqlResult version = await QueryAsync("SELECT sqlite_version()");
            output.Add(("SQLite", version.Rows[0][0]));
        }
        catch { }
        return output;
    }

    public void Dispose()
    {
        try { _db.Dispose(); } catch { }
        // Pooling is off, yet pools are cleared so no handle keeps the file open after disposal.
        SqliteConnection.ClearAllPools();
    }
}
