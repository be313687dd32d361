// Stand-in for SQL Server (see Program.cs): runs the project's T-SQL batches on PostgreSQL. It
// prepares each session (schema = database, time zone, helper objects), translates batches once
// (cached by text), executes their control flow itself, binds sp_executesql parameters and returns
// results typed as SQL Server would type them (COUNT and other bigint results as int, date as
// DateTime, BIT as bool).
using System.Collections.Concurrent;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn.Sql;

public sealed class TSqlRunner : IBatchRunner
{
    readonly ConcurrentDictionary<string, CompiledBatch> _cache = new();
    readonly BitColumns _bits = new();
    readonly object _setupLock = new();
    readonly HashSet<string> _setupDone = [];
    string _timeZone = "UTC";

    /// <summary>The PostgreSQL schema of a SQL Server database (names compare case-insensitively).</summary>
    public static string SchemaOf(string database) => database.ToLowerInvariant();

    public void OnLogin(SessionState session)
    {
        var conn = session.Connection;
        Setup(conn);
        string schema = SchemaOf(session.Database);
        using var cmd = new NpgsqlCommand(
            "SELECT set_config('TimeZone', $1, false), set_config('search_path', $2, false), EXISTS (SELECT 1 FROM pg_namespace WHERE nspname = $3)", conn);
        cmd.Parameters.Add(new NpgsqlParameter { Value = _timeZone });
        cmd.Parameters.Add(new NpgsqlParameter { Value = SqlLexer.Quote(schema) + ", public" });
        cmd.Parameters.Add(new NpgsqlParameter { Value = schema });
        using var rd = cmd.ExecuteReader();
        rd.Read();
        if (!rd.GetBoolean(2))
            throw new StandInSqlException(4060, $"Cannot open database \"{session.Database}\" requested by the login. The login failed.");
    }

    /// <summary>Once per PostgreSQL database: the helper objects, the master schema, the known BIT columns, the time zone.</summary>
    void Setup(NpgsqlConnection conn)
    {
        string key = $"{conn.Host}:{conn.Port}/{conn.Database}";
        lock (_setupLock)
        {
            if (_setupDone.Contains(key)) return;
            using var tx = conn.BeginTransaction();
            object? Scalar(string sql, object? arg = null)
            {
                using var cmd = new NpgsqlCommand(sql, conn, tx);
                if (arg != null) cmd.Parameters.Add(new NpgsqlParameter { Value = arg });
                return cmd.ExecuteScalar();
            }
            Scalar("SELECT pg_advisory_xact_lock(731051)");
            bool current = Scalar("SELECT to_regprocedure('public.standin_version()') IS NOT NULL") is true
                           && Convert.ToInt32(Scalar("SELECT public.standin_version()")) == PgSetup.Version;
            if (!current)
                foreach (var sql in PgSetup.Script) Scalar(sql);
            Scalar("CREATE SCHEMA IF NOT EXISTS master");
            using (var cmd = new NpgsqlCommand(PgSetup.BitColumnsQuery, conn, tx))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) _bits.Add(rd.GetString(0));
            // The host's zone, so SYSDATETIME() is the local time as on a SQL Server on this machine.
            var local = TimeZoneInfo.Local;
            string id = local.HasIanaId ? local.Id : TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var iana) ? iana : local.Id;
            if (Scalar("SELECT count(*) FROM pg_timezone_names WHERE name = $1", id) is long n && n > 0) _timeZone = id;
            else
            {
                var off = local.BaseUtcOffset; // POSIX zone: the sign is inverted
                _timeZone = $"<{(off < TimeSpan.Zero ? "-" : "+")}{off:hhmm}>{(off < TimeSpan.Zero ? "+" : "-")}{off:hh\\:mm}";
            }
            tx.Commit();
            _setupDone.Add(key);
        }
    }

    public IReadOnlyList<BatchItem> Run(SessionState session, string sql, IReadOnlyList<SqlParam> parameters)
    {
        string schema = SchemaOf(session.Database);
        string key = schema + "\u0001" + sql;
        if (!_cache.TryGetValue(key, out var batch) || batch.BitsVersion != _bits.Version)
        {
            batch = SqlBatch.Compile(sql, schema, _bits);
            if (_cache.Count > 20000) _cache.Clear();
            _cache[key] = batch;
        }
        return new BatchRun(session, schema, batch, parameters).Execute();
    }

    /// <summary>One execution of a compiled batch: its variables, row count, identity and output.</summary>
    sealed class BatchRun
    {
        readonly SessionState _s;
        readonly string _schema;
        readonly CompiledBatch _batch;
        readonly Dictionary<string, (object? Value, NpgsqlDbType? Type)> _vars = [];
        readonly List<BatchItem> _items = [];
        long _rowCount;
        object? _identity;
        bool _locked, _sessionLock;

        public BatchRun(SessionState s, string schema, CompiledBatch batch, IReadOnlyList<SqlParam> parameters)
        {
            _s = s;
            _schema = schema;
            _batch = batch;
            foreach (var p in parameters) _vars[p.Name.ToLowerInvariant()] = FromSqlParam(p);
        }

        public List<BatchItem> Execute()
        {
            try
            {
                Run(_batch.Steps);
            }
            finally
            {
                if (_sessionLock) Internal("SELECT pg_advisory_unlock(hashtext($1))", _batch.LockKey);
            }
            return _items;
        }

        void Run(List<Step> steps)
        {
            foreach (var step in steps)
            {
                switch (step)
                {
                    case RunStep r:
                        RunStatement(r.Statement, r.Kind);
                        break;
                    case IfStep f:
                        // Nothing to do (the usual case when provisioning an existing schema): no lock.
                        // Otherwise lock, then decide again, as another session may have acted meanwhile.
                        var branch = Convert.ToInt32(Query(f.Condition).Rows[0][0]) == 1 ? f.Then : f.Else;
                        if (branch.Count > 0 && !_locked && _batch.LockKey != null)
                        {
                            Lock();
                            branch = Convert.ToInt32(Query(f.Condition).Rows[0][0]) == 1 ? f.Then : f.Else;
                        }
                        Run(branch);
                        break;
                    case DeclareStep d:
                        object? value = d.Init == null ? null : Query(d.Init).Rows[0][0];
                        _vars[d.Name] = (value, TypeOf(d.PgType));
                        break;
                    case AssignStep a:
                        var result = Query(a.Query);
                        if (result.Rows.Count > 0)
                            for (int k = 0; k < a.Names.Count; k++)
                                _vars[a.Names[k]] = (result.Rows[^1][k], _vars.TryGetValue(a.Names[k], out var old) ? old.Type : null);
                        break;
                    case NativeStep { Name: "delete-audit" }:
                        Lock();
                        var tables = new List<string>();
                        using (var cmd = Command(PgSetup.TablesMissingDeleteAudit, _schema))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read()) tables.Add(rd.GetString(0));
                        foreach (var t in tables)
                            Internal($"ALTER TABLE {SqlLexer.Quote(_schema)}.{SqlLexer.Quote(t)} ADD COLUMN IF NOT EXISTS deletedby int, ADD COLUMN IF NOT EXISTS deletedat timestamp");
                        break;
                    case NativeStep:
                        break;
                }
            }
        }

        /// <summary>Check-then-act batches (IF) hold an advisory lock, so concurrent logins provisioning the same schema do not race.</summary>
        void Lock()
        {
            if (_locked || _batch.LockKey == null) return;
            _locked = true;
            if (_s.Transaction != null) Internal("SELECT pg_advisory_xact_lock(hashtext($1))", _batch.LockKey);
            else
            {
                Internal("SELECT pg_advisory_lock(hashtext($1))", _batch.LockKey);
                _sessionLock = true;
            }
        }

        void RunStatement(PgStatement st, RunKind kind)
        {
            if (kind == RunKind.Query || st.Returns)
            {
                var rs = Query(st);
                _items.Add(rs);
                _rowCount = rs.Rows.Count;
            }
            else
            {
                foreach (var key in st.Locks) Internal("SELECT pg_advisory_xact_lock(hashtext($1))", key);
                using var cmd = Command(st);
                int n = cmd.ExecuteNonQuery();
                _rowCount = Math.Max(n, 0);
                if (kind == RunKind.Dml) _items.Add(new StatementDone { RowCount = _rowCount });
            }
            if (st.IsInsert && _batch.UsesIdentity)
                using (var cmd = Command("SELECT lastval()"))
                    _identity = cmd.ExecuteScalar();
        }

        void Internal(string sql, params object?[] args)
        {
            using var cmd = Command(sql, args);
            cmd.ExecuteNonQuery();
        }

        NpgsqlCommand Command(string sql, params object?[] args)
        {
            var cmd = new NpgsqlCommand(sql, _s.Connection, _s.Transaction);
            foreach (var a in args) cmd.Parameters.Add(new NpgsqlParameter { Value = a ?? DBNull.Value });
            return cmd;
        }

        NpgsqlCommand Command(PgStatement st)
        {
            var cmd = new NpgsqlCommand(st.Text, _s.Connection, _s.Transaction);
            foreach (var name in st.Params) cmd.Parameters.Add(Bind(name));
            return cmd;
        }

        NpgsqlParameter Bind(string name)
        {
            if (name.StartsWith("isnull:"))
                return new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Boolean, Value = Lookup(name[7..]).Value == null };
            // @@rowcount here changes only when RunStatement runs a statement. A DECLARE or a
            // variable assignment leaves the previous count in place, whereas SQL Server resets
            // it; a simple assignment there gives 1.
            if (name == "@@rowcount") return new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Integer, Value = (int)_rowCount };
            if (name == "@@identity") return new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Bigint, Value = _identity ?? DBNull.Value };
            var (value, type) = Lookup(name);
            var p = new NpgsqlParameter { Value = value ?? DBNull.Value };
            if (type != null) p.NpgsqlDbType = type.Value;
            return p;
        }

        (object? Value, NpgsqlDbType? Type) Lookup(string name) =>
            _vars.TryGetValue(name, out var v) ? v : throw new StandInSqlException(137, $"Must declare the scalar variable \"{name}\".");

        ResultSet Query(PgStatement st)
        {
            foreach (var key in st.Locks) Internal("SELECT pg_advisory_xact_lock(hashtext($1))", key);
            using var cmd = Command(st);
            using var rd = cmd.ExecuteReader();
            var rs = new ResultSet();
            var convert = new List<Func<object, object>>();
            foreach (var c in rd.GetColumnSchema())
            {
                Func<object, object> same = x => x;
                // Every bigint result is turned into int, and a value outside int range throws
                // OverflowException; on SQL Server a bigint column or COUNT_BIG comes back as
                // long. A timestamptz result comes back as a local DateTime, while SQL Server
                // returns a datetimeoffset column as a DateTimeOffset that keeps its offset.
                var (type, conv) = c.NpgsqlDbType switch
                {
                    NpgsqlDbType.Integer => (typeof(int), same),
                    NpgsqlDbType.Bigint => (typeof(int), x => (object)checked((int)(long)x)), // COUNT, SUM(int): int on SQL Server
                    NpgsqlDbType.Smallint => (typeof(short), same),
                    NpgsqlDbType.Boolean => (typeof(bool), same),
                    NpgsqlDbType.Numeric => (typeof(decimal), same),
                    NpgsqlDbType.Double => (typeof(double), same),
                    NpgsqlDbType.Real => (typeof(float), same),
                    NpgsqlDbType.Text or NpgsqlDbType.Varchar or NpgsqlDbType.Char or NpgsqlDbType.Name or NpgsqlDbType.Unknown => (typeof(string), x => x.ToString()!),
                    NpgsqlDbType.Timestamp => (typeof(DateTime), same),
                    NpgsqlDbType.TimestampTz => (typeof(DateTime), x => ((DateTime)x).ToLocalTime()),
                    NpgsqlDbType.Date => (typeof(DateTime), x => x is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : x),
                    NpgsqlDbType.Time => (typeof(TimeSpan), x => x is TimeOnly t ? t.ToTimeSpan() : x),
                    NpgsqlDbType.Bytea => (typeof(byte[]), same),
                    NpgsqlDbType.Uuid => (typeof(Guid), same),
                    _ => throw new StandInSqlException(50000, $"SQL Server stand-in: result type {c.DataTypeName} is not supported. SQL: {st.Text}"),
                };
                string name = st.Names.TryGetValue(c.ColumnName, out var written) ? written : c.ColumnName == "?column?" ? "" : c.ColumnName;
                rs.Columns.Add(new ResultColumn
                {
                    Name = name,
                    ClrType = type,
                    Precision = type == typeof(decimal) ? c.NumericPrecision : null,
                    Scale = type == typeof(decimal) ? c.NumericScale : null,
                    DateOnlyColumn = c.NpgsqlDbType == NpgsqlDbType.Date,
                });
                convert.Add(conv);
            }
            while (rd.Read())
            {
                var row = new object?[convert.Count];
                for (int i = 0; i < row.Length; i++) row[i] = rd.IsDBNull(i) ? null : convert[i](rd.GetValue(i));
                rs.Rows.Add(row);
            }
            return rs;
        }

        static NpgsqlDbType? TypeOf(string pg) => pg switch
        {
            "int" => NpgsqlDbType.Integer,
            "bigint" => NpgsqlDbType.Bigint,
            "smallint" => NpgsqlDbType.Smallint,
            "float8" => NpgsqlDbType.Double,
            "real" => NpgsqlDbType.Real,
            "timestamp" => NpgsqlDbType.Timestamp,
            "timestamptz" => NpgsqlDbType.TimestampTz,
            "date" => NpgsqlDbType.Date,
            "time" => NpgsqlDbType.Time,
            "bytea" => NpgsqlDbType.Bytea,
            "uuid" => NpgsqlDbType.Uuid,
            _ when pg.StartsWith("numeric") => NpgsqlDbType.Numeric,
            _ when pg == "text" || pg.StartsWith("varchar") => NpgsqlDbType.Text,
            _ => null,
        };

        /// <summary>
        /// A parameter's value and PostgreSQL type from its SQL Server declaration. BIT values are
        /// bound as int 0/1 (the translator casts them where a BIT column takes them); a NULL
        /// declared as a string stays untyped, so PostgreSQL infers its type from where it is used.
        /// </summary>
        static (object? Value, NpgsqlDbType? Type) FromSqlParam(SqlParam p)
        {
            object? v = p.Value is DBNull ? null : p.Value;
            NpgsqlDbType? type = p.SqlType switch
            {
                "int" => NpgsqlDbType.Integer,
                "bigint" => NpgsqlDbType.Bigint,
                "smallint" or "tinyint" => NpgsqlDbType.Smallint,
                "bit" => NpgsqlDbType.Integer,
                "decimal" or "numeric" or "money" or "smallmoney" => NpgsqlDbType.Numeric,
                "float" => NpgsqlDbType.Double,
                "real" => NpgsqlDbType.Real,
                "datetime" or "datetime2" or "smalldatetime" => NpgsqlDbType.Timestamp,
                "date" => NpgsqlDbType.Date,
                "time" => NpgsqlDbType.Time,
                "datetimeoffset" => NpgsqlDbType.TimestampTz,
                "varbinary" or "binary" or "image" => NpgsqlDbType.Bytea,
                "uniqueidentifier" => NpgsqlDbType.Uuid,
                _ => v switch
                {
                    null => null,
                    string => NpgsqlDbType.Text,
                    int => NpgsqlDbType.Integer,
                    bool => NpgsqlDbType.Integer,
                    decimal => NpgsqlDbType.Numeric,
                    DateTime => NpgsqlDbType.Timestamp,
                    _ => null,
                },
            };
            if (v == null) return (null, type);
            v = type switch
            {
                NpgsqlDbType.Integer => v is bool b ? (b ? 1 : 0) : Convert.ToInt32(v),
                NpgsqlDbType.Bigint => Convert.ToInt64(v),
                NpgsqlDbType.Smallint => Convert.ToInt16(v),
                NpgsqlDbType.Numeric => Convert.ToDecimal(v),
                NpgsqlDbType.Double => Convert.ToDouble(v),
                NpgsqlDbType.Real => Convert.ToSingle(v),
                NpgsqlDbType.Timestamp => v is DateTimeOffset o ? o.DateTime : DateTime.SpecifyKind((DateTime)v, DateTimeKind.Unspecified),
                NpgsqlDbType.Date => v is DateTime d ? DateOnly.FromDateTime(d) : v,
                NpgsqlDbType.TimestampTz => v is DateTimeOffset o ? o.UtcDateTime : v,
                NpgsqlDbType.Text => v.ToString(),
                _ => v,
            };
            return (v, type);
        }
    }
}
