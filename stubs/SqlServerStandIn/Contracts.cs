// Stand-in for SQL Server, used in place of a real server on machines where SQL Server can't be
// installed: this file is the seam between the TDS protocol layer (Tds/) and the T-SQL runner
// (Sql/) that executes the project's T-SQL on PostgreSQL through Npgsql.
using Npgsql;

namespace SqlServerStandIn;

/// <summary>One parameter of an sp_executesql call, as the TDS layer decoded it.</summary>
public sealed class SqlParam
{
    /// <summary>With its leading '@', as sent (for example "@Id").</summary>
    public string Name { get; init; } = "";
    /// <summary>int, long, short, byte, bool, decimal, double, float, string, DateTime, DateTimeOffset, Guid, byte[]; null for NULL.</summary>
    public object? Value { get; init; }
    /// <summary>The SQL Server type name from the declaration, lower case, without length: int, bigint, bit, decimal, float, nvarchar, varchar, datetime, datetime2, date, varbinary, ...</summary>
    public string SqlType { get; init; } = "";
}

/// <summary>What one client connection holds between batches.</summary>
public sealed class SessionState
{
    public required NpgsqlConnection Connection { get; init; }
    /// <summary>The SQL Server database the login named (master, the main database, SellaNor_CODE).</summary>
    public string Database { get; set; } = "master";
    public string LoginDatabase { get; set; } = "master";
    /// <summary>Set and cleared by the TDS layer on transaction-manager requests; the runner enlists its commands in it.</summary>
    public NpgsqlTransaction? Transaction { get; set; }
}

public abstract class BatchItem { }

public sealed class ResultColumn
{
    public string Name { get; init; } = "";
    /// <summary>typeof(int), long, short, bool, decimal, double, float, string, DateTime, DateOnly, TimeSpan, Guid, byte[].</summary>
    public Type ClrType { get; init; } = typeof(string);
    /// <summary>For decimal: declared precision and scale when known (else null: the TDS layer derives them from the values).</summary>
    public int? Precision { get; init; }
    public int? Scale { get; init; }
    /// <summary>For DateTime: true for a date-only column (PostgreSQL date).</summary>
    public bool DateOnlyColumn { get; init; }
}

/// <summary>A whole result set, buffered. Row values are null for NULL, else of the column's ClrType.</summary>
public sealed class ResultSet : BatchItem
{
    public List<ResultColumn> Columns { get; } = new();
    public List<object?[]> Rows { get; } = new();
}

/// <summary>The end of one statement: rows affected (or returned) when known.</summary>
public sealed class StatementDone : BatchItem
{
    public long? RowCount { get; init; }
}

/// <summary>An error to send as an ERROR token; SqlClient turns it into SqlException with this message.</summary>
public sealed class StandInSqlException : Exception
{
    public int Number { get; }
    public StandInSqlException(int number, string message, Exception? inner = null) : base(message, inner) { Number = number; }
}

/// <summary>Runs one T-SQL batch (SQL_BATCH text, or the statement of an sp_executesql RPC with its parameters).</summary>
public interface IBatchRunner
{
    /// <summary>
    /// Called once after LOGIN7, with session.Database set to the login's database: prepares the
    /// PostgreSQL session (search path, time zone, ...). Throws StandInSqlException(4060, ...) when
    /// that database does not exist, as SQL Server refuses such a login.
    /// </summary>
    void OnLogin(SessionState session);


    /// <summary>
    /// Items in order. Throws StandInSqlException (or lets PostgresException through, which the TDS
    /// layer maps to an error) when the batch fails; results produced before the failure are lost.
    /// </summary>
    IReadOnlyList<BatchItem> Run(SessionState session, string sql, IReadOnlyList<SqlParam> parameters);
}
