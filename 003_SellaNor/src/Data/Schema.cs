/*
 * Shared SQL helpers for schema setup and soft deletion. EnsureDatabase and DatabaseExists open
 * their own master connection; the other methods run on a connection the caller has already
 * opened. EnsureColumn is the base of the column migrations, and EnsureAuditColumns calls it once
 * per audit column. SetDeleted marks or unmarks a row through the audit columns instead of
 * removing it.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Helpers;

namespace SellaNor.Data;

public static class Schema
{
    /// <summary>Bütün tablolara eklenecek ortak denetim/silme-izi kolonları (silme artık fiziksel değil; geri alınabilir).</summary>
    public const string AuditColumns = """

            CreatedBy INT NULL,
            CreatedAt DATETIME2 NOT NULL DEFAULT(SYSUTCDATETIME()),
            UpdatedBy INT NULL,
            UpdatedAt DATETIME2 NULL,
            IsDeleted BIT NOT NULL DEFAULT(0),
            DeletedBy INT NULL,
            DeletedAt DATETIME2 NULL
        """;

    /// <summary>
    /// The batch runs without parameters and its row count is discarded, so any value must already
    /// be in the SQL text.
    /// </summary>
    public static void Exec(SqlConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>master'da olmayan şirket veritabanını oluşturur.</summary>
    public static void EnsureDatabase(string databaseName)
    {
        using var connection = new SqlConnection(AppConfig.MasterConnectionString);
        connection.Open();
        // The name appears twice: as a string literal, with quotes doubled, and as a bracketed
        // identifier, with only ] doubled.
        Exec(connection, $"IF DB_ID(N'{databaseName.Replace("'", "''")}') IS NULL CREATE DATABASE [{databaseName.Replace("]", "]]")}];");
    }

    /// <summary>
    /// DB_ID returns NULL for an unknown name; the CASE turns that into an INT 0 or 1, which
    /// matches the (int) cast on the scalar.
    /// </summary>
    public static bool DatabaseExists(string databaseName)
    {
        using var connection = new SqlConnection(AppConfig.MasterConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT CASE WHEN DB_ID(@db) IS NULL THEN 0 ELSE 1 END;";
        cmd.Parameters.AddWithValue("@db", databaseName);
        return (int)cmd.ExecuteScalar()! == 1;
    }

    /// <summary>Eski kurulumlarda eksik kolon varsa idempotent olarak ekler.</summary>
    public static void EnsureColumn(SqlConnection connection, string table, string column, string definition)
    {
        // table and column go into the text without brackets, so they must be plain identifiers.
        // definition is added verbatim and may carry a named default constraint, as
        // EnsureAuditColumns does.
        Exec(connection,
            $"IF COL_LENGTH('dbo.{table}', '{column}') IS NULL ALTER TABLE dbo.{table} ADD {column} {definition};");
    }

    /// <summary>Bir tabloya denetim + silme-izi kolonlarını (eksikse) ekler.</summary>
    public static void EnsureAuditColumns(SqlConnection connection, string table)
    {
        EnsureColumn(connection, table, "CreatedBy", "INT NULL");
        // The default constraint is named per table, so table "Roles" gives DF_Roles_CreatedAt and
        // names cannot clash across tables. The default also fills existing rows, which a NOT NULL
        // column needs.
        EnsureColumn(connection, table, "CreatedAt", "DATETIME2 NOT NULL CONSTRAINT DF_" + table + "_CreatedAt DEFAULT(SYSUTCDATETIME())");
        EnsureColumn(connection, table, "UpdatedBy", "INT NULL");
        EnsureColumn(connection, table, "UpdatedAt", "DATETIME2 NULL");
        EnsureColumn(connection, table, "IsDeleted", "BIT NOT NULL CONSTRAINT DF_" + table + "_IsDeleted DEFAULT(0)");
        EnsureColumn(connection, table, "DeletedBy", "INT NULL");
        EnsureColumn(connection, table, "DeletedAt", "DATETIME2 NULL");
    }

    /// <summary>Silme artık fiziksel değil; standart olarak sadece pasife al (geri alınabilir), kim yaptığıyla birlikte iz bırakır.</summary>
    public static void SetDeleted(SqlConnection connection, string table, int id, bool deleted, int? userId)
    {
        // The table name is bracketed with ] doubled, while id and user are passed as parameters.
        // Both branches set UpdatedBy and UpdatedAt; restoring clears DeletedBy and DeletedAt. A
        // null userId is stored as NULL, and an id that matches no row changes nothing without
        // raising an error.
        var safeTable = table?.Replace("]", "]]");
        using var cmd = connection.CreateCommand();
        cmd.CommandText = deleted
            ? $"UPDATE dbo.[{safeTable}] SET IsDeleted=1, DeletedBy=@by, DeletedAt=SYSUTCDATETIME(), UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;"
            : $"UPDATE dbo.[{safeTable}] SET IsDeleted=0, DeletedBy=NULL, DeletedAt=NULL, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>IsDeleted kolonu olan her tabloya (eksikse) DeletedBy/DeletedAt kolonlarını ekler. Idempotent.</summary>
    public static void EnsureDeleteAuditOnAllTables(SqlConnection connection)
    {
        // The batch joins two guarded ALTER statements for each table that has IsDeleted and runs
        // them together through sp_executesql. When no table qualifies, @sql stays empty and
        // nothing runs. The COL_LENGTH guards make repeated runs add nothing.
        Exec(connection, """
            DECLARE @sql NVARCHAR(MAX) = N'';
            SELECT @sql = @sql +
                'IF COL_LENGTH(''dbo.' + t.name + ''',''DeletedBy'') IS NULL ALTER TABLE dbo.' + QUOTENAME(t.name) + ' ADD DeletedBy INT NULL;' +
                'IF COL_LENGTH(''dbo.' + t.name + ''',''DeletedAt'') IS NULL ALTER TABLE dbo.' + QUOTENAME(t.name) + ' ADD DeletedAt DATETIME2 NULL;'
            FROM sys.tables t
            WHERE EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = t.object_id AND c.name = 'IsDeleted');
            IF LEN(@sql) > 0 EXEC sys.sp_executesql @sql;
            """);
    }
}
