// Stand-in SQL Server: the T-SQL the app sends, run on SQLite: a small statement interpreter (DECLARE, SET, IF/ELSE,
// BEGIN/END, RETURN, THROW, RAISERROR, PRINT, EXEC, sp_executesql) and token rewrites of the statements handed to SQLite.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public enum TokKind { Word, QuotedId, Str, Num, Var, GlobalVar, Op }

public readonly record struct Tok(TokKind Kind, string Text)
{
    public string Up => this.Kind is TokKind.Word ? this.Text.ToUpperInvariant() : this.Text;
    public bool Is(string text) => (this.Kind is TokKind.Word or TokKind.Op) && this.Text.Equals(text, StringComparison.OrdinalIgnoreCase);
    public bool IsIdent => this.Kind is TokKind.Word or TokKind.QuotedId;
    /// <summary>The identifier without [brackets] or "quotes".</summary>
    public string Ident => this.Kind == TokKind.QuotedId ? this.Text[1..^1].Replace(this.Text[0] == '[' ? "]]" : "\"\"", this.Text[0] == '[' ? "]" : "\"") : this.Text;
}

public sealed partial class Db
{
    private static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase)
    {
        "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "WHILE", "PRINT", "THROW", "RAISERROR", "RETURN", "EXEC", "EXECUTE", "TRUNCATE",
        "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "MERGE", "USE", "COMMIT", "ROLLBACK", "SELECT", "GO",
    };

    private static readonly HashSet<string> StringFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "QUOTENAME", "PARSENAME", "OBJECT_NAME", "OBJECT_SCHEMA_NAME", "CONCAT", "LTRIM", "RTRIM", "TRIM", "UPPER", "LOWER", "REPLACE", "SUBSTRING",
        "LEFT", "RIGHT", "DB_NAME", "SUSER_SNAME", "SUSER_NAME", "FORMAT", "STR", "CHAR", "NCHAR", "REPLICATE", "STRING_AGG", "NEWID",
    };

    private static readonly HashSet<string> ExpressionBreaks = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "THEN", "ELSE", "WHEN", "END", "AS", "ON", "SET", "VALUES", "INTO", "ORDER", "GROUP",
        "BY", "HAVING", "LIMIT", "UNION", "IS", "IN", "LIKE", "BETWEEN", "CASE", "EXEC", "EXECUTE", "RETURN", "PRINT", "TOP", "JOIN",
        ",", ";", "=", "<", ">", "<=", ">=", "<>", "!=",
    };

    private sealed class Context
    {
        public required Dictionary<string, Variable> Vars;
        public required TdsWriter W;
        public bool InProc;
        public int ReturnValue;
        public bool Returned;
    }

    /// <summary>Runs a batch (or a procedure body); variables hold the parameters. Returns the RETURN value (0 if none).</summary>
    public int ExecuteBatch(string sql, Dictionary<string, Variable> variables, TdsWriter w, bool inProc) =>
        this.ExecuteTokens(Tokenize(sql), variables, w, inProc);

    /// <summary>
    /// Runs a procedure file: its body, after an optional "CREATE [OR ALTER] PROCEDURE name @p type [= default] [OUTPUT], ... AS" header
    /// whose parameters are declared (defaults, values converted to the declared type) before the body runs.
    /// </summary>
    private int ExecuteProcedureText(string text, Dictionary<string, Variable> variables, TdsWriter w)
    {
        List<Tok> t = Tokenize(text);
        int at = t.Count > 3 && (t[0].Is("CREATE") || t[0].Is("ALTER")) ? (t[1].Is("OR") ? 3 : 1) : -1;
        if (at < 0 || !(t[at].Is("PROC") || t[at].Is("PROCEDURE"))) return this.ExecuteTokens(t, variables, w, true);
        int i = at + 1;
        while (i < t.Count && (t[i].IsIdent || t[i].Is(".")) && !t[i].Is("AS")) i++;
        int asAt = FindTop(t, i, "AS");
        var ctx = new Context { Vars = variables, W = w, InProc = true };
        List<Tok> header = t.GetRange(i, asAt - i);
        if (header.Count > 0 && header[0].Is("(")) header = header.GetRange(1, header.Count - 2);
        foreach (List<Tok> p in SplitTop(header, ","))
        {
            int eq = p.FindIndex(x => x.Is("="));
            int typeEnd = eq >= 0 ? eq : p.FindIndex(x => x.Is("OUTPUT") || x.Is("OUT") || x.Is("READONLY"));
            TypeInfo declared = MapDeclared(string.Join(" ", p.Skip(1).Take((typeEnd < 0 ? p.Count : typeEnd) - 1).Select(x => x.Text)), null);
            if (!variables.TryGetValue(p[0].Text, out Variable? v))
            {
                List<Tok> def = eq < 0 ? new List<Tok>() : p.Skip(eq + 1).TakeWhile(x => !(x.Is("OUTPUT") || x.Is("OUT") || x.Is("READONLY"))).ToList();
                variables[p[0].Text] = v = new Variable(p[0].Text, declared, def.Count == 0 ? null : this.Eval(def, ctx));
            }
            v.Type = declared; // the declared type rules inside the body; the client's type still carries the output value back
            if (v.Value != null && v.Value is not DBNull)
            {
                bool blank = v.Value is string s && s.Trim().Length == 0; // SQL Server converts '' to 0 for the integer types (and bit), not for decimal
                v.Value = declared.Type switch
                {
                    TypeInfo.IntN => blank ? 0L : Values.ToLong(v.Value), TypeInfo.BitN => !blank && Values.ToLong(v.Value) != 0, TypeInfo.FltN => Values.ToDouble(v.Value),
                    TypeInfo.DecimalN => Values.ToDecimal(v.Value), TypeInfo.DateTimeN or TypeInfo.DateTime2N or TypeInfo.DateN => Values.ToDateTime(v.Value),
                    TypeInfo.GuidN => Values.ToGuid(v.Value), TypeInfo.NVarChar => Values.ToText(v.Value), _ => v.Value,
                };
            }
        }
        int bodyStart = asAt + 1;
        List<Tok> body = t.GetRange(bodyStart, t.Count - bodyStart);
        return this.ExecuteTokens(body, variables, w, true);
    }

    private int ExecuteTokens(List<Tok> t, Dictionary<string, Variable> variables, TdsWriter w, bool inProc)
    {
        var ctx = new Context { Vars = variables, W = w, InProc = inProc };
        int i = 0;
        while (i < t.Count && !ctx.Returned)
        {
            if (t[i].Is(";")) { i++; continue; }
            i = this.ExecStatement(t, i, ctx, run: true);
        }
        return ctx.ReturnValue;
    }

    /// <summary>Takes the declared types of "@a nvarchar(50), @b int" for parameters that have none yet.</summary>
    public static void DeclareTypes(string declarations, Dictionary<string, Variable> variables)
    {
        foreach (Match m in Regex.Matches(declarations, @"(@\w+)\s+([\w\[\]]+(?:\s*\([^)]*\))?)"))
        {
            if (variables.TryGetValue(m.Groups[1].Value, out Variable? v)) v.Type ??= MapDeclared(m.Groups[2].Value, null);
        }
    }

    private int ExecStatement(List<Tok> t, int i, Context ctx, bool run)
    {
        if (i >= t.Count) return i;
        run &= !ctx.Returned;
        string u = t[i].Up;
        if (u == "BEGIN" && i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION")))
        {
            int end = StatementEnd(t, i + 1);
            if (run) this.Begin();
            return end;
        }
        if (u == "BEGIN")
        {
            int j = i + 1;
            while (j < t.Count && !t[j].Is("END"))
            {
                if (t[j].Is(";")) { j++; continue; }
                j = this.ExecStatement(t, j, ctx, run);
            }
            return j + 1;
        }
        if (u is "IF" or "WHILE")
        {
            int condEnd = StatementEnd(t, i);
            List<Tok> cond = t.GetRange(i + 1, condEnd - i - 1);
            if (u == "WHILE")
            {
                int after = condEnd;
                while (run && !ctx.Returned && this.EvalBool(cond, ctx)) after = this.ExecStatement(t, condEnd, ctx, true);
                return run ? Math.Max(after, this.ExecStatement(t, condEnd, ctx, false)) : this.ExecStatement(t, condEnd, ctx, false);
            }
            bool c = run && this.EvalBool(cond, ctx);
            int end = this.ExecStatement(t, condEnd, ctx, run && c);
            int k = end;
            while (k < t.Count && t[k].Is(";")) k++;
            if (k < t.Count && t[k].Is("ELSE")) end = this.ExecStatement(t, k + 1, ctx, run && !c);
            return end;
        }
        int stmtEnd = StatementEnd(t, i);
        if (run) this.ExecSimple(t.GetRange(i, stmtEnd - i), ctx);
        return stmtEnd;
    }

    /// <summary>Where a statement ends: ';' or the next statement's first keyword at depth 0 (T-SQL needs no semicolons).</summary>
    private static int StatementEnd(List<Tok> t, int start)
    {
        string first = t[start].Up;
        bool create = first is "CREATE" or "ALTER";
        if (create && t.Skip(start).Take(4).Any(x => x.Is("TRIGGER")))
        {
            int b = t.FindIndex(start, x => x.Is("BEGIN"));
            int e = b < 0 ? -1 : t.FindIndex(b, x => x.Is("END"));
            while (e >= 0 && e + 1 < t.Count && !t[e + 1].Is(";")) e = t.FindIndex(e + 1, x => x.Is("END"));
            return e < 0 ? t.Count : e + 1;
        }
        int depth = 0, caseDepth = 0;
        bool sawSet = false, sawSelect = first == "SELECT", sawValues = false;
        for (int i = start + 1; i < t.Count; i++)
        {
            Tok tok = t[i];
            if (tok.Is("(")) { depth++; continue; }
            if (tok.Is(")")) { if (--depth < 0) return i; continue; }
            if (depth > 0) continue;
            if (tok.Is(";")) return i;
            if (tok.Kind != TokKind.Word) continue;
            string u = tok.Up;
            if (u == "CASE") { caseDepth++; continue; }
            if (u == "END") { if (caseDepth > 0) { caseDepth--; continue; } return i; }
            if (caseDepth > 0) continue;
            string prev = t[i - 1].Up;
            if (u == "VALUES") sawValues = true;
            if (!StatementStarts.Contains(u)) continue;
            switch (u)
            {
                case "SELECT":
                    if (prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT" or "AS") continue;
                    if ((first is "INSERT" or "WITH") && !sawSelect && !sawValues) { sawSelect = true; continue; }
                    return i;
                case "SET":
                    if (first == "UPDATE" && !sawSet) { sawSet = true; continue; }
                    if (create && prev is "DELETE" or "UPDATE") continue;
                    return i;
                case "DELETE": case "UPDATE":
                    if (prev is "ON" or "FOR" or "DO" or "OR") continue;
                    return i;
                case "IF":
                    if (prev is "TABLE" or "VIEW" or "INDEX" or "TRIGGER" or "SCHEMA") continue; // DROP TABLE IF EXISTS
                    return i;
                case "INSERT":
                    if (prev is "OR" or "FOR") continue;
                    return i;
                default:
                    return i;
            }
        }
        return t.Count;
    }

    private void ExecSimple(List<Tok> s, Context ctx)
    {
        string u = s[0].Up;
        switch (u)
        {
            case "DECLARE":
                foreach (List<Tok> item in SplitTop(s.GetRange(1, s.Count - 1), ","))
                {
                    int eq = item.FindIndex(x => x.Is("="));
                    string typeText = string.Join(" ", item.Skip(1).Take((eq < 0 ? item.Count : eq) - 1).Select(x => x.Text));
                    if (typeText.StartsWith("TABLE", StringComparison.OrdinalIgnoreCase)) throw new SqlError(102, "Table variables are not supported by the SQL Server stand-in.", 15);
                    var v = new Variable(item[0].Text, MapDeclared(typeText, null), null);
                    if (eq >= 0) v.Value = this.Eval(item.GetRange(eq + 1, item.Count - eq - 1), ctx);
                    ctx.Vars[v.Name] = v;
                }
                return;
            case "SET":
                if (s.Count > 2 && s[1].Kind == TokKind.Var)
                {
                    string op = s[2].Text;
                    List<Tok> expr = s.GetRange(3, s.Count - 3);
                    if (op.Length == 2) expr = new List<Tok> { s[1], new(TokKind.Op, op[..1]), new(TokKind.Op, "(") }.Concat(expr).Append(new(TokKind.Op, ")")).ToList();
                    object? value = this.Eval(expr, ctx);
                    if (!ctx.Vars.TryGetValue(s[1].Text, out Variable? v)) ctx.Vars[s[1].Text] = v = new Variable(s[1].Text, null, null);
                    v.Value = value;
                    return;
                }
                bool on = s.Count > 2 && s[^1].Is("ON");
                if (s.Count > 1 && s[1].Is("NOCOUNT")) this.noCount = on;
                if (s.Count > 1 && s[1].Is("FMTONLY")) this.fmtOnly = on;
                return; // other SET options (ARITHABORT, ANSI_*, XACT_ABORT, ...) change nothing here
            case "SELECT" when s.Count > 2 && s[1].Kind == TokKind.Var && s[2].Is("="):
                this.AssignSelect(s, ctx);
                return;
            case "PRINT":
                ctx.W.Message(0, 1, 0, Convert.ToString(this.Eval(s.GetRange(1, s.Count - 1), ctx), CultureInfo.InvariantCulture) ?? "");
                return;
            case "THROW":
                {
                    var args = SplitTop(s.GetRange(1, s.Count - 1), ",").Select(a => this.Eval(a, ctx)).ToList();
                    if (args.Count < 2) throw new SqlError(50000, "THROW without arguments is not supported by the SQL Server stand-in.");
                    throw new SqlError((int)Values.ToLong(args[0]!), Values.ToText(args[1] ?? ""), 16, (byte)Values.ToLong(args.Count > 2 ? args[2] ?? 1L : 1L));
                }
            case "RAISERROR":
                {
                    int close = s.FindLastIndex(x => x.Is(")"));
                    var args = SplitTop(s.GetRange(2, close - 2), ",").Select(a => this.Eval(a, ctx)).ToList();
                    string message = Values.ToText(args[0] ?? "");
                    int next = 3;
                    message = Regex.Replace(message, @"%[-+ 0#]*\d*(?:\.\d+)?[sdiuxX]", _ => next < args.Count ? Values.ToText(args[next++] ?? "(null)") : "(null)");
                    byte severity = (byte)Values.ToLong(args.Count > 1 ? args[1]! : 16L);
                    byte state = (byte)Values.ToLong(args.Count > 2 ? args[2]! : 1L);
                    if (severity <= 10)
                    {
                        ctx.W.Message(50000, state, severity, message);
                        return;
                    }
                    throw new SqlError(50000, message, severity, state);
                }
            case "RETURN":
                if (s.Count > 1) ctx.ReturnValue = (int)Values.ToLong(this.Eval(s.GetRange(1, s.Count - 1), ctx) ?? 0L);
                ctx.Returned = true;
                return;
            case "EXEC": case "EXECUTE":
                this.Exec(s, ctx);
                return;
            case "TRUNCATE":
                this.RunStatement("DELETE FROM " + this.Translate(s.GetRange(2, s.Count - 2), ctx), ctx.Vars, ctx.W, ctx.InProc);
                return;
            case "COMMIT":
                this.Commit();
                return;
            case "ROLLBACK":
                this.Rollback();
                return;
            case "USE": case "GO":
                return;
            case "CREATE" when s.Count > 2 && s[1].Is("SCHEMA"):
                if (!this.HasSchema(s[2].Ident)) this.AttachSchema(s[2].Ident);
                return;
            default:
                if (s.Any(x => x.Is("sysobjects"))) this.RefreshSysObjects();
                this.RunStatement(this.Translate(s, ctx), ctx.Vars, ctx.W, ctx.InProc);
                return;
        }
    }

    /// <summary>SELECT @a = expr, @b = expr [FROM ...]: the variables take the last row's values (unchanged if there is none).</summary>
    private void AssignSelect(List<Tok> s, Context ctx)
    {
        int from = FindTop(s, 1, "FROM");
        var items = SplitTop(s.GetRange(1, (from < 0 ? s.Count : from) - 1), ",");
        var targets = new List<string>();
        var rewritten = new List<Tok> { s[0] };
        foreach (List<Tok> item in items)
        {
            if (rewritten.Count > 1) rewritten.Add(new Tok(TokKind.Op, ","));
            targets.Add(item[0].Text);
            rewritten.AddRange(item.Skip(2));
        }
        if (from >= 0) rewritten.AddRange(s.Skip(from));
        this.RunStatement(this.Translate(rewritten, ctx), ctx.Vars, ctx.W, ctx.InProc, (_, rows) =>
        {
            if (rows.Count == 0) return;
            for (int i = 0; i < targets.Count; i++)
            {
                if (!ctx.Vars.TryGetValue(targets[i], out Variable? v)) ctx.Vars[targets[i]] = v = new Variable(targets[i], null, null);
                v.Value = rows[^1][i];
            }
        });
    }

    /// <summary>EXEC (@sql) | EXEC [@rv =] sp_executesql stmt [, decl, @p = v ...] | EXEC [@rv =] schema.proc @p = v [OUTPUT], ...</summary>
    private void Exec(List<Tok> s, Context ctx)
    {
        int i = 1;
        if (s.Count > 1 && s[1].Is("("))
        {
            string dynamicSql = Values.ToText(this.Eval(s.GetRange(2, s.Count - 3), ctx) ?? "");
            this.ExecuteBatch(dynamicSql, new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase), ctx.W, ctx.InProc);
            return;
        }
        string? returnTarget = null;
        if (s.Count > 2 && s[1].Kind == TokKind.Var && s[2].Is("="))
        {
            returnTarget = s[1].Text;
            i = 3;
        }
        var name = new StringBuilder();
        while (i < s.Count && (s[i].IsIdent || s[i].Is(".")))
        {
            name.Append(s[i].Kind == TokKind.QuotedId ? "[" + s[i].Ident + "]" : s[i].Text);
            i++;
        }
        var parameters = new List<Variable>();
        var copyBack = new List<(Variable Inner, string Outer)>();
        foreach (List<Tok> arg in SplitTop(s.GetRange(i, s.Count - i), ","))
        {
            if (arg.Count == 0) continue;
            bool output = arg[^1].Is("OUTPUT") || arg[^1].Is("OUT");
            List<Tok> expr = output ? arg.GetRange(0, arg.Count - 1) : arg;
            string paramName = "@p" + parameters.Count;
            if (expr.Count > 2 && expr[0].Kind == TokKind.Var && expr[1].Is("="))
            {
                paramName = expr[0].Text;
                expr = expr.GetRange(2, expr.Count - 2);
            }
            TypeInfo? type = expr.Count == 1 && expr[0].Kind == TokKind.Var && ctx.Vars.TryGetValue(expr[0].Text, out Variable? source) ? source.Type : null;
            var p = new Variable(paramName, type, this.Eval(expr, ctx)) { Output = output, Ordinal = parameters.Count };
            parameters.Add(p);
            if (output && expr.Count == 1 && expr[0].Kind == TokKind.Var) copyBack.Add((p, expr[0].Text));
        }
        (_, string procName) = Engine.SplitName(name.ToString());
        int status;
        if (procName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var inner = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            foreach (Variable p in parameters.Skip(2)) inner[p.Name] = p;
            if (parameters.Count > 1) DeclareTypes(Values.ToText(parameters[1].Value ?? ""), inner);
            status = this.ExecuteBatch(Values.ToText(parameters[0].Value ?? ""), inner, ctx.W, ctx.InProc);
        }
        else
        {
            status = this.ExecuteProcedure(name.ToString(), parameters, ctx.W);
        }
        foreach ((Variable inner, string outer) in copyBack)
        {
            if (ctx.Vars.TryGetValue(outer, out Variable? v)) v.Value = inner.Value;
        }
        if (returnTarget != null && ctx.Vars.TryGetValue(returnTarget, out Variable? rv)) rv.Value = (long)status;
    }

    private object? Eval(List<Tok> expr, Context ctx)
    {
        object? result = null;
        this.RunStatement("SELECT " + this.Translate(expr, ctx), ctx.Vars, ctx.W, ctx.InProc, (_, rows) => result = rows.Count > 0 ? rows[0][0] : null);
        return result;
    }

    private bool EvalBool(List<Tok> cond, Context ctx) =>
        Values.ToLong(this.Eval(new List<Tok> { new(TokKind.Word, "CASE"), new(TokKind.Word, "WHEN") }
            .Concat(cond).Concat(new Tok[] { new(TokKind.Word, "THEN"), new(TokKind.Num, "1"), new(TokKind.Word, "ELSE"), new(TokKind.Num, "0"), new(TokKind.Word, "END") }).ToList(), ctx) ?? 0L) != 0;

    private static List<List<Tok>> SplitTop(List<Tok> t, string separator)
    {
        var parts = new List<List<Tok>> { new() };
        int depth = 0;
        foreach (Tok tok in t)
        {
            if (tok.Is("(")) depth++;
            if (tok.Is(")")) depth--;
            if (depth == 0 && tok.Is(separator)) parts.Add(new List<Tok>());
            else parts[^1].Add(tok);
        }
        return parts.Count == 1 && parts[0].Count == 0 ? new List<List<Tok>>() : parts;
    }

    private static int FindTop(List<Tok> t, int start, string word)
    {
        int depth = 0;
        for (int i = start; i < t.Count; i++)
        {
            if (t[i].Is("(")) depth++;
            else if (t[i].Is(")")) depth--;
            else if (depth == 0 && t[i].Is(word)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Rewrites a statement for SQLite: N'..' to '..', [dbo]. to main., db.schema.name to schema.name, @@X to a bound value,
    /// TOP (n) to LIMIT n, + between strings to ||, (MAX) lengths, WITH (NOLOCK)-style hints dropped.
    /// </summary>
    private string Translate(List<Tok> input, Context ctx)
    {
        var t = new List<Tok>(input);
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].Is("WITH") && i + 2 < t.Count && t[i + 1].Is("(") && t[i + 2].Up is "NOLOCK" or "TABLOCK" or "ROWLOCK" or "UPDLOCK" or "HOLDLOCK" or "READPAST" or "TABLOCKX")
            {
                int close = t.FindIndex(i, x => x.Is(")"));
                t.RemoveRange(i, close - i + 1);
                i--;
                continue;
            }
            if (t[i].IsIdent && i + 2 < t.Count && t[i + 1].Is(".") && t[i + 2].Is("."))
            {
                t.RemoveRange(i, 3); // db..name
                i--;
                continue;
            }
            if (t[i].IsIdent && t[i].Ident.Equals(this.Name, StringComparison.OrdinalIgnoreCase) && i + 4 < t.Count && t[i + 1].Is(".") && t[i + 2].IsIdent && t[i + 3].Is(".") && t[i + 4].IsIdent)
            {
                t.RemoveRange(i, 2); // db.schema.name
                i--;
                continue;
            }
            if (t[i].IsIdent && t[i].Ident.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 1 < t.Count && t[i + 1].Is(".")) t[i] = new Tok(TokKind.Word, "main");
            if (t[i].Kind == TokKind.Word && t[i].Text.StartsWith('#') && (i == 0 || !t[i - 1].Is(".")))
            {
                t[i] = new Tok(TokKind.QuotedId, "\"" + t[i].Text + "\"");
                t.InsertRange(i, new[] { new Tok(TokKind.Word, "temp"), new Tok(TokKind.Op, ".") });
                i += 2;
            }
            if (t[i].Is("ISNULL") && i + 1 < t.Count && t[i + 1].Is("(")) t[i] = new Tok(TokKind.Word, "IFNULL"); // ISNULL is a postfix operator to SQLite
            if ((t[i].Is("DATEADD") || t[i].Is("DATEDIFF")) && i + 2 < t.Count && t[i + 1].Is("(") && t[i + 2].Kind == TokKind.Word) t[i + 2] = new Tok(TokKind.Str, t[i + 2].Text);
            if (t[i].Kind == TokKind.GlobalVar) t[i] = new Tok(TokKind.Var, "@__" + t[i].Text[2..]);
            if (t[i].Is("MAX") && i > 1 && t[i - 1].Is("(") && t[i - 2].IsIdent && i + 1 < t.Count && t[i + 1].Is(")") && !t[i - 2].Is("MAX"))
                t[i] = new Tok(TokKind.Num, "2147483647");
        }
        if (t.Count > 1 && t[0].Is("CREATE") && t[1].Is("TABLE")) RewriteIdentity(t);
        RewriteSelectAliases(t);
        this.selectTypes = SelectItemTypes(t);
        RewriteCasts(t);
        RewriteTop(t);
        RewriteOutput(t);
        this.RewriteConcat(t, ctx);
        var sb = new StringBuilder();
        for (int i = 0; i < t.Count; i++)
        {
            Tok tok = t[i];
            bool tight = i == 0 || tok.Is(".") || tok.Is(",") || t[i - 1].Is(".") || (tok.Is("(") && t[i - 1].Kind == TokKind.Word);
            if (!tight) sb.Append(' ');
            sb.Append(tok.Kind == TokKind.Str ? "'" + tok.Text.Replace("'", "''") + "'" : tok.Text);
        }
        return sb.ToString();
    }

    /// <summary>CREATE TABLE: "col type IDENTITY(1,1)" becomes "col INTEGER PRIMARY KEY AUTOINCREMENT" (its PRIMARY KEY constraint goes); CLUSTERED goes.</summary>
    private static void RewriteIdentity(List<Tok> t)
    {
        t.RemoveAll(x => x.Is("CLUSTERED") || x.Is("NONCLUSTERED"));
        int identity = t.FindIndex(x => x.Is("IDENTITY"));
        if (identity < 0) return;
        int end = identity + 1 < t.Count && t[identity + 1].Is("(") ? MatchingParen(t, identity + 1) : identity;
        int start = identity;
        while (start > 0 && !t[start - 1].Is(",") && !t[start - 1].Is("(")) start--;
        string column = t[start].Ident;
        t.RemoveRange(start + 1, end - start);
        t.InsertRange(start + 1, new[] { new Tok(TokKind.Word, "INTEGER"), new Tok(TokKind.Word, "PRIMARY"), new Tok(TokKind.Word, "KEY"), new Tok(TokKind.Word, "AUTOINCREMENT") });
        for (int i = 0; i + 4 < t.Count; i++)
        {
            if (!t[i].Is("CONSTRAINT") || !t[i + 2].Is("PRIMARY") || !t[i + 4].Is("(")) continue;
            int close = MatchingParen(t, i + 4);
            if (close != i + 6 || !t[i + 5].Ident.Equals(column, StringComparison.OrdinalIgnoreCase)) continue;
            t.RemoveRange(i - 1, close - i + 2); // with the comma before it
            break;
        }
    }

    /// <summary>SELECT 'alias' = expr / alias = expr (T-SQL's alias form) becomes expr AS "alias".</summary>
    private static void RewriteSelectAliases(List<Tok> t)
    {
        if (t.Count < 4 || !t[0].Is("SELECT")) return;
        int depth = 0;
        int itemStart = 1;
        for (int i = 1; i < t.Count; i++)
        {
            if (t[i].Is("(")) depth++;
            else if (t[i].Is(")")) depth--;
            if (depth != 0) continue;
            bool last = i + 1 == t.Count || t[i + 1].Is("FROM") || t[i + 1].Is(";") || t[i + 1].Is("UNION") || t[i + 1].Is("INTO");
            if (!t[i].Is(",") && !last) continue;
            int itemEnd = t[i].Is(",") ? i : i + 1;
            if (itemEnd - itemStart > 2 && t[itemStart].Kind is TokKind.Str or TokKind.Word or TokKind.QuotedId && t[itemStart + 1].Is("="))
            {
                Tok alias = new(TokKind.QuotedId, "\"" + (t[itemStart].Kind == TokKind.QuotedId ? t[itemStart].Ident : t[itemStart].Text).Replace("\"", "\"\"") + "\"");
                t.RemoveRange(itemStart, 2);
                itemEnd -= 2;
                t.Insert(itemEnd, new Tok(TokKind.Word, "AS"));
                t.Insert(itemEnd + 1, alias);
                itemEnd += 2;
                i = itemEnd - (t.Count > itemEnd && t[itemEnd].Is(",") ? 0 : 1);
            }
            if (last && !t[i].Is(",")) break;
            itemStart = itemEnd + 1;
        }
    }

    private static int MatchingParen(List<Tok> t, int open)
    {
        int depth = 0;
        for (int j = open; j < t.Count; j++)
        {
            if (t[j].Is("(")) depth++;
            else if (t[j].Is(")") && --depth == 0) return j;
        }
        return t.Count - 1;
    }

    /// <summary>The types of a SELECT's top-level CAST(x AS type)/CONVERT(type, x) items: they type the result columns.</summary>
    private static List<string?>? SelectItemTypes(List<Tok> t)
    {
        if (t.Count == 0 || !t[0].Is("SELECT")) return null;
        int from = FindTop(t, 1, "FROM");
        var types = new List<string?>();
        foreach (List<Tok> item in SplitTop(t.GetRange(1, (from < 0 ? t.Count : from) - 1), ","))
        {
            if (item.Count == 0 || item[^1].Is("*")) return null;
            string? type = null;
            if (item.Count > 3 && (item[0].Is("CAST") || item[0].Is("CONVERT")) && item[1].Is("("))
            {
                int close = MatchingParen(item, 1);
                List<Tok> inner = item.GetRange(2, close - 2);
                List<Tok> typeToks = item[0].Is("CONVERT") ? SplitTop(inner, ",")[0] : inner.Skip(FindTop(inner, 0, "AS") + 1).ToList();
                List<Tok> rest = item.Skip(close + 1).ToList();
                if (rest.Count == 0 || (rest.Count == 1 && rest[0].Kind != TokKind.Op) || (rest.Count == 2 && rest[0].Is("AS"))) type = string.Join(" ", typeToks.Select(x => x.Text));
            }
            types.Add(type);
        }
        return types;
    }

    /// <summary>CONVERT(type, x[, style]) becomes CAST(x AS type); CAST to a date, time or guid type keeps the value as it is (SQLite would make it a number).</summary>
    private static void RewriteCasts(List<Tok> t)
    {
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (!(t[i].Is("CAST") || t[i].Is("CONVERT")) || !t[i + 1].Is("(")) continue;
            int close = MatchingParen(t, i + 1);
            List<Tok> inner = t.GetRange(i + 2, close - i - 2);
            List<Tok> expr, type;
            if (t[i].Is("CONVERT"))
            {
                List<List<Tok>> parts = SplitTop(inner, ",");
                if (parts.Count < 2) continue;
                type = parts[0];
                expr = parts[1];
            }
            else
            {
                int asAt = FindTop(inner, 0, "AS");
                if (asAt < 0) continue;
                expr = inner.GetRange(0, asAt);
                type = inner.Skip(asAt + 1).ToList();
            }
            byte wire = MapDeclared(string.Join(" ", type.Select(x => x.Text)), null).Type;
            var replacement = new List<Tok>();
            if (wire is TypeInfo.DateTimeN or TypeInfo.DateTime2N or TypeInfo.DateTimeOffsetN or TypeInfo.DateN or TypeInfo.TimeN or TypeInfo.GuidN)
            {
                replacement.Add(new Tok(TokKind.Op, "("));
                replacement.AddRange(expr);
                replacement.Add(new Tok(TokKind.Op, ")"));
            }
            else
            {
                replacement.Add(new Tok(TokKind.Word, "CAST"));
                replacement.Add(new Tok(TokKind.Op, "("));
                replacement.AddRange(expr);
                replacement.Add(new Tok(TokKind.Word, "AS"));
                replacement.AddRange(type);
                replacement.Add(new Tok(TokKind.Op, ")"));
            }
            t.RemoveRange(i, close - i + 1);
            t.InsertRange(i, replacement);
        }
    }

    /// <summary>SELECT [DISTINCT] TOP (n) ... becomes SELECT [DISTINCT] ... LIMIT n at the end of that SELECT.</summary>
    private static void RewriteTop(List<Tok> t)
    {
        for (int i = 1; i < t.Count; i++)
        {
            if (!t[i].Is("TOP") || !(t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT"))) continue;
            int exprEnd = i + 2;
            if (t[i + 1].Is("("))
            {
                int depth = 0;
                for (exprEnd = i + 1; exprEnd < t.Count; exprEnd++)
                {
                    if (t[exprEnd].Is("(")) depth++;
                    if (t[exprEnd].Is(")") && --depth == 0) break;
                }
                exprEnd++;
            }
            List<Tok> limit = t.GetRange(i + 1, exprEnd - i - 1);
            t.RemoveRange(i, exprEnd - i);
            if (i < t.Count && t[i].Is("PERCENT")) t.RemoveAt(i);
            int d = 0, end = i;
            for (; end < t.Count; end++)
            {
                if (t[end].Is("(")) d++;
                else if (t[end].Is(")") && --d < 0) break;
                else if (d == 0 && (t[end].Is(";") || t[end].Is("UNION") || t[end].Is("EXCEPT") || t[end].Is("INTERSECT"))) break;
            }
            t.Insert(end, new Tok(TokKind.Word, "LIMIT"));
            t.InsertRange(end + 1, limit);
        }
    }

    /// <summary>INSERT/UPDATE/DELETE ... OUTPUT list ... (as EF Core writes them) becomes ... RETURNING list, without INSERTED./DELETED.</summary>
    private static void RewriteOutput(List<Tok> t)
    {
        int output = FindTop(t, 1, "OUTPUT");
        if (output < 0 || !(t[0].Is("INSERT") || t[0].Is("UPDATE") || t[0].Is("DELETE"))) return;
        int end = output + 1;
        while (end < t.Count && !(t[end].Is("VALUES") || t[end].Is("WHERE") || t[end].Is("SELECT") || t[end].Is("DEFAULT") || t[end].Is("FROM") || t[end].Is(";"))) end++;
        var list = new List<Tok>();
        for (int i = output + 1; i < end; i++)
        {
            if ((t[i].Is("INSERTED") || t[i].Is("DELETED")) && t[i + 1].Is(".")) i++;
            else list.Add(t[i]);
        }
        t.RemoveRange(output, end - output);
        int tail = t[^1].Is(";") ? t.Count - 1 : t.Count;
        t.Insert(tail, new Tok(TokKind.Word, "RETURNING"));
        t.InsertRange(tail + 1, list);
    }

    /// <summary>T-SQL '+' concatenates where an operand is a string: every '+' of such an expression becomes '||'.</summary>
    private void RewriteConcat(List<Tok> t, Context ctx)
    {
        bool IsStringVar(Tok x) => x.Kind == TokKind.Var && ctx.Vars.TryGetValue(x.Text, out Variable? v) && (v.Type?.IsString ?? v.Value is string);
        var stringClose = new HashSet<int>();
        var stack = new Stack<(List<int> Plus, bool Str, int Open)>();
        var current = (Plus: new List<int>(), Str: false, Open: -1);
        void Flush()
        {
            if (current.Str) foreach (int p in current.Plus) t[p] = new Tok(TokKind.Op, "||");
            current = (new List<int>(), false, current.Open);
        }
        for (int i = 0; i < t.Count; i++)
        {
            Tok x = t[i];
            if (x.Is("("))
            {
                stack.Push(current);
                current = (new List<int>(), false, i);
                continue;
            }
            if (x.Is(")"))
            {
                Flush();
                int open = current.Open;
                if (stack.Count > 0) current = stack.Pop();
                string fn = open > 0 ? t[open - 1].Text : "";
                bool castToText = fn.Equals("CAST", StringComparison.OrdinalIgnoreCase) || fn.Equals("CONVERT", StringComparison.OrdinalIgnoreCase)
                    ? t.Skip(open).Take(i - open).Any(y => y.Kind == TokKind.Word && y.Up.Contains("CHAR")) : false;
                if (StringFunctions.Contains(fn) || castToText) stringClose.Add(i);
                continue;
            }
            if (x.Is("+"))
            {
                current.Plus.Add(i);
                Tok prev = t[i - 1];
                Tok next = i + 1 < t.Count ? t[i + 1] : default;
                if (prev.Kind == TokKind.Str || IsStringVar(prev) || stringClose.Contains(i - 1)
                    || next.Kind == TokKind.Str || IsStringVar(next) || (next.Kind == TokKind.Word && StringFunctions.Contains(next.Text)))
                {
                    current.Str = true;
                }
                continue;
            }
            if (ExpressionBreaks.Contains(x.Text) && x.Kind is TokKind.Word or TokKind.Op) Flush();
        }
        Flush();
        while (stack.Count > 0) { current = stack.Pop(); Flush(); }
    }

    public static List<Tok> Tokenize(string sql)
    {
        var t = new List<Tok>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                continue;
            }
            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { depth++; i += 2; }
                    else if (sql[i] == '*' && i + 1 < sql.Length && sql[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (depth > 0 && i < sql.Length);
                continue;
            }
            if ((c == 'X' || c == 'x') && i + 1 < sql.Length && sql[i + 1] == '\'')
            {
                int close = sql.IndexOf('\'', i + 2);
                t.Add(new Tok(TokKind.Num, sql[i..(close + 1)]));
                i = close + 1;
                continue;
            }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder();
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == '\'')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                        break;
                    }
                    sb.Append(sql[i++]);
                }
                i++;
                t.Add(new Tok(TokKind.Str, sb.ToString()));
                continue;
            }
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                int start = i++;
                while (i < sql.Length && !(sql[i] == close && !(i + 1 < sql.Length && sql[i + 1] == close))) i += sql[i] == close ? 2 : 1;
                i++;
                t.Add(new Tok(TokKind.QuotedId, sql[start..Math.Min(i, sql.Length)]));
                continue;
            }
            if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                int start = i;
                i++;
                if (c == '@' && i < sql.Length && sql[i] == '@') i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '#' or '$' or '@')) i++;
                string word = sql[start..i];
                t.Add(new Tok(word.StartsWith("@@") ? TokKind.GlobalVar : word.StartsWith('@') ? TokKind.Var : TokKind.Word, word));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
            {
                int start = i;
                if (c == '0' && i + 1 < sql.Length && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    i += 2;
                    while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                    t.Add(new Tok(TokKind.Num, "X'" + sql[(start + 2)..i] + "'"));
                    continue;
                }
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.' || ((sql[i] is 'e' or 'E') && i + 1 < sql.Length && (char.IsDigit(sql[i + 1]) || sql[i + 1] is '-' or '+')))) i += sql[i] is 'e' or 'E' ? 2 : 1;
                t.Add(new Tok(TokKind.Num, sql[start..i]));
                continue;
            }
            string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
            if (two is "<=" or ">=" or "<>" or "!=" or "||" or "+=" or "-=" or "*=" or "/=" or "==")
            {
                t.Add(new Tok(TokKind.Op, two));
                i += 2;
                continue;
            }
            t.Add(new Tok(TokKind.Op, c.ToString()));
            i++;
        }
        return t;
    }
}
