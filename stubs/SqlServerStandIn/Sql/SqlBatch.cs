// Stand-in for SQL Server (see Program.cs): splits a T-SQL batch into statements and its control
// flow (IF/ELSE, BEGIN...END, DECLARE, SELECT @v = ...), which the runner executes itself; each
// statement is translated to PostgreSQL once and cached with the batch.
namespace SqlServerStandIn.Sql;

public abstract class Step { }

public enum RunKind { Query, Dml, Ddl }

public sealed class RunStep(PgStatement statement, RunKind kind) : Step
{
    public PgStatement Statement { get; } = statement;
    public RunKind Kind { get; } = kind;
}

public sealed class IfStep(PgStatement condition, List<Step> then, List<Step> otherwise) : Step
{
    public PgStatement Condition { get; } = condition;
    public List<Step> Then { get; } = then;
    public List<Step> Else { get; } = otherwise;
}

/// <summary>DECLARE @v TYPE [= expr]: Init (a one-value query) may be null.</summary>
public sealed class DeclareStep(string name, string pgType, PgStatement? init) : Step
{
    public string Name { get; } = name;
    public string PgType { get; } = pgType;
    public PgStatement? Init { get; } = init;
}

/// <summary>SELECT @a = x, @b = y FROM ...: the query's last row goes into the variables.</summary>
public sealed class AssignStep(List<string> names, PgStatement query) : Step
{
    public List<string> Names { get; } = names;
    public PgStatement Query { get; } = query;
}

/// <summary>Work the runner does in C# (the catalog-driven migration batches).</summary>
public sealed class NativeStep(string name) : Step
{
    public string Name { get; } = name;
}

public sealed class CompiledBatch
{
    public List<Step> Steps { get; } = [];
    /// <summary>Key of the advisory lock held while an IF batch (check, then act) runs, or null.</summary>
    public string? LockKey { get; set; }
    public bool UsesIdentity { get; set; }
    public int BitsVersion { get; init; }
}

public static class SqlBatch
{
    static readonly string[] Starters =
        ["SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "ALTER", "DROP", "DECLARE", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "WHILE", "RETURN", "PRINT", "TRUNCATE"];

    public static CompiledBatch Compile(string sql, string schema, BitColumns bits)
    {
        // The version before translating: should BIT columns appear meanwhile, the batch is translated again next time.
        var batch = new CompiledBatch { BitsVersion = bits.Version };
        var native = Migration(sql);
        if (native != null)
        {
            batch.Steps.Add(new NativeStep(native));
            batch.LockKey = schema;
            return batch;
        }
        var tokens = SqlLexer.Parse(sql);
        var parser = new Parser(tokens, schema, bits, sql, batch);
        int i = 0;
        batch.Steps.AddRange(parser.List(ref i, untilEnd: false));
        return batch;
    }

    /// <summary>
    /// The three catalog-driven migration batches (sys.tables/sys.columns/sys.indexes/
    /// sys.key_constraints, QUOTENAME, EXEC of built strings) are recognised by their text:
    /// - Schema.EnsureDeleteAuditOnAllTables: done for real (NativeStep "delete-audit").
    /// - The Licenses primary-key migration and the Tables unique-key migration: nothing to do.
    ///   They convert tables made by older CREATE texts; here every table was made by the current
    ///   CREATE texts, which already have PK_Licenses (CompanyCode, HardwareId) and
    ///   UQ_Tables_BranchCode (BranchId, Code) and no unique key on Tables.Code alone.
    /// </summary>
    static string? Migration(string sql)
    {
        bool Has(string s) => sql.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Has("sys.tables") && Has("QUOTENAME") && Has("DeletedBy")) return "delete-audit";
        if (Has("sys.index_columns") && Has("is_primary_key") && Has("dbo.Licenses")) return "none";
        if (Has("sys.key_constraints") && Has("UQ_Tables_BranchCode")) return "none";
        return null;
    }

    sealed class Parser(List<SqlNode> s, string schema, BitColumns bits, string sql, CompiledBatch batch)
    {
        Exception Unsupported(string what) => SqlLexer.Unsupported(what, sql);
        SqlTranslator New() => new(schema, bits, sql);

        public List<Step> List(ref int i, bool untilEnd)
        {
            var steps = new List<Step>();
            while (true)
            {
                while (i < s.Count && s[i].Kind == TokenKind.Semi) i++;
                if (i >= s.Count)
                {
                    if (untilEnd) throw Unsupported("BEGIN without END");
                    return steps;
                }
                if (s[i].Is("END"))
                {
                    if (!untilEnd) throw Unsupported("END without BEGIN");
                    i++;
                    return steps;
                }
                steps.AddRange(One(ref i));
            }
        }

        List<Step> One(ref int i)
        {
            var first = s[i];
            if (first.Is("IF"))
            {
                i++;
                int start = i;
                while (i < s.Count && !s[i].IsAny(Starters)) i++;
                if (i >= s.Count) throw Unsupported("IF without a statement");
                var cond = New().Condition(s.GetRange(start, i - start));
                batch.LockKey ??= cond.FirstTable ?? schema;
                var then = One(ref i);
                int save = i;
                while (i < s.Count && s[i].Kind == TokenKind.Semi) i++;
                List<Step> otherwise = [];
                if (i < s.Count && s[i].Is("ELSE")) { i++; otherwise = One(ref i); }
                else i = save;
                return [new IfStep(cond, then, otherwise)];
            }
            if (first.Is("BEGIN"))
            {
                if (i + 1 < s.Count && s[i + 1].IsAny("TRAN", "TRANSACTION", "TRY")) throw Unsupported("BEGIN " + s[i + 1].Text);
                i++;
                return List(ref i, untilEnd: true);
            }
            var st = Take(ref i);
            if (first.Is("DECLARE")) return Declare(st);
            if (first.Is("SELECT") && st.Count > 2 && st[1].Kind == TokenKind.Var && st[2].IsOp("=")) return [Assign(st)];
            var pg = New().Statement(st);
            if (pg.Params.Contains("@@identity")) batch.UsesIdentity = true;
            var kind = first.Is("SELECT") ? RunKind.Query : first.IsAny("CREATE", "ALTER") ? RunKind.Ddl : RunKind.Dml;
            return [new RunStep(pg, kind)];
        }

        /// <summary>The tokens of one statement: up to ';', the next statement's first word, or the END/ELSE of an enclosing block.</summary>
        List<SqlNode> Take(ref int i)
        {
            var first = s[i];
            int start = i, caseDepth = 0;
            for (i++; i < s.Count; i++)
            {
                var t = s[i];
                if (t.Kind == TokenKind.Semi) break;
                if (t.Is("CASE")) { caseDepth++; continue; }
                if (caseDepth > 0)
                {
                    if (t.Is("END")) caseDepth--;
                    continue;
                }
                if (!t.IsAny(Starters)) continue;
                if (first.Is("MERGE") && !t.IsAny("END", "ELSE")) continue;
                if (first.Is("INSERT") && t.Is("SELECT")) continue;
                break;
            }
            var st = s.GetRange(start, i - start);
            if (i < s.Count && s[i].Kind == TokenKind.Semi) i++;
            return st;
        }

        List<Step> Declare(List<SqlNode> st)
        {
            var steps = new List<Step>();
            var parts = new List<List<SqlNode>> { new() };
            foreach (var t in st.Skip(1))
                if (t.Kind == TokenKind.Comma) parts.Add([]);
                else parts[^1].Add(t);
            foreach (var d in parts)
            {
                if (d.Count < 2 || d[0].Kind != TokenKind.Var) throw Unsupported("this DECLARE");
                int eq = d.FindIndex(t => t.IsOp("="));
                var type = d.GetRange(1, (eq < 0 ? d.Count : eq) - 1);
                var (pg, bit, _) = SqlTranslator.MapType(type);
                if (bit) pg = "int";
                var init = eq < 0 ? null : New().Scalar(d.GetRange(eq + 1, d.Count - eq - 1), pg);
                if (init != null && init.Params.Contains("@@identity")) batch.UsesIdentity = true;
                steps.Add(new DeclareStep(d[0].Text.ToLowerInvariant(), pg, init));
            }
            return steps;
        }

        Step Assign(List<SqlNode> st)
        {
            int from = st.FindIndex(t => t.Is("FROM"));
            var items = new List<List<SqlNode>> { new() };
            foreach (var t in st.GetRange(1, (from < 0 ? st.Count : from) - 1))
                if (t.Kind == TokenKind.Comma) items.Add([]);
                else items[^1].Add(t);
            var names = new List<string>();
            var q = new List<SqlNode> { st[0] };
            foreach (var item in items)
            {
                if (item.Count < 3 || item[0].Kind != TokenKind.Var || !item[1].IsOp("=")) throw Unsupported("a SELECT mixing assignments and columns");
                names.Add(item[0].Text.ToLowerInvariant());
                if (q.Count > 1) q.Add(new SqlNode { Kind = TokenKind.Comma, Text = "," });
                q.AddRange(item.Skip(2));
            }
            if (from >= 0) q.AddRange(st.Skip(from));
            return new AssignStep(names, New().Statement(q));
        }
    }
}
