// Stand-in for SQL Server and its client library (Microsoft.Data.SqlClient): the members that
// SQLTxtRunner calls, handing the work on to SQLite through Mono.Data.Sqlite. Each database is one
// SQLite file in the folder SQLTXTRUNNER_SQLITE_FOLDER (default: sqltxtrunner-sqlite under temp).
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionEncryptOption
{
    public static readonly SqlConnectionEncryptOption Mandatory = new();
}

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public string DataSource { set => this["Data Source"] = value; }
    public string InitialCatalog { set => this["Initial Catalog"] = value; }
    public bool IntegratedSecurity { set => this["Integrated Security"] = value; }
    public string UserID { set => this["User ID"] = value; }
    public string Password { set => this["Password"] = value; }
    /// <summary>
    /// Encrypt is only kept in this property and never written to the connection string, unlike
    /// SqlClient's builder, which sets the Encrypt keyword.
    /// </summary>
    public SqlConnectionEncryptOption? Encrypt { get; set; }
    public bool TrustServerCertificate { set => this["Trust Server Certificate"] = value; }
    public bool Pooling { set => this["Pooling"] = value; }
    public int ConnectTimeout { set => this["Connect Timeout"] = value; }
    public string ApplicationName { set => this["Application Name"] = value; }
}

public sealed record SqlError(byte Class, byte State, int Number, int LineNumber, string Message)
{
    /// <summary>
    /// Procedure is always empty here, while SqlClient's SqlError gives the procedure where the
    /// error arose.
    /// </summary>
    public string Procedure => "";
}

public sealed class SqlException(SqlError error) : Exception(error.Message)
{
    public SqlError[] Errors { get; } = [error];
    public int Number => error.Number;
    public byte Class => error.Class;
}

public sealed class SqlInfoMessageEventArgs(SqlError error) : EventArgs
{
    public SqlError[] Errors { get; } = [error];
}

public delegate void SqlInfoMessageEventHandler(object sender, SqlInfoMessageEventArgs e);

public sealed class SqlConnection(string connectionString) : IDisposable
{
    internal SqliteConnection? Sqlite;
    public bool FireInfoMessageEventOnUserErrors { get; set; }
    public event SqlInfoMessageEventHandler? InfoMessage;
    public ConnectionState State => Sqlite?.State ?? ConnectionState.Closed;

    /// <summary>
    /// Server, credentials, certificate and timeout settings are ignored here: unlike SqlClient,
    /// which connects to a server, this opens a SQLite file named after Initial Catalog, or master,
    /// synchronously.
    /// </summary>
    public Task OpenAsync(CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
        var database = settings.TryGetValue("Initial Catalog", out var name) && $"{name}" != "" ? $"{name}" : "master";
        var folder = Environment.GetEnvironmentVariable("SQLTXTRUNNER_SQLITE_FOLDER") ?? Path.Combine(Path.GetTempPath(), "sqltxtrunner-sqlite");
        Directory.CreateDirectory(folder);
        Sqlite = new SqliteConnection("Data Source=" + Path.Combine(folder, database + ".db"));
        Sqlite.Open();
        return Task.CompletedTask;
    }

    public SqlCommand CreateCommand() => new(this);
    public void Dispose() { Sqlite?.Dispose(); Sqlite = null; }

    // Up to class 16 a message goes to InfoMessage; above it the running call throws, and from 20
    // up the connection is closed too.
    internal void Raise(SqlError error)
    {
        if (error.Class >= 20) Dispose();
        if (error.Class > 16 || !FireInfoMessageEventOnUserErrors && error.Class > 10) throw new SqlException(error);
        InfoMessage?.Invoke(this, new SqlInfoMessageEventArgs(error));
    }
}

public sealed class SqlCommand(SqlConnection connection) : IDisposable
{
    internal volatile bool Cancelled;
    public string CommandText { get; set; } = "";
    /// <summary>
    /// CommandTimeout is never enforced in this stub, unlike SqlClient, which fails a command that
    /// runs past it.
    /// </summary>
    public int CommandTimeout { get; set; }
    /// <summary>
    /// Cancel only sets a flag read between statements and reads, so a running SQLite statement is
    /// not interrupted, while SqlClient asks the server to stop the command.
    /// </summary>
    public void Cancel() => Cancelled = true;
    public SqlDataReader ExecuteReader() => new(connection, this);
    public void Dispose() { }
}

public sealed class SqlDataReader : IDisposable
{
    // PRINT and RAISERROR, which SQLite lacks, may follow white space and comments, as may the
    // statements whose changed rows count.
    private const string Lead = @"^(?>\s+|--[^\n]*|/\*.*?\*/)*";
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly Regex Print = new(Lead + @"PRINT\s+(.*)$", Options);
    private static readonly Regex RaiseError = new(Lead + @"RAISERROR\s*\((.*)\)(?:\s*WITH\s+\w+(?:\s*,\s*\w+)*)?\s*$", Options);
    private static readonly Regex Changes = new(Lead + @"(?:INSERT|UPDATE|DELETE)\b", Options);
    private readonly SqlConnection connection;
    private readonly SqlCommand command;
    private readonly Queue<(string Text, int Line)> statements;
    private SqliteDataReader? current;

    internal SqlDataReader(SqlConnection connection, SqlCommand command)
    {
        this.connection = connection;
        this.command = command;
        statements = new(Split(command.CommandText));
        Advance();
    }

    public int FieldCount => current?.FieldCount ?? 0;
    public int RecordsAffected { get; private set; } = -1;
    public string GetName(int index) => current!.GetName(index);
    public object GetValue(int index) => current!.GetValue(index);
    public bool Read() { Check(); return current?.Read() ?? false; }
    public bool NextResult() { Check(); return Advance(); }
    public void Dispose() => current?.Dispose();

    /// <summary>
    /// Only ColumnSize is filled in this stub; SqlClient's schema carries names, types and more.
    /// </summary>
    public ReadOnlyCollection<DbColumn> GetColumnSchema() =>
        new(Enumerable.Range(0, FieldCount).Select(i => (DbColumn)new Column(current!.GetDataTypeName(i))).ToList());

    private void Check()
    {
        if (command.Cancelled) throw new SqlException(new SqlError(11, 0, 0, 0, "Operación cancelada por el usuario."));
    }

    // Runs the statements up to the next one that returns rows; the others give only messages and
    // changed rows. An SQLite error is a class 16 error, and the batch goes on.
    private bool Advance()
    {
        current?.Dispose();
        current = null;
        while (statements.Count > 0)
        {
            Check();
            var (text, line) = statements.Dequeue();
            try
            {
                if (Print.Match(text) is { Success: true } print)
                    connection.Raise(new SqlError(0, 1, 0, line, Convert.ToString(Evaluate(print.Groups[1].Value)[0])));
                else if (RaiseError.Match(text) is { Success: true } raise)
                {
                    var values = Evaluate(raise.Groups[1].Value);
                    connection.Raise(new SqlError(Convert.ToByte(values[1]), Convert.ToByte(values[2]), 50000, line, Convert.ToString(values[0])));
                }
                else
                {
                    var reader = new SqliteCommand(text, connection.Sqlite).ExecuteReader();
                    if (reader.FieldCount > 0) { current = reader; return true; }
                    if (Changes.IsMatch(text)) RecordsAffected = Math.Max(RecordsAffected, 0) + reader.RecordsAffected;
                    reader.Dispose();
                }
            }
            // SQLite's own line ("SQLite error") goes before the message.
            catch (SqliteException error) { connection.Raise(new SqlError(16, 1, (int)error.ErrorCode, line, error.Message.Split('\n').Last().Trim())); }
        }
        return false;
    }

    private object[] Evaluate(string expressions)
    {
        using var evaluate = new SqliteCommand("SELECT " + expressions, connection.Sqlite);
        using var reader = evaluate.ExecuteReader();
        var values = new object[reader.FieldCount];
        reader.Read();
        reader.GetValues(values);
        return values;
    }

    // Splits a batch at ';' outside quotes, brackets and comments; Line is where the statement starts.
    private static IEnumerable<(string Text, int Line)> Split(string batch)
    {
        var start = 0;
        for (var i = 0; i <= batch.Length; i++)
        {
            if (i == batch.Length || batch[i] == ';')
            {
                var text = batch.Substring(start, i - start);
                var first = start + text.Length - text.TrimStart().Length;
                if (text.Trim().Length > 0) yield return (text, 1 + batch.Take(first).Count(c => c == '\n'));
                start = i + 1;
            }
            else if (batch[i] is '\'' or '"' or '[') i = End(batch.IndexOf(batch[i] == '[' ? ']' : batch[i], i + 1), 0);
            else if (string.CompareOrdinal(batch, i, "--", 0, 2) == 0) i = End(batch.IndexOf('\n', i), 0);
            else if (string.CompareOrdinal(batch, i, "/*", 0, 2) == 0) i = End(batch.IndexOf("*/", i + 2, StringComparison.Ordinal), 1);
        }

        // An unclosed quote or comment runs to the end of the batch.
        int End(int found, int extra) => found < 0 ? batch.Length - 1 : found + extra;
    }

    // ColumnSize comes from a length in the declared type: nvarchar(200) gives 200.
    private sealed class Column : DbColumn
    {
        public Column(string? type)
        {
            var size = Regex.Match(type ?? "", @"\((\d+)").Groups[1];
            ColumnSize = size.Success ? int.Parse(size.Value) : null;
        }
    }
}
