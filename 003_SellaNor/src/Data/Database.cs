/*
 * Opens SQL Server connections: to the default database from AppConfig, to a named database, or to
 * the database of the company held in Session. Each one is returned already open, and the caller
 * owns and disposes it. A separate probe against the master connection reports success or the
 * exception message instead of throwing.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Helpers;

namespace SellaNor.Data;

public static class Database
{
    public static SqlConnection OpenConnection()
    {
        var con = new SqlConnection(AppConfig.ConnectionString);
        con.Open();
        return con;
    }

    public static SqlConnection OpenConnection(string databaseName)
    {
        var con = new SqlConnection(AppConfig.GetConnectionString(databaseName));
        con.Open();
        return con;
    }

    public static SqlConnection OpenCompany()
    {
        // The null-conditional chain throws InvalidOperationException when Session has no current
        // company or its DatabaseName is null, so a company must be selected before this is
        // called.
        var db = Session.CurrentCompany?.DatabaseName
                 ?? throw new InvalidOperationException("Aktif şirket bulunamadı.");
        return OpenConnection(db);
    }

    public static SqlCommand CreateCommand(SqlConnection connection, string sql)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd;
    }

    public static (bool ok, string? message) TestConnection()
    {
        try
        {
            // The probe uses the master connection string, so it can pass before any company
            // database exists; every failure, whether a wrong server or bad credentials, comes
            // back as (false, message).
            using var con = new SqlConnection(AppConfig.MasterConnectionString);
            con.Open();
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
