// Stand-in for SQL Server (see Program.cs): rewrites one T-SQL statement of the project into
// PostgreSQL. Each SQL Server database is a PostgreSQL schema (dbo.T -> "<session db>"."t",
// [Db].dbo.T -> "db"."t"); names are folded to lower case as PostgreSQL does, BIT columns are
// boolean, NVARCHAR columns use the case-insensitive ICU collation public.ci, and the helper
// functions public.sysutcdatetime/sysdatetime/dateadd/datediff/try_int come from PgSetup.
using System.Collections.Concurrent;

namespace SqlServerStandIn.Sql;

/// <summary>A translated statement: PostgreSQL text with $n placeholders and what the runner needs around it.</summary>
public sealed class PgStatement
{
    public string Text { get; set; } = "";
    /// <summary>The value behind each $n: "@name", "@@rowcount", "@@identity", or "isnull:@name" (a boolean: is @name NULL).</summary>
    public List<string> Params { get; } = [];
    /// <summary>Lower-case name -> the spelling the T-SQL used, to give result columns their case back.</summary>
    public Dictionary<string, string> Names { get; } = [];
    /// <summary>Advisory transaction locks (keys "schema.table") to take first: HOLDLOCK emulation.</summary>
    public List<string> Locks { get; } = [];
    /// <summary>The first table the statement names ("schema.table"), or null.</summary>
    public string? FirstTable { get; set; }
    /// <summary>True when it produces rows (a query, or DML with OUTPUT).</summary>
    public bool Returns { get; set; }
    public bool IsInsert { get; set; }
    public override string ToString() => Text;
}

/// <summary>Names of the BIT (boolean) columns of every table, which none of the project's schemas uses with another type.</summary>
public sealed class BitColumns
{
    readonly ConcurrentDictionary<string, bool> _names = new();
    int _version;
    public int Version => _version;
    public bool Contains(string name) => _names.ContainsKey(name.ToLowerInvariant());
    public void Add(string name)
    {
        if (_names.TryAdd(name.ToLowerInvariant(), true)) Interlocked.Increment(ref _version);
    }
}

public sealed class SqlTranslator
{
    static readonly string[] Aggregates = ["COUNT", "SUM", "MIN", "MAX", "AVG", "STRING_AGG"];
    static readonly string[] HintWords = ["NOLOCK", "UPDLOCK", "ROWLOCK", "HOLDLOCK", "READPAST", "XLOCK", "PAGLOCK", "TABLOCK", "TABLOCKX", "SERIALIZABLE", "READCOMMITTED", "REPEATABLEREAD", "NOWAIT"];

    readonly string _schema;
    readonly BitColumns _bits;
    readonly string _sql;
    readonly PgStatement _st = new();
    readonly List<(string Table, string Alias, List<string> Words)> _hints = [];
    string? _lastTable, _lastTableName;

    public SqlTranslator(string schema, BitColumns bits, string sql)
    {
        _schema = schema;
        _bits = bits;
        _sql = sql;
    }

    Exception Unsupported(string what) => SqlLexer.Unsupported(what, _sql);

    // ------------------------------------------------------------------ entry points

    /// <summary>A SELECT/INSERT/UPDATE/DELETE/MERGE/CREATE/ALTER statement.</summary>
    public PgStatement Statement(List<SqlNode> s)
    {
        CollectNames(s);
        var first = s[0];
        List<SqlNode> o;
        if (first.Is("SELECT")) { o = Query(s, top: true); _st.Returns = true; }
        else if (first.Is("INSERT")) { o = Insert(s); _st.IsInsert = true; }
        else if (first.Is("UPDATE")) o = Update(s);
        else if (first.Is("DELETE")) o = Delete(s);
        else if (first.Is("MERGE")) o = Merge(s);
        else if (first.IsAny("CREATE", "ALTER")) o = Ddl(s);
        else throw Unsupported($"the statement '{first.Text}'");
        return Finish(o);
    }

    /// <summary>An IF condition, as a query giving 1 or 0.</summary>
    public PgStatement Condition(List<SqlNode> cond)
    {
        CollectNames(cond);
        var o = new List<SqlNode> { SqlNode.Raw("SELECT CASE WHEN") };
        o.AddRange(Expr(cond));
        o.Add(SqlNode.Raw("THEN 1 ELSE 0 END"));
        _st.Returns = true;
        return Finish(o);
    }

    /// <summary>A DECLARE initialiser, as a query giving one value of the given PostgreSQL type.</summary>
    public PgStatement Scalar(List<SqlNode> expr, string pgType)
    {
        var o = new List<SqlNode> { SqlNode.Raw("SELECT CAST(") };
        o.AddRange(Expr(expr));
        o.Add(SqlNode.Raw($"AS {pgType})"));
        _st.Returns = true;
        return Finish(o);
    }

    PgStatement Finish(List<SqlNode> o)
    {
        _st.Text = SqlLexer.Emit(o);
        return _st;
    }

    void CollectNames(List<SqlNode> s)
    {
        for (int i = 0; i < s.Count; i++)
        {
            var t = s[i];
            if (t.Kind == TokenKind.Group) CollectNames(t.Kids);
            else if (t.Kind == TokenKind.Ident || (t.Kind == TokenKind.Word && !(i + 1 < s.Count && s[i + 1].Kind == TokenKind.Group)))
                _st.Names.TryAdd(t.Lower, t.Text);
        }
    }

    string Param(string name)
    {
        name = name.ToLowerInvariant();
        int k = _st.Params.IndexOf(name);
        if (k < 0) { _st.Params.Add(name); k = _st.Params.Count - 1; }
        return "$" + (k + 1);
    }

    // ------------------------------------------------------------------ queries

    /// <summary>A SELECT block: TOP -> LIMIT, ORDER BY with SQL Server's NULL ordering, lock hints.</summary>
    List<SqlNode> Query(List<SqlNode> s, bool top = false)
    {
        int mark = _hints.Count;
        var o = new List<SqlNode> { s[0] };
        int i = 1;
        if (i < s.Count && s[i].IsAny("DISTINCT", "ALL")) o.Add(s[i++]);
        SqlNode? limit = null;
        if (i < s.Count && s[i].Is("TOP"))
        {
            limit = s[i + 1];
            i += 2;
            if (i < s.Count && s[i].IsAny("PERCENT", "WITH")) throw Unsupported("TOP ... PERCENT / WITH TIES");
        }
        int ob = -1;
        for (int j = i; j + 1 < s.Count; j++)
            if (s[j].Is("ORDER") && s[j + 1].Is("BY")) { ob = j; break; }
        var body = s.GetRange(i, (ob < 0 ? s.Count : ob) - i);
        o.AddRange(Expr(top ? NameColumns(body) : body));
        if (ob >= 0)
        {
            o.Add(SqlNode.Raw("ORDER BY"));
            bool firstItem = true;
            foreach (var item in Split(s.GetRange(ob + 2, s.Count - ob - 2)))
            {
                if (!firstItem) o.Add(new SqlNode { Kind = TokenKind.Comma, Text = "," });
                firstItem = false;
                o.AddRange(Expr(item));
                // SQL Server sorts NULLs first ascending and last descending.
                o.Add(SqlNode.Raw(item[^1].Is("DESC") ? "NULLS LAST" : "NULLS FIRST"));
            }
        }
        if (limit != null)
        {
            o.Add(SqlNode.Raw("LIMIT"));
            o.AddRange(Expr([limit]));
        }
        // Lock hints of this block's tables: UPDLOCK on a plain query becomes FOR UPDATE; HOLDLOCK
        // (and UPDLOCK where FOR UPDATE is not allowed) becomes an advisory lock on the table,
        // held to the end of the transaction, which also covers rows that do not exist yet.
        bool aggregate = o.Count > 1 && o[1].Is("DISTINCT")
                         || body.Any(t => t.Is("GROUP"))
                         || body.Select((t, k) => t.IsAny(Aggregates) && k + 1 < body.Count && body[k + 1].Kind == TokenKind.Group).Any(b => b);
        var forUpdate = new List<string>();
        foreach (var (table, alias, words) in _hints.Skip(mark))
        {
            // Of the hints, only UPDLOCK, XLOCK, HOLDLOCK and SERIALIZABLE have any effect;
            // NOLOCK, READPAST, NOWAIT, ROWLOCK, TABLOCK and the rest are dropped, so a read never
            // skips locked rows or fails at once the way SQL Server's READPAST and NOWAIT make it.
            bool upd = words.Contains("UPDLOCK") || words.Contains("XLOCK");
            bool hold = words.Contains("HOLDLOCK") || words.Contains("SERIALIZABLE");
            if (upd && !aggregate) forUpdate.Add(alias);
            if (hold || (upd && aggregate)) _st.Locks.Add(table);
        }
        _hints.RemoveRange(mark, _hints.Count - mark);
        if (forUpdate.Count > 0) o.Add(SqlNode.Raw("FOR UPDATE OF " + string.Join(", ", forUpdate)));
        return o;
    }

    /// <summary>
    /// SQL Server leaves a computed column without an alias unnamed, PostgreSQL calls it after its
    /// function ("count", "coalesce"): such select items get the name "?column?", reported as "".
    /// </summary>
    static List<SqlNode> NameColumns(List<SqlNode> body)
    {
        int from = IndexOfWord(body, 0, "FROM");
        var o = new List<SqlNode>();
        AddJoined(o, Split(body.GetRange(0, from < 0 ? body.Count : from)).Select(item =>
        {
            bool named = item.Count == 0
                || (item.Count >= 2 && item[^2].Is("AS"))
                || item.All(t => t.IsName || t.Kind == TokenKind.Dot || t.IsOp("*"))
                || (item.Count >= 2 && item[^1].IsName && !item[^1].IsAny("END", "NULL") && item[^2].Kind is not (TokenKind.Dot or TokenKind.Op));
            return named ? item : [.. item, SqlNode.Raw("AS \"?column?\"")];
        }));
        if (from >= 0) o.AddRange(body.Skip(from));
        return o;
    }

    static bool IsSelect(List<SqlNode> s) => s.Count > 0 && s[0].Is("SELECT");

    static List<List<SqlNode>> Split(List<SqlNode> s)
    {
        var parts = new List<List<SqlNode>> { new() };
        foreach (var t in s)
            if (t.Kind == TokenKind.Comma) parts.Add([]);
            else parts[^1].Add(t);
        return parts;
    }

    static int IndexOfWord(List<SqlNode> s, int from, params string[] words)
    {
        for (int i = from; i < s.Count; i++)
            if (s[i].IsAny(words)) return i;
        return -1;
    }

    static void AddJoined(List<SqlNode> o, IEnumerable<List<SqlNode>> parts)
    {
        bool first = true;
        foreach (var p in parts)
        {
            if (!first) o.Add(new SqlNode { Kind = TokenKind.Comma, Text = "," });
            first = false;
            o.AddRange(p);
        }
    }

    // ------------------------------------------------------------------ expressions

    /// <summary>Rewrites the tokens of one nesting level (recursing into groups).</summary>
    List<SqlNode> Expr(List<SqlNode> s)
    {
        var o = new List<SqlNode>();
        for (int i = 0; i < s.Count; i++)
        {
            var t = s[i];
            SqlNode? next = i + 1 < s.Count ? s[i + 1] : null;
            switch (t.Kind)
            {
                case TokenKind.Group:
                    o.Add(SqlNode.Group(IsSelect(t.Kids) ? Query(t.Kids) : Expr(t.Kids)));
                    continue;
                case TokenKind.Var:
                    // "@p IS [NOT] NULL" is decided when binding (PostgreSQL cannot type a NULL there).
                    if (next != null && next.Is("IS") && i + 2 < s.Count)
                    {
                        bool not = s[i + 2].Is("NOT");
                        if (i + (not ? 3 : 2) < s.Count && s[i + (not ? 3 : 2)].Is("NULL"))
                        {
                            o.Add(SqlNode.Raw((not ? "NOT " : "") + Param("isnull:" + t.Text)));
                            i += not ? 3 : 2;
                            continue;
                        }
                    }
                    if (BitCompare(s, i, o)) { i += 2; continue; }
                    o.Add(SqlNode.Raw(Param(t.Text)));
                    continue;
                case TokenKind.SysVar:
                    if (t.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) o.Add(SqlNode.Raw(Param("@@rowcount")));
                    else if (t.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) o.Add(SqlNode.Raw(Param("@@identity")));
                    else throw Unsupported(t.Text);
                    continue;
                case TokenKind.Num:
                    if (BitCompare(s, i, o)) { i += 2; continue; }
                    o.Add(t);
                    continue;
                case TokenKind.Word or TokenKind.Ident:
                    break;
                default:
                    o.Add(t);
                    continue;
            }
            if (TableRef(s, ref i, o)) continue;
            if (t.Is("LIKE"))
            {
                // PostgreSQL 15 has no LIKE under a nondeterministic collation: case-insensitive
                // ILIKE under the default collation instead.
                o.Add(SqlNode.Raw("ILIKE"));
                // PostgreSQL's ILIKE treats [ and ] as ordinary characters, so a SQL Server LIKE
                // pattern with a [abc] or [^a] character set matches only those characters
                // literally here.
                o.AddRange(Expr([s[++i]]));
                o.Add(SqlNode.Raw("COLLATE \"default\""));
                continue;
            }
            if (t.Is("WITH") && next?.Kind == TokenKind.Group && next.Kids.Count > 0 && next.Kids.All(k => k.Kind == TokenKind.Comma || k.IsAny(HintWords)))
            {
                var prev = o.Count > 0 ? o[^1] : null;
                string alias = prev?.Kind == TokenKind.Word ? prev.Text : _lastTableName ?? "";
                _hints.Add((_lastTable ?? "", alias, next.Kids.Where(k => k.Kind == TokenKind.Word).Select(k => k.Text.ToUpperInvariant()).ToList()));
                i++;
                continue;
            }
            if (t.IsAny("OUTER", "CROSS") && next != null && next.Is("APPLY"))
            {
                if (i + 2 >= s.Count || s[i + 2].Kind != TokenKind.Group) throw Unsupported("APPLY without a derived table");
                o.Add(SqlNode.Raw(t.Is("OUTER") ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL"));
                o.Add(SqlNode.Group(Query(s[i + 2].Kids)));
                i += 3;
                if (i < s.Count && s[i].Is("AS")) o.Add(s[i++]);
                if (i >= s.Count || !s[i].IsName) throw Unsupported("APPLY without an alias");
                o.Add(s[i]);
                if (t.Is("OUTER")) o.Add(SqlNode.Raw("ON true"));
                continue;
            }
            if (t.Kind == TokenKind.Word && next?.Kind == TokenKind.Group && !t.IsAny("AS", "ON", "AND", "OR", "NOT", "THEN", "ELSE", "WHEN", "WHERE", "BY", "IS", "JOIN", "WITH"))
            {
                Function(t, next, o);
                i++;
                continue;
            }
            if (t.Is("CURRENT_TIMESTAMP")) { o.Add(SqlNode.Raw("public.sysdatetime()")); continue; }
            if (BitCompare(s, i, o)) { i += 2; continue; }
            o.Add(t);
        }
        return o;
    }

    /// <summary>dbo.T, [Db].dbo.T, Db..T (and sys.indexes): a schema-qualified PostgreSQL table.</summary>
    bool TableRef(List<SqlNode> s, ref int i, List<SqlNode> o)
    {
        bool Name(int k) => k < s.Count && s[k].IsName;
        bool Dot(int k) => k < s.Count && s[k].Kind == TokenKind.Dot;
        bool Dbo(int k) => Name(k) && s[k].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase);
        string schema;
        SqlNode table;
        if (Dbo(i) && Dot(i + 1) && Name(i + 2)) { schema = _schema; table = s[i + 2]; i += 2; }
        else if (Name(i) && Dot(i + 1) && Dbo(i + 2) && Dot(i + 3) && Name(i + 4)) { schema = s[i].Lower; table = s[i + 4]; i += 4; }
        else if (Name(i) && Dot(i + 1) && Dot(i + 2) && Name(i + 3)) { schema = s[i].Lower; table = s[i + 3]; i += 3; }
        else if (s[i].Is("sys") && Dot(i + 1) && Name(i + 2))
        {
            if (!s[i + 2].Is("indexes")) throw Unsupported("the catalog view sys." + s[i + 2].Text);
            // Unlike SQL Server's sys.indexes, which has many columns and one row per index of
            // each table, this view has only a name column, listing the index names of the
            // session's schema.
            o.Add(SqlNode.Raw($"(SELECT indexname::varchar COLLATE public.ci AS name FROM pg_indexes WHERE schemaname = {SqlLexer.Literal(_schema)})"));
            i += 2;
            if (i + 1 >= s.Count || !s[i + 1].IsName || s[i + 1].IsAny("WHERE", "JOIN", "INNER", "LEFT", "ON", "GROUP", "ORDER")) o.Add(SqlNode.Raw("indexes"));
            return true;
        }
        else return false;
        NoteTable(schema, table.Lower);
        o.Add(SqlNode.Raw(SqlLexer.Quote(schema) + "." + SqlLexer.Quote(table.Text)));
        return true;
    }

    void NoteTable(string schema, string table)
    {
        _lastTable = schema + "." + table;
        _lastTableName = SqlLexer.Quote(table);
        _st.FirstTable ??= _lastTable;
    }

    /// <summary>"schema"."table" for a literal such as N'dbo.X' or 'Db.dbo.X'.</summary>
    string QualifiedLiteral(SqlNode lit)
    {
        if (lit.Kind != TokenKind.Str) throw Unsupported("a computed object name");
        var parts = lit.Text.Split('.').Select(p => p.Trim().Trim('[', ']')).ToArray();
        string schema = parts.Length >= 3 && parts[0].Length > 0 ? parts[0].ToLowerInvariant() : _schema;
        string table = parts[^1].ToLowerInvariant();
        NoteTable(schema, table);
        return SqlLexer.Literal(SqlLexer.Quote(schema) + "." + SqlLexer.Quote(table));
    }

    /// <summary>A column reference (optionally qualified) whose name is a BIT column.</summary>
    bool IsBitColumn(List<SqlNode> s, int i) =>
        s[i].IsName && _bits.Contains(s[i].Text)
        && !(i + 1 < s.Count && s[i + 1].Kind is TokenKind.Dot or TokenKind.Group)
        && !(i > 0 && s[i - 1].Is("AS"));

    static bool IsComparison(SqlNode t) => t.Kind == TokenKind.Op && t.Text is "=" or "<>" or "!=";

    /// <summary>bitcol = 0/1/@p (either way round): the literal becomes false/true, the parameter a boolean.</summary>
    bool BitCompare(List<SqlNode> s, int i, List<SqlNode> o)
    {
        if (i + 2 >= s.Count || !IsComparison(s[i + 1])) return false;
        bool Value(SqlNode v) => v.Kind == TokenKind.Var || (v.Kind == TokenKind.Num && v.Text is "0" or "1");
        if (IsBitColumn(s, i) && Value(s[i + 2]))
        {
            o.Add(s[i]);
            o.Add(s[i + 1]);
            o.AddRange(BitValue([s[i + 2]]));
            return true;
        }
        if (Value(s[i]) && IsBitColumn(s, i + 2))
        {
            o.AddRange(BitValue([s[i]]));
            o.Add(s[i + 1]);
            o.Add(s[i + 2]);
            return true;
        }
        return false;
    }

    /// <summary>A value stored into or compared with a BIT column.</summary>
    List<SqlNode> BitValue(List<SqlNode> v)
    {
        if (v.Count == 1 && v[0].Kind == TokenKind.Num && v[0].Text is "0" or "1") return [SqlNode.Raw(v[0].Text == "1" ? "true" : "false")];
        if (v.Count == 1 && v[0].Is("NULL")) return [SqlNode.Raw("NULL")];
        if (v.Count == 1 && IsBitColumn(v, 0)) return Expr(v);
        var o = new List<SqlNode> { SqlNode.Raw("CAST(") };
        o.AddRange(Expr(v));
        o.Add(SqlNode.Raw("AS boolean)"));
        return o;
    }

    bool IsBitRef(List<SqlNode> a) =>
        (a.Count == 1 && IsBitColumn(a, 0)) || (a.Count == 3 && a[1].Kind == TokenKind.Dot && IsBitColumn(a, 2));

    // ------------------------------------------------------------------ functions

    void Function(SqlNode name, SqlNode group, List<SqlNode> o)
    {
        var args = Split(group.Kids);
        SqlNode Call(string fn, List<SqlNode> kids) { o.Add(SqlNode.Raw(fn)); var g = SqlNode.Group(kids); o.Add(g); return g; }
        List<SqlNode> Unit(List<SqlNode> a) => [SqlNode.Raw(SqlLexer.Literal(DatePart(a)))];
        switch (name.Text.ToUpperInvariant())
        {
            case "ISNULL":
            case "COALESCE":
            {
                // ISNULL(bitcol, 0) must stay boolean: the other arguments are cast to boolean.
                bool bit = args.Any(IsBitRef);
                var parts = args.Select(a => bit && !IsBitRef(a) ? BitValue(a) : Expr(a)).ToList();
                var kids = new List<SqlNode>();
                AddJoined(kids, parts);
                Call("COALESCE", kids);
                return;
            }
            case "SYSUTCDATETIME":
            case "GETUTCDATE":
                o.Add(SqlNode.Raw("public.sysutcdatetime()"));
                return;
            case "SYSDATETIME":
            case "GETDATE":
                o.Add(SqlNode.Raw("public.sysdatetime()"));
                return;
            case "SCOPE_IDENTITY":
                // SCOPE_IDENTITY() and @@IDENTITY use one shared parameter here, while SQL Server
                // keeps them apart, for example when a trigger inserts into another identity
                // table.
                o.Add(SqlNode.Raw(Param("@@identity")));
                return;
            case "DATEADD":
            case "DATEDIFF":
            {
                var kids = new List<SqlNode>();
                AddJoined(kids, [Unit(args[0]), Expr(args[1]), Expr(args[2])]);
                Call("public." + name.Lower, kids);
                return;
            }
            case "DATEPART":
            case "YEAR":
            case "MONTH":
            case "DAY":
            {
                string unit = args.Count == 2 ? DatePart(args[0]) : name.Lower;
                var inner = new List<SqlNode> { SqlNode.Raw(unit), SqlNode.Raw("FROM") };
                inner.AddRange(Expr(args[^1]));
                o.Add(SqlNode.Raw("CAST("));
                o.Add(SqlNode.Raw("extract"));
                o.Add(SqlNode.Group(inner));
                o.Add(SqlNode.Raw("AS int)"));
                return;
            }
            case "TRY_CONVERT":
            case "CONVERT":
            case "CAST":
            case "TRY_CAST":
            {
                List<SqlNode> value, type;
                if (name.IsAny("CAST", "TRY_CAST"))
                {
                    int asAt = group.Kids.FindLastIndex(k => k.Is("AS"));
                    if (asAt < 0) throw Unsupported("CAST without AS");
                    value = group.Kids.GetRange(0, asAt);
                    type = group.Kids.GetRange(asAt + 1, group.Kids.Count - asAt - 1);
                }
                else
                {
                    // SQL Server's CONVERT takes an optional third style argument; here any call
                    // that does not have exactly two arguments is rejected.
                    if (args.Count != 2) throw Unsupported("CONVERT with a style");
                    type = args[0];
                    value = args[1];
                }
                var (pg, _, _) = MapType(type);
                var kids = new List<SqlNode>();
                if (name.Text.StartsWith("TRY_", StringComparison.OrdinalIgnoreCase))
                {
                    // SQL Server's TRY_CAST and TRY_CONVERT accept any target type and give NULL
                    // on failure; here only int is accepted, and any other target throws.
                    if (pg != "int") throw Unsupported($"{name.Text} to {pg}");
                    kids.Add(SqlNode.Raw("CAST("));
                    kids.AddRange(Expr(value));
                    kids.Add(SqlNode.Raw("AS text)"));
                    Call("public.try_int", kids);
                    return;
                }
                kids.AddRange(Expr(value));
                kids.Add(SqlNode.Raw("AS " + pg));
                Call("CAST", kids);
                return;
            }
            case "LEN":
            {
                var kids = new List<SqlNode> { SqlNode.Raw("rtrim(") };
                kids.AddRange(Expr(args[0]));
                kids.Add(SqlNode.Raw(")"));
                Call("length", kids);
                return;
            }
            case "DATALENGTH":
                // octet_length counts bytes in the PostgreSQL database encoding, so for NVARCHAR
                // text the result can differ from SQL Server, which counts two bytes per
                // character.
                Call("octet_length", Expr(args[0]));
                return;
            case "CHARINDEX":
            {
                var kids = new List<SqlNode>();
                AddJoined(kids, [Expr(args[1]), Expr(args[0])]);
                Call("strpos", kids);
                return;
            }
            case "NEWID":
                o.Add(SqlNode.Raw("gen_random_uuid()"));
                return;
            case "OBJECT_ID":
                // to_regclass finds only relations such as tables, views, indexes and sequences,
                // and gives a regclass rather than SQL Server's int object id; procedures and
                // functions, which SQL Server's OBJECT_ID finds, give NULL here.
                o.Add(SqlNode.Raw($"to_regclass({QualifiedLiteral(args[0].Single())})"));
                return;
            case "COL_LENGTH":
                // SQL Server's COL_LENGTH gives the column's defined length in bytes; this gives 1
                // for any existing column and NULL otherwise, so only a NULL test behaves alike.
                o.Add(SqlNode.Raw($"(SELECT 1 FROM pg_attribute WHERE attrelid = to_regclass({QualifiedLiteral(args[0].Single())})"
                                  + $" AND attname = {SqlLexer.Literal(args[1].Single().Text.ToLowerInvariant())} AND NOT attisdropped)"));
                return;
            case "DB_ID":
            {
                // SQL Server's DB_ID gives the database's id; here any existing schema of that
                // name gives 1, and a missing one gives NULL.
                o.Add(SqlNode.Raw("(SELECT 1 FROM pg_namespace WHERE nspname = lower("));
                o.AddRange(Expr(args[0]));
                o.Add(SqlNode.Raw("))"));
                return;
            }
            case "IIF":
            case "QUOTENAME":
            case "COL_NAME":
            case "FORMAT":
                // All four of these are built-in SQL Server functions, which this translator
                // rejects.
                throw Unsupported(name.Text);
            default:
                o.Add(name);
                o.Add(SqlNode.Group(IsSelect(group.Kids) ? Query(group.Kids) : Expr(group.Kids)));
                return;
        }
    }

    string DatePart(List<SqlNode> a)
    {
        string u = a.Single().Text.ToLowerInvariant();
        // SQL Server also knows date parts such as quarter, week, weekday, dayofyear and
        // millisecond; only year, month, day, hour, minute and second with their abbreviations are
        // accepted here.
        return u switch
        {
            "year" or "yy" or "yyyy" => "year",
            "month" or "mm" or "m" => "month",
            "day" or "dd" or "d" => "day",
            "hour" or "hh" => "hour",
            "minute" or "mi" or "n" => "minute",
            "second" or "ss" or "s" => "second",
            _ => throw Unsupported("the date part " + u),
        };
    }

    /// <summary>PostgreSQL type for a T-SQL type (name plus an optional (length) group): (type, isBit, isText).</summary>
    public static (string Pg, bool Bit, bool Text) MapType(List<SqlNode> type)
    {
        string name = type[0].Text.ToLowerInvariant();
        SqlNode? args = type.Count > 1 && type[1].Kind == TokenKind.Group ? type[1] : null;
        string Args() => args == null ? "" : SqlLexer.Emit([args]);
        bool max = args != null && args.Kids.Count == 1 && args.Kids[0].Is("MAX");
        return name switch
        {
            "int" or "integer" => ("int", false, false),
            "bigint" => ("bigint", false, false),
            "smallint" or "tinyint" => ("smallint", false, false),
            "bit" => ("boolean", true, false),
            "decimal" or "numeric" => ("numeric" + (args == null ? "(18,0)" : Args()), false, false),
            "money" => ("numeric(19,4)", false, false),
            "float" => ("float8", false, false),
            "real" => ("real", false, false),
            "nvarchar" or "varchar" or "nchar" or "char" => (args == null || max ? "text" : "varchar" + Args(), false, true),
            "sysname" => ("varchar(128)", false, true),
            "ntext" or "text" => ("text", false, true),
            "datetime2" or "datetime" or "smalldatetime" => ("timestamp", false, false),
            "date" => ("date", false, false),
            "time" => ("time", false, false),
            "datetimeoffset" => ("timestamptz", false, false),
            "varbinary" or "binary" or "image" => ("bytea", false, false),
            "uniqueidentifier" => ("uuid", false, false),
            _ => throw new StandInSqlException(2715, $"SQL Server stand-in: the type '{name}' is not supported."),
        };
    }

    // ------------------------------------------------------------------ DML

    /// <summary>The statement's OUTPUT INSERTED.x, ... list as a RETURNING clause.</summary>
    List<SqlNode> Returning(List<SqlNode> output)
    {
        var items = Split(output).Select(item =>
            item.Count >= 3 && item[0].IsAny("INSERTED", "DELETED") && item[1].Kind == TokenKind.Dot ? item.Skip(2).ToList() : item);
        var o = new List<SqlNode> { SqlNode.Raw("RETURNING") };
        AddJoined(o, items.Select(Expr));
        _st.Returns = true;
        return o;
    }

    List<SqlNode> Insert(List<SqlNode> s)
    {
        int i = 1;
        if (s[i].Is("INTO")) i++;
        var o = new List<SqlNode> { SqlNode.Raw("INSERT INTO") };
        if (!TableRef(s, ref i, o)) throw Unsupported("INSERT into an unqualified table");
        i++;
        var cols = new List<string>();
        if (i < s.Count && s[i].Kind == TokenKind.Group)
        {
            cols = Split(s[i].Kids).Select(c => c[^1].Text).ToList();
            o.Add(SqlNode.Group(Expr(s[i].Kids)));
            i++;
        }
        List<SqlNode>? returning = null;
        if (i < s.Count && s[i].Is("OUTPUT"))
        {
            int end = IndexOfWord(s, i + 1, "VALUES", "SELECT");
            returning = Returning(s.GetRange(i + 1, end - i - 1));
            i = end;
        }
        if (s[i].Is("VALUES"))
        {
            o.Add(s[i++]);
            for (; i < s.Count; i++)
            {
                if (s[i].Kind == TokenKind.Comma) { o.Add(s[i]); continue; }
                if (s[i].Kind != TokenKind.Group) throw Unsupported("VALUES without a row");
                var values = Split(s[i].Kids);
                var kids = new List<SqlNode>();
                AddJoined(kids, values.Select((v, k) => k < cols.Count && _bits.Contains(cols[k]) ? BitValue(v) : Expr(v)));
                o.Add(SqlNode.Group(kids));
            }
        }
        else if (s[i].Is("SELECT"))
            o.AddRange(Query(CastSelectItems(s.GetRange(i, s.Count - i), cols)));
        else throw Unsupported("this form of INSERT");
        if (returning != null) o.AddRange(returning);
        return o;
    }

    /// <summary>INSERT ... SELECT: the select items that go into BIT columns are cast to boolean.</summary>
    List<SqlNode> CastSelectItems(List<SqlNode> q, List<string> cols)
    {
        int from = IndexOfWord(q, 1, "FROM");
        int start = q.Count > 1 && q[1].Is("DISTINCT") ? 2 : 1;
        if (q.Count > start && q[start].Is("TOP")) start += 2;
        var items = Split(q.GetRange(start, (from < 0 ? q.Count : from) - start));
        var o = q.GetRange(0, start);
        AddJoined(o, items.Select((v, k) => k < cols.Count && _bits.Contains(cols[k]) && !IsBitRef(v)
            ? [SqlNode.Raw("CAST("), .. v, SqlNode.Raw("AS boolean)")] : v));
        if (from >= 0) o.AddRange(q.Skip(from));
        return o;
    }

    /// <summary>SET items: "[alias.]col = value", the target unqualified, values for BIT columns boolean.</summary>
    List<SqlNode> SetItems(List<SqlNode> items)
    {
        var o = new List<SqlNode>();
        AddJoined(o, Split(items).Select(item =>
        {
            int eq = item.FindIndex(t => t.IsOp("="));
            if (eq < 1) throw Unsupported("a SET item without '='");
            var col = item[eq - 1];
            var value = item.GetRange(eq + 1, item.Count - eq - 1);
            return new List<SqlNode> { col, item[eq] }.Concat(_bits.Contains(col.Text) ? BitValue(value) : Expr(value)).ToList();
        }));
        return o;
    }

    List<SqlNode> Update(List<SqlNode> s)
    {
        int set = IndexOfWord(s, 1, "SET");
        int output = IndexOfWord(s, set, "OUTPUT");
        int from = IndexOfWord(s, set, "FROM");
        int where = IndexOfWord(s, set, "WHERE");
        int SetEnd() => new[] { output, from, where, s.Count }.Where(x => x > set).Min();
        var target = s.GetRange(1, set - 1);
        var o = new List<SqlNode> { s[0] };
        List<SqlNode>? extraWhere = null;
        var fromPart = from < 0 ? null : s.GetRange(from + 1, (where < 0 ? s.Count : where) - from - 1);
        if (target.Count == 1 && target[0].Kind == TokenKind.Word && fromPart != null)
        {
            // UPDATE a SET ... FROM T a JOIN U b ON c ...  ->  UPDATE T a SET ... FROM U b ... WHERE c
            int aliasAt = fromPart.FindIndex(t => t.IsName && t.Text.Equals(target[0].Text, StringComparison.OrdinalIgnoreCase));
            int join = IndexOfWord(fromPart, 0, "JOIN");
            int on = IndexOfWord(fromPart, join + 1, "ON");
            if (aliasAt < 1 || join < 0 || on < 0 || !(join == aliasAt + 1 || (join == aliasAt + 2 && fromPart[aliasAt + 1].Is("INNER"))))
                throw Unsupported("this form of UPDATE ... FROM");
            o.AddRange(Expr(fromPart.GetRange(0, aliasAt + 1)));
            int onEnd = IndexOfWord(fromPart, on + 1, "JOIN", "INNER", "LEFT", "RIGHT", "CROSS", "FULL");
            if (onEnd < 0) onEnd = fromPart.Count;
            extraWhere = fromPart.GetRange(on + 1, onEnd - on - 1);
            fromPart = fromPart.GetRange(join + 1, on - join - 1).Concat(fromPart.Skip(onEnd)).ToList();
        }
        else
        {
            int i = 1;
            if (!TableRef(s, ref i, o)) throw Unsupported("UPDATE of an unqualified table");
            if (i + 1 != set && !(s[i + 1].Is("WITH") && i + 3 == set)) throw Unsupported("this UPDATE target");
        }
        o.Add(SqlNode.Raw("SET"));
        o.AddRange(SetItems(s.GetRange(set + 1, SetEnd() - set - 1)));
        if (fromPart != null) { o.Add(SqlNode.Raw("FROM")); o.AddRange(Expr(fromPart)); }
        if (where >= 0 || extraWhere != null)
        {
            o.Add(SqlNode.Raw("WHERE"));
            if (extraWhere != null) o.Add(SqlNode.Group(Expr(extraWhere)));
            if (where >= 0)
            {
                if (extraWhere != null) o.Add(SqlNode.Raw("AND"));
                o.Add(SqlNode.Group(Expr(s.GetRange(where + 1, s.Count - where - 1))));
            }
        }
        if (output >= 0) o.AddRange(Returning(s.GetRange(output + 1, new[] { from, where, s.Count }.Where(x => x > output).Min() - output - 1)));
        return o;
    }

    List<SqlNode> Delete(List<SqlNode> s)
    {
        int i = s[1].Is("FROM") ? 2 : 1;
        var o = new List<SqlNode> { SqlNode.Raw("DELETE FROM") };
        if (!TableRef(s, ref i, o)) throw Unsupported("this form of DELETE");
        o.AddRange(Expr(s.GetRange(i + 1, s.Count - i - 1)));
        return o;
    }

    /// <summary>MERGE [INTO] t USING ... ON ... WHEN [NOT] MATCHED THEN UPDATE SET ... / INSERT (...) VALUES (...).</summary>
    List<SqlNode> Merge(List<SqlNode> s)
    {
        int i = s[1].Is("INTO") ? 2 : 1;
        var o = new List<SqlNode> { SqlNode.Raw("MERGE INTO") };
        int firstWhen = IndexOfWord(s, i, "WHEN");
        if (firstWhen < 0) throw Unsupported("MERGE without WHEN");
        o.AddRange(Expr(s.GetRange(i, firstWhen - i)));
        for (int w = firstWhen; w >= 0;)
        {
            int then = IndexOfWord(s, w, "THEN");
            int nextWhen = IndexOfWord(s, then, "WHEN");
            int end = nextWhen < 0 ? s.Count : nextWhen;
            var cond = s.GetRange(w, then - w).Where((t, k) => !(t.Is("BY") || (k > 0 && t.Is("TARGET") && s[w + k - 1].Is("BY")))).ToList();
            if (cond.Any(t => t.Is("SOURCE"))) throw Unsupported("WHEN NOT MATCHED BY SOURCE");
            o.AddRange(Expr(cond));
            o.Add(s[then]);
            var action = s.GetRange(then + 1, end - then - 1);
            if (action[0].Is("UPDATE") && action[1].Is("SET"))
            {
                o.Add(SqlNode.Raw("UPDATE SET"));
                o.AddRange(SetItems(action.GetRange(2, action.Count - 2)));
            }
            else if (action[0].Is("INSERT") && action[1].Kind == TokenKind.Group && action[2].Is("VALUES"))
            {
                var cols = Split(action[1].Kids).Select(c => c[^1].Text).ToList();
                var kids = new List<SqlNode>();
                AddJoined(kids, Split(action[3].Kids).Select((v, k) => k < cols.Count && _bits.Contains(cols[k]) ? BitValue(v) : Expr(v)));
                o.Add(SqlNode.Raw("INSERT"));
                o.Add(SqlNode.Group(Expr(action[1].Kids)));
                o.Add(SqlNode.Raw("VALUES"));
                o.Add(SqlNode.Group(kids));
            }
            else o.AddRange(Expr(action));
            w = nextWhen;
        }
        return o;
    }

    // ------------------------------------------------------------------ DDL

    List<SqlNode> Ddl(List<SqlNode> s)
    {
        var o = new List<SqlNode>();
        if (s[0].Is("CREATE") && s[1].Is("DATABASE"))
        {
            // SQL Server's CREATE DATABASE fails when the database already exists; here, with IF
            // NOT EXISTS, an existing schema is left as it is with no error.
            o.Add(SqlNode.Raw("CREATE SCHEMA IF NOT EXISTS " + SqlLexer.Quote(s[2].Text)));
            return o;
        }
        if (s[0].Is("CREATE") && s[1].Is("TABLE"))
        {
            int i = 2;
            // SQL Server fails when the table already exists; here the statement does nothing,
            // even when the existing table's columns differ from the new definition.
            o.Add(SqlNode.Raw("CREATE TABLE IF NOT EXISTS"));
            if (!TableRef(s, ref i, o) || s[i + 1].Kind != TokenKind.Group) throw Unsupported("this CREATE TABLE");
            var kids = new List<SqlNode>();
            AddJoined(kids, Split(s[i + 1].Kids).Where(d => d.Count > 0).Select(ColumnOrConstraint));
            o.Add(SqlNode.Group(kids));
            return o;
        }
        if (s[0].Is("CREATE"))
        {
            // CREATE [UNIQUE] [NONCLUSTERED] INDEX name ON dbo.T (cols) [WHERE ...]
            int at = IndexOfWord(s, 1, "INDEX");
            if (at < 0) throw Unsupported($"CREATE {s[1].Text}");
            // An index that already exists under this name is skipped without error, unlike SQL
            // Server, which fails; UNIQUE is kept, and CLUSTERED or NONCLUSTERED is dropped.
            o.Add(SqlNode.Raw(s.GetRange(1, at - 1).Any(t => t.Is("UNIQUE")) ? "CREATE UNIQUE INDEX IF NOT EXISTS" : "CREATE INDEX IF NOT EXISTS"));
            o.Add(s[at + 1]);
            o.AddRange(Expr(s.GetRange(at + 2, s.Count - at - 2)));
            return o;
        }
        if (s[1].Is("TABLE"))
        {
            // ALTER TABLE t ADD col def [, ...] | ADD CONSTRAINT ... | DROP CONSTRAINT x
            int i = 2;
            o.Add(SqlNode.Raw("ALTER TABLE"));
            if (!TableRef(s, ref i, o)) throw Unsupported("ALTER of an unqualified table");
            i++;
            if (s[i].Is("ADD"))
            {
                AddJoined(o, Split(s.GetRange(i + 1, s.Count - i - 1)).Select(List<SqlNode> (d) =>
                {
                    var def = ColumnOrConstraint(d);
                    // An ADD of a column that already exists is skipped here, whereas SQL Server
                    // fails on a duplicate column name; added constraints still go through plain
                    // ADD.
                    return IsConstraint(d) ? [SqlNode.Raw("ADD"), .. def] : [SqlNode.Raw("ADD COLUMN IF NOT EXISTS"), .. def];
                }));
                return o;
            }
            if (s[i].Is("DROP") && s[i + 1].Is("CONSTRAINT"))
            {
                o.AddRange(Expr(s.GetRange(i, s.Count - i)));
                return o;
            }
        }
        throw Unsupported($"{s[0].Text} {s[1].Text}");
    }

    static bool IsConstraint(List<SqlNode> d) => d[0].IsAny("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK");

    /// <summary>A column definition (type mapped, IDENTITY, named DEFAULTs unnamed, BIT defaults boolean) or a table constraint.</summary>
    List<SqlNode> ColumnOrConstraint(List<SqlNode> d)
    {
        if (IsConstraint(d)) return Expr(d);
        var o = new List<SqlNode> { d[0] };
        int i = 1;
        var type = new List<SqlNode> { d[i++] };
        if (i < d.Count && d[i].Kind == TokenKind.Group) type.Add(d[i++]);
        var (pg, bit, text) = MapType(type);
        if (bit) _bits.Add(d[0].Text);
        o.Add(SqlNode.Raw(pg + (text ? " COLLATE public.ci" : "")));
        for (; i < d.Count; i++)
        {
            var t = d[i];
            if (t.Is("IDENTITY"))
            {
                o.Add(SqlNode.Raw("GENERATED BY DEFAULT AS IDENTITY"));
                // The seed and increment in IDENTITY(seed, increment) are skipped, so the column
                // uses PostgreSQL's default identity numbering whatever values SQL Server would
                // have used.
                if (i + 1 < d.Count && d[i + 1].Kind == TokenKind.Group) i++;
            }
            else if (t.Is("CONSTRAINT") && i + 2 < d.Count && d[i + 2].Is("DEFAULT")) i++;
            else if (t.Is("DEFAULT"))
            {
                // A default written as CONSTRAINT name DEFAULT loses its name, because PostgreSQL
                // column defaults have none; SQL Server keeps it as a named constraint.
                var value = d[++i];
                while (value.Kind == TokenKind.Group && value.Kids.Count == 1) value = value.Kids[0];
                o.Add(t);
                o.AddRange(bit ? BitValue([value]) : Expr([SqlNode.Group(value.Kind == TokenKind.Group ? value.Kids : [value])]));
            }
            else if (t.IsAny("CLUSTERED", "NONCLUSTERED")) { }
            else
            {
                int end = i + 1;
                while (end < d.Count && !d[end].IsAny("IDENTITY", "CONSTRAINT", "DEFAULT")) end++;
                o.AddRange(Expr(d.GetRange(i, end - i)));
                i = end - 1;
            }
        }
        return o;
    }
}
