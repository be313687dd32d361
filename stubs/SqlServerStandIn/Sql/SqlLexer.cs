// Stand-in for SQL Server (see Program.cs): the T-SQL tokenizer of the runner. It turns a batch into
// a tree of tokens in which every parenthesised part is one Group node, so the rewriter works on
// whole sub-expressions and never looks inside strings, [brackets] or comments.
using System.Text;

namespace SqlServerStandIn.Sql;

public enum TokenKind { Word, Ident, Str, Num, Var, SysVar, Op, Comma, Semi, Dot, Group, Raw }

/// <summary>
/// One token or parenthesised group. Word: a bare word as written; Ident: a [bracketed] or "quoted"
/// name (without the quotes); Str: a string literal's content; Var: @name; SysVar: @@name; Group:
/// ( Kids ); Raw: PostgreSQL text produced by the translator, emitted as is.
/// </summary>
public sealed class SqlNode
{
    public TokenKind Kind { get; init; }
    public string Text { get; init; } = "";
    public List<SqlNode> Kids { get; init; } = null!;

    public bool Is(string word) => Kind == TokenKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsAny(params string[] words) => Kind == TokenKind.Word && words.Any(w => Text.Equals(w, StringComparison.OrdinalIgnoreCase));
    public bool IsOp(string op) => Kind == TokenKind.Op && Text == op;
    /// <summary>A name: a bare word or a bracketed identifier.</summary>
    public bool IsName => Kind is TokenKind.Word or TokenKind.Ident;
    public string Lower => Text.ToLowerInvariant();
    public override string ToString() => SqlLexer.Emit([this]);

    public static SqlNode Raw(string text) => new() { Kind = TokenKind.Raw, Text = text };
    public static SqlNode Group(List<SqlNode> kids) => new() { Kind = TokenKind.Group, Kids = kids };
}

public static class SqlLexer
{
    /// <summary>Tokenizes a batch; comments are dropped, parentheses become Group nodes.</summary>
    public static List<SqlNode> Parse(string sql)
    {
        var stack = new Stack<List<SqlNode>>();
        var cur = new List<SqlNode>();
        int i = 0, n = sql.Length;
        void Add(TokenKind k, string text) => cur.Add(new SqlNode { Kind = k, Text = text });
        while (i < n)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? n : end + 2;
                continue;
            }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
            {
                if (c != '\'') i++;
                Add(TokenKind.Str, ReadQuoted(sql, ref i, '\'', '\''));
                continue;
            }
            if (c == '[') { Add(TokenKind.Ident, ReadQuoted(sql, ref i, '[', ']')); continue; }
            if (c == '"') { Add(TokenKind.Ident, ReadQuoted(sql, ref i, '"', '"')); continue; }
            if (c == '(') { stack.Push(cur); cur = []; i++; continue; }
            if (c == ')')
            {
                if (stack.Count == 0) throw Unsupported("unbalanced ')'", sql);
                var g = SqlNode.Group(cur);
                cur = stack.Pop();
                cur.Add(g);
                i++;
                continue;
            }
            if (c == ',') { Add(TokenKind.Comma, ","); i++; continue; }
            if (c == ';') { Add(TokenKind.Semi, ";"); i++; continue; }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                int s = i;
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] is '+' or '-'))
                {
                    i += 2;
                    while (i < n && char.IsDigit(sql[i])) i++;
                }
                Add(TokenKind.Num, sql[s..i]);
                continue;
            }
            if (c == '.') { Add(TokenKind.Dot, "."); i++; continue; }
            if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
            {
                int s = i;
                bool sys = c == '@' && i + 1 < n && sql[i + 1] == '@';
                i += sys ? 2 : 1;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$')) i++;
                string w = sql[s..i];
                Add(sys ? TokenKind.SysVar : c == '@' ? TokenKind.Var : TokenKind.Word, w);
                continue;
            }
            // Operators: the two-character ones first.
            string two = i + 1 < n ? sql.Substring(i, 2) : "";
            if (two is "<>" or "!=" or "<=" or ">=" or "+=" or "-=" or "!<" or "!>") { Add(TokenKind.Op, two); i += 2; continue; }
            if ("=<>+-*/%&|^~".Contains(c)) { Add(TokenKind.Op, c.ToString()); i++; continue; }
            throw Unsupported($"unexpected character '{c}'", sql);
        }
        if (stack.Count > 0) throw Unsupported("unbalanced '('", sql);
        return cur;
    }

    static string ReadQuoted(string sql, ref int i, char open, char close)
    {
        var sb = new StringBuilder();
        i++; // the opening quote
        while (true)
        {
            if (i >= sql.Length) throw Unsupported($"unterminated {open}...{close}", sql);
            char c = sql[i++];
            if (c == close)
            {
                if (i < sql.Length && sql[i] == close) { sb.Append(close); i++; continue; }
                return sb.ToString();
            }
            sb.Append(c);
        }
    }

    /// <summary>PostgreSQL text of a token list: identifiers lower-cased in double quotes, strings as standard literals.</summary>
    public static string Emit(IEnumerable<SqlNode> nodes)
    {
        var sb = new StringBuilder();
        SqlNode? prev = null;
        foreach (var t in nodes)
        {
            bool glue = prev == null || prev.Kind == TokenKind.Dot || t.Kind is TokenKind.Dot or TokenKind.Comma or TokenKind.Semi
                        || (prev.Kind == TokenKind.Raw && prev.Text.EndsWith('('));
            if (!glue) sb.Append(' ');
            sb.Append(t.Kind switch
            {
                TokenKind.Group => "(" + Emit(t.Kids) + ")",
                TokenKind.Str => Literal(t.Text),
                TokenKind.Ident => Quote(t.Text),
                _ => t.Text,
            });
            prev = t;
        }
        return sb.ToString();
    }

    public static string Literal(string s) => "'" + s.Replace("'", "''") + "'";
    public static string Quote(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    public static StandInSqlException Unsupported(string what, string sql) =>
        new(102, $"SQL Server stand-in: {what} is not supported. SQL: {sql}");
}
