// Stand-in for SQL Server (see Program.cs): the PostgreSQL objects the translated T-SQL relies on,
// created once per PostgreSQL database (under an advisory lock, as several connections log in at
// once) in the public schema, which stays on every session's search_path.
namespace SqlServerStandIn.Sql;

public static class PgSetup
{
    /// <summary>Raise when the script changes: sessions then re-run it.</summary>
    public const int Version = 1;

    public static readonly string[] Script =
    [
        // SQL Server's default comparison is case-insensitive and accent-sensitive (..._CI_AS).
        "CREATE COLLATION IF NOT EXISTS public.ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false)",
        // Per statement, like SQL Server (now() would be frozen at the start of the transaction).
        "CREATE OR REPLACE FUNCTION public.sysutcdatetime() RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT statement_timestamp() AT TIME ZONE 'UTC'$$",
        "CREATE OR REPLACE FUNCTION public.sysdatetime() RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT statement_timestamp()::timestamp$$",
        "CREATE OR REPLACE FUNCTION public.dateadd(unit text, n int, d timestamp) RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT d + n * ('1 ' || unit)::interval$$",
        "CREATE OR REPLACE FUNCTION public.dateadd(unit text, n int, d date) RETURNS date LANGUAGE sql STABLE AS $$SELECT (d + n * ('1 ' || unit)::interval)::date$$",
        // DATEDIFF counts the unit boundaries crossed between a and b.
        """
        CREATE OR REPLACE FUNCTION public.datediff(unit text, a timestamp, b timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
        SELECT CASE unit
            WHEN 'year' THEN (extract(year FROM b) - extract(year FROM a))::int
            WHEN 'month' THEN ((extract(year FROM b) - extract(year FROM a)) * 12 + extract(month FROM b) - extract(month FROM a))::int
            WHEN 'day' THEN b::date - a::date
            WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a)) / 3600)::int
            WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a)) / 60)::int
            WHEN 'second' THEN extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))::int
        END $$
        """,
        // TRY_CONVERT(INT, x): NULL instead of an error.
        "CREATE OR REPLACE FUNCTION public.try_int(s text) RETURNS int LANGUAGE plpgsql IMMUTABLE AS $$BEGIN RETURN s::int; EXCEPTION WHEN others THEN RETURN NULL; END$$",
        // String concatenation with + (ISNULL(Note + N' ', N'') + @n).
        """
        DO $$BEGIN
            IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
                CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = pg_catalog.textcat);
            END IF;
        END$$
        """,
        $"CREATE OR REPLACE FUNCTION public.standin_version() RETURNS int LANGUAGE sql IMMUTABLE AS $$SELECT {Version}$$",
    ];

    /// <summary>Names of the boolean columns already in the database (the BIT columns of earlier runs).</summary>
    public const string BitColumnsQuery = """
        SELECT DISTINCT a.attname FROM pg_attribute a
        JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
        WHERE a.atttypid = 'boolean'::regtype AND c.relkind = 'r' AND a.attnum > 0 AND NOT a.attisdropped
          AND n.nspname NOT IN ('pg_catalog', 'information_schema')
        """;

    /// <summary>Tables of a schema with IsDeleted but without DeletedBy or DeletedAt (Schema.EnsureDeleteAuditOnAllTables).</summary>
    public const string TablesMissingDeleteAudit = """
        SELECT c.relname FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
        WHERE n.nspname = $1 AND c.relkind = 'r'
          AND EXISTS (SELECT 1 FROM pg_attribute a WHERE a.attrelid = c.oid AND a.attname = 'isdeleted' AND NOT a.attisdropped)
          AND (SELECT count(*) FROM pg_attribute a WHERE a.attrelid = c.oid AND a.attname IN ('deletedby', 'deletedat') AND NOT a.attisdropped) < 2
        """;
}
