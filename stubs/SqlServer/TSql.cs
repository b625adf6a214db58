// Stands in for Microsoft SQL Server: reads T-SQL text and rewrites the forms that the project and
// EF6 send into SQLite's dialect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    enum K { Word, Quoted, Str, Num, Var, Op, LP, RP, Comma, Semi }

    class Tok
    {
        public K Kind;
        public string Text;
        public Tok(K k, string t) { Kind = k; Text = t; }
        /// <summary>标识符名（去掉方括号/引号）</summary>
        public string Name { get { return Kind == K.Quoted ? Text.Substring(1, Text.Length - 2) : Text; } }
        public bool Is(string w) { return Kind == K.Word && string.Equals(Text, w, StringComparison.OrdinalIgnoreCase); }
        public bool IsOp(string o) { return Kind == K.Op && Text == o; }
        public bool IsIdent { get { return Kind == K.Quoted || (Kind == K.Word && !TSql.Keywords.Contains(Text.ToUpperInvariant())); } }
        public override string ToString() { return Text; }
    }

    static class TSql
    {
        public static readonly HashSet<string> Keywords = new HashSet<string>(("SELECT FROM WHERE AND OR NOT AS ON JOIN LEFT RIGHT INNER OUTER CROSS FULL GROUP ORDER BY HAVING UNION ALL " +
            "INSERT INTO VALUES UPDATE SET DELETE CASE WHEN THEN ELSE END IS NULL LIKE IN EXISTS BETWEEN DISTINCT TOP ASC DESC " +
            "OFFSET FETCH LIMIT EXEC EXECUTE DECLARE BEGIN COMMIT ROLLBACK IF WHILE RETURN CREATE DROP ALTER TABLE PROCEDURE PROC ESCAPE OUTPUT WITH").Split(' '));

        static readonly HashSet<string> Starters = new HashSet<string>(("SELECT INSERT UPDATE DELETE DECLARE SET EXEC EXECUTE CREATE DROP ALTER IF ELSE WHILE " +
            "BEGIN END RETURN PRINT TRUNCATE COMMIT ROLLBACK USE").Split(' '));

        public static List<Tok> Lex(string s)
        {
            var r = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'')
                {
                    int j = i + 1;
                    while (j < n) { if (s[j] == '\'') { if (j + 1 < n && s[j + 1] == '\'') j += 2; else break; } else j++; }
                    r.Add(new Tok(K.Str, s.Substring(i, Math.Min(j, n - 1) - i + 1)));
                    i = j + 1; continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    int j = i + 1;
                    while (j < n) { if (s[j] == close) { if (j + 1 < n && s[j + 1] == close) j += 2; else break; } else j++; }
                    r.Add(new Tok(K.Quoted, s.Substring(i, Math.Min(j, n - 1) - i + 1)));
                    i = j + 1; continue;
                }
                if (c == '@')
                {
                    int j = i + 1;
                    while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '@' || s[j] == '#' || s[j] == '$')) j++;
                    r.Add(new Tok(K.Var, s.Substring(i, j - i))); i = j; continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    int j = i;
                    if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X')) { j += 2; while (j < n && Uri.IsHexDigit(s[j])) j++; }
                    else
                    {
                        while (j < n && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                        if (j < n && (s[j] == 'e' || s[j] == 'E') && j + 1 < n && (char.IsDigit(s[j + 1]) || s[j + 1] == '-' || s[j + 1] == '+')) { j += 2; while (j < n && char.IsDigit(s[j])) j++; }
                    }
                    r.Add(new Tok(K.Num, s.Substring(i, j - i))); i = j; continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    int j = i;
                    while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '#' || s[j] == '$')) j++;
                    r.Add(new Tok(K.Word, s.Substring(i, j - i))); i = j; continue;
                }
                if (c == '(') { r.Add(new Tok(K.LP, "(")); i++; continue; }
                if (c == ')') { r.Add(new Tok(K.RP, ")")); i++; continue; }
                if (c == ',') { r.Add(new Tok(K.Comma, ",")); i++; continue; }
                if (c == ';') { r.Add(new Tok(K.Semi, ";")); i++; continue; }
                if (i + 1 < n)
                {
                    var two = s.Substring(i, 2);
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" || two == "!<" || two == "!>")
                    {
                        r.Add(new Tok(K.Op, two == "!<" ? ">=" : two == "!>" ? "<=" : two)); i += 2; continue;
                    }
                }
                r.Add(new Tok(K.Op, c.ToString())); i++;
            }
            return r;
        }

        public static string Join(IList<Tok> t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                if (i > 0 && !t[i].IsOp(".") && !t[i - 1].IsOp(".") && !(t[i].Kind == K.LP && t[i - 1].Kind == K.Word)) sb.Append(' ');
                sb.Append(t[i].Text);
            }
            return sb.ToString();
        }

        public static int Match(IList<Tok> t, int lp)
        {
            int d = 0;
            for (int i = lp; i < t.Count; i++)
            {
                if (t[i].Kind == K.LP) d++;
                else if (t[i].Kind == K.RP && --d == 0) return i;
            }
            return t.Count - 1;
        }

        /// <summary>按逗号（深度 0）切分</summary>
        public static List<List<Tok>> SplitArgs(IList<Tok> t, int from, int to)
        {
            var r = new List<List<Tok>>();
            var cur = new List<Tok>();
            int d = 0;
            for (int i = from; i < to; i++)
            {
                var k = t[i];
                if (k.Kind == K.LP) d++;
                if (k.Kind == K.RP) d--;
                if (k.Kind == K.Comma && d == 0) { r.Add(cur); cur = new List<Tok>(); continue; }
                cur.Add(k);
            }
            if (cur.Count > 0 || r.Count > 0) r.Add(cur);
            return r;
        }

        /// <summary>把一段 T-SQL 切成语句</summary>
        public static List<List<Tok>> Split(List<Tok> t)
        {
            var res = new List<List<Tok>>();
            var cur = new List<Tok>();
            int depth = 0, caseDepth = 0;
            bool sawValues = false, sawSet = false;
            Action flush = () => { if (cur.Count > 0) res.Add(cur); cur = new List<Tok>(); sawValues = false; sawSet = false; };
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                if (cur.Count > 1 && cur[0].Is("CREATE") && (cur[1].Is("PROC") || cur[1].Is("PROCEDURE"))) { cur.Add(k); continue; }
                if (k.Kind == K.Semi && depth == 0) { flush(); continue; }
                if (k.Kind == K.LP) depth++;
                if (k.Kind == K.RP) depth--;
                if (k.Is("CASE")) caseDepth++;
                if (depth == 0 && k.Kind == K.Word)
                {
                    string u = k.Text.ToUpperInvariant();
                    if (u == "END" && caseDepth > 0) { caseDepth--; cur.Add(k); continue; }
                    if (caseDepth > 0) { cur.Add(k); continue; }
                    if (u == "VALUES") sawValues = true;
                    if (Starters.Contains(u))
                    {
                        bool split = cur.Count > 0;
                        var prev = cur.Count > 0 ? cur[cur.Count - 1] : null;
                        if (u == "SELECT" && prev != null && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))) split = false;
                        if (u == "SELECT" && cur.Count > 0 && cur[0].Is("INSERT") && !sawValues) split = false;
                        if (u == "SET" && cur.Count > 0 && cur[0].Is("UPDATE") && !sawSet) { split = false; sawSet = true; }
                        if (u == "IF" && prev != null && (prev.Is("TABLE") || prev.Is("PROC") || prev.Is("PROCEDURE") || prev.Is("VIEW") || prev.Is("INDEX") || prev.Is("TRIGGER"))) split = false;
                        if ((u == "INSERT" || u == "UPDATE" || u == "DELETE") && prev != null && prev.Is("ON")) split = false;
                        if (split) flush();
                        if (u == "BEGIN" || u == "END")
                        {
                            var nx = i + 1 < t.Count ? t[i + 1] : null;
                            if (u == "BEGIN" && nx != null && (nx.Is("TRAN") || nx.Is("TRANSACTION")))
                            {
                                cur.Add(k); cur.Add(nx); i++;
                                if (i + 1 < t.Count && t[i + 1].Kind == K.Word && !Starters.Contains(t[i + 1].Text.ToUpperInvariant())) { i++; }
                                flush(); continue;
                            }
                            cur.Add(k); flush(); continue;
                        }
                        if (u == "COMMIT" || u == "ROLLBACK")
                        {
                            cur.Add(k);
                            if (i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION") || t[i + 1].Is("WORK"))) i++;
                            flush(); continue;
                        }
                    }
                }
                cur.Add(k);
            }
            flush();
            return res;
        }

        static List<Tok> L(string s) { return Lex(s); }

        static string DateUnit(string part)
        {
            switch (part.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "years";
                case "month": case "mm": case "m": return "months";
                case "week": case "wk": case "ww": return "weeks";
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": return "days";
                case "hour": case "hh": return "hours";
                case "minute": case "mi": case "n": return "minutes";
                case "second": case "ss": case "s": return "seconds";
                // Parts not listed, such as quarter, fall to millis, whereas SQL Server adds three
                // months per quarter.
                default: return "millis";
            }
        }

        static bool IsDateType(string ty)
        {
            ty = ty.ToLowerInvariant();
            return ty == "datetime" || ty == "date" || ty == "datetime2" || ty == "smalldatetime" || ty == "datetimeoffset";
        }

        static List<Tok> CastTo(List<Tok> x, string ty)
        {
            ty = ty.ToLowerInvariant();
            var r = new List<Tok>();
            DateTime dt;
            if (IsDateType(ty) && x.Count == 1 && x[0].Kind == K.Str && DateTime.TryParse(x[0].Text.Trim('\''), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                x = new List<Tok> { new Tok(K.Str, "'" + dt.ToString(Tds.DateFormat) + "'") };
            // A cast to a date type only wraps the value in parentheses, so nothing is converted
            // or truncated, while SQL Server's CAST to date drops the time part.
            if (IsDateType(ty)) { r.Add(new Tok(K.LP, "(")); r.AddRange(x); r.Add(new Tok(K.RP, ")")); return r; }
            // Only the type name is used, so the length in varchar(3) does not cut the value as
            // SQL Server would. A cast to bit keeps any integer instead of turning it into 0 or 1.
            string to = ty == "int" || ty == "bigint" || ty == "bit" || ty == "smallint" || ty == "tinyint" ? "INTEGER"
                : ty == "decimal" || ty == "numeric" || ty == "money" || ty == "float" || ty == "real" ? "REAL" : "TEXT";
            r.AddRange(L("CAST("));
            r.AddRange(x);
            r.AddRange(L(" AS " + to + ")"));
            return r;
        }

        /// <summary>CAST/CONVERT/COUNT 等表达式给出的列类型（按别名）</summary>
        public static Dictionary<string, string> TypeHints(List<Tok> t)
        {
            var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < t.Count; i++)
            {
                if (t[i].Kind != K.Word || t[i + 1].Kind != K.LP) continue;
                string f = t[i].Text.ToUpperInvariant(), ty = null;
                int j = Match(t, i + 1);
                if (f == "CAST")
                {
                    for (int a = j - 1; a > i + 1; a--) if (t[a].Is("AS")) { ty = Join(t.Skip(a + 1).Take(j - a - 1).ToList()); break; }
                }
                else if (f == "CONVERT" && i + 2 < t.Count) { int c = i + 2; var sb = new List<Tok>(); while (c < j && t[c].Kind != K.Comma) sb.Add(t[c++]); ty = Join(sb); }
                else if (f == "COUNT") ty = "int";
                else if (f == "SCOPE_IDENTITY") ty = "decimal(38,0)";
                else if (f == "GETDATE" || f == "SYSDATETIME" || f == "DATEADD") ty = "datetime";
                if (ty == null) continue;
                int k = j + 1;
                if (k < t.Count && t[k].Is("AS") && k + 1 < t.Count) k++;
                if (k < t.Count && t[k].IsIdent) h[t[k].Name] = ty;
                else if (f == "SCOPE_IDENTITY" || f == "COUNT") h[Join(Rewrite(t.Skip(i).Take(j - i + 1).ToList(), null))] = ty;
            }
            // CASE WHEN … THEN CAST(x AS type) … END [AS] alias
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("CASE")) continue;
                int d = 0, end = -1;
                string ty = null;
                for (int j = i; j < t.Count; j++)
                {
                    if (t[j].Is("CASE")) d++;
                    if (t[j].Is("END") && --d == 0) { end = j; break; }
                    if (ty == null && d == 1 && t[j].Is("THEN") && j + 2 < t.Count && t[j + 1].Is("CAST") && t[j + 2].Kind == K.LP)
                    {
                        int m = Match(t, j + 2);
                        for (int a = m - 1; a > j + 2; a--) if (t[a].Is("AS")) { ty = Join(t.Skip(a + 1).Take(m - a - 1).ToList()); break; }
                    }
                }
                int k = end + 1;
                if (ty == null || end < 0 || k >= t.Count) continue;
                if (t[k].Is("AS") && k + 1 < t.Count) k++;
                if (t[k].IsIdent) h[t[k].Name] = ty;
            }
            // 外层按别名转引用：[Project1].[C1] AS [C2]
            for (int pass = 0; pass < 4; pass++)
                for (int i = 0; i + 2 < t.Count; i++)
                {
                    string ty;
                    if (t[i].IsIdent && t[i + 1].Is("AS") && t[i + 2].IsIdent && !h.ContainsKey(t[i + 2].Name) && h.TryGetValue(t[i].Name, out ty))
                        h[t[i + 2].Name] = ty;
                }
            return h;
        }

        /// <summary>TOP n 与 OFFSET/FETCH 改成 LIMIT</summary>
        static void Limits(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Is("SELECT"))
                {
                    int p = i + 1;
                    if (p < t.Count && (t[p].Is("DISTINCT") || t[p].Is("ALL"))) p++;
                    if (p >= t.Count || !t[p].Is("TOP")) continue;
                    int e = p + 1;
                    List<Tok> n;
                    if (t[e].Kind == K.LP) { int m = Match(t, e); n = t.Skip(e).Take(m - e + 1).ToList(); e = m + 1; }
                    else { n = new List<Tok> { t[e] }; e++; }
                    // PERCENT is dropped and n becomes a row count, so TOP 10 PERCENT gives 10
                    // rows, not a tenth of the rows as in SQL Server.
                    if (e < t.Count && t[e].Is("PERCENT")) e++;
                    t.RemoveRange(p, e - p);
                    int d = 0, end = t.Count;
                    for (int j = p; j < t.Count; j++)
                    {
                        if (t[j].Kind == K.LP) d++;
                        if (t[j].Kind == K.RP && --d < 0) { end = j; break; }
                    }
                    var lim = new List<Tok> { new Tok(K.Word, "LIMIT") };
                    lim.AddRange(n);
                    t.InsertRange(end, lim);
                }
                else if (t[i].Is("OFFSET") && i > 0)
                {
                    int e = i + 1;
                    List<Tok> off = Operand(t, ref e);
                    if (off == null || e >= t.Count || !(t[e].Is("ROWS") || t[e].Is("ROW"))) continue;
                    e++;
                    List<Tok> fetch = null;
                    if (e + 1 < t.Count && t[e].Is("FETCH") && (t[e + 1].Is("NEXT") || t[e + 1].Is("FIRST")))
                    {
                        int f = e + 2;
                        fetch = Operand(t, ref f);
                        e = f + 2; // ROWS ONLY
                    }
                    var rep = new List<Tok> { new Tok(K.Word, "LIMIT") };
                    if (fetch != null) rep.AddRange(fetch); else rep.Add(new Tok(K.Num, "-1"));
                    rep.Add(new Tok(K.Word, "OFFSET"));
                    rep.AddRange(off);
                    t.RemoveRange(i, Math.Min(e, t.Count) - i);
                    t.InsertRange(i, rep);
                    i += rep.Count - 1;
                }
            }
        }

        static List<Tok> Operand(List<Tok> t, ref int e)
        {
            if (e >= t.Count) return null;
            if (t[e].Kind == K.LP) { int m = Match(t, e); var r = t.Skip(e).Take(m - e + 1).ToList(); e = m + 1; return r; }
            return new List<Tok> { t[e++] };
        }

        static readonly HashSet<string> ConcatBreak = new HashSet<string>("FROM WHERE AND OR AS THEN ELSE END WHEN ON SET VALUES SELECT ORDER GROUP LIKE IN IS NOT".Split(' '));

        /// <summary>改写一条语句；isStringVar 说明哪个 @变量 是字符串（决定 + 是否是拼接）</summary>
        public static List<Tok> Rewrite(List<Tok> src, Func<string, bool> isStringVar)
        {
            var t = new List<Tok>(src);
            Limits(t);
            var o = new List<Tok>();
            bool concat = false;
            Func<Tok, bool> strish = k => k != null && (k.Kind == K.Str || (k.Kind == K.Var && isStringVar != null && isStringVar(k.Text)));
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                var nx = i + 1 < t.Count ? t[i + 1] : null;
                if ((k.Is("dbo") || (k.Kind == K.Quoted && k.Name.Equals("dbo", StringComparison.OrdinalIgnoreCase))) && nx != null && nx.IsOp(".")) { i++; continue; }
                if (k.Is("INSERT") && nx != null && !nx.Is("INTO")) { o.Add(k); o.Add(new Tok(K.Word, "INTO")); continue; }
                if (k.Is("DELETE") && nx != null && !nx.Is("FROM")) { o.Add(k); o.Add(new Tok(K.Word, "FROM")); continue; }
                if (k.Kind == K.Word && k.Is("sysobjects"))
                {
                    // The id column holds the object name here, while SQL Server's sysobjects.id
                    // is an integer object id.
                    o.AddRange(L("(SELECT name AS id, name, CASE type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'IT' END AS xtype FROM sqlite_master UNION ALL SELECT name, name, 'P' FROM __procs)"));
                    continue;
                }
                if (k.Is("syscolumns"))
                {
                    o.AddRange(L("(SELECT m.name AS id, p.name AS name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')"));
                    continue;
                }
                // changes() counts only the rows touched by the last INSERT, UPDATE or DELETE, so
                // after a SELECT it differs from @@ROWCOUNT, which SQL Server sets to the number
                // of rows returned.
                if (k.Kind == K.Var && k.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) { o.AddRange(L("changes()")); continue; }
                if (k.Kind == K.Op && k.Text == "+")
                {
                    var prev = o.Count > 0 ? o[o.Count - 1] : null;
                    if (concat || strish(prev) || strish(nx)) { o.Add(new Tok(K.Op, "||")); concat = true; continue; }
                }
                if (k.Kind == K.Comma || (k.Kind == K.Word && ConcatBreak.Contains(k.Text.ToUpperInvariant())) || (k.Kind == K.Op && "=<>!".Contains(k.Text[0]))) concat = false;
                if (k.Kind == K.Word && nx != null && nx.Kind == K.LP)
                {
                    var f = k.Text.ToUpperInvariant();
                    if (!Special.Contains(f)) { o.Add(k); continue; }
                    int j = Match(t, i + 1);
                    var args = SplitArgs(t, i + 2, j).Select(a => Rewrite(a, isStringVar)).ToList();
                    List<Tok> rep = null;
                    switch (f)
                    {
                        case "GETDATE": case "SYSDATETIME": rep = L("strftime('%Y-%m-%d %H:%M:%f','now','localtime')"); break;
                        case "ISNULL": rep = Call("ifnull", args); break;
                        // SQLite's length counts trailing spaces, which SQL Server's LEN leaves
                        // out.
                        case "LEN": rep = Call("length", args); break;
                        case "SUBSTRING": rep = Call("substr", args); break;
                        // Only the first two arguments are kept, so CHARINDEX's optional start
                        // position is ignored.
                        case "CHARINDEX": rep = Call("instr", new List<List<Tok>> { args[1], args[0] }); break;
                        case "LEFT": rep = Call("substr", new List<List<Tok>> { args[0], L("1"), args[1] }); break;
                        case "SCOPE_IDENTITY": rep = L("last_insert_rowid()"); break;
                        // SERVERPROPERTY gives 3 whatever property is asked for, unlike SQL
                        // Server.
                        case "SERVERPROPERTY": rep = L("3"); break;
                        case "OBJECT_ID":
                            {
                                var name = args[0].Count == 1 && args[0][0].Kind == K.Str ? args[0][0].Text.Trim('\'').Replace("[", "").Replace("]", "") : null;
                                if (name == null) break;
                                if (name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) name = name.Substring(4);
                                // OBJECT_ID gives the object's name or NULL here instead of SQL
                                // Server's integer id. A non-literal argument leaves the call
                                // unrewritten.
                                rep = L("(SELECT name FROM (SELECT name FROM sqlite_master UNION ALL SELECT name FROM __procs) WHERE name = '" + name.Replace("'", "''") + "')");
                                break;
                            }
                        case "DATEADD":
                            {
                                var unit = DateUnit(args[0][0].Name);
                                rep = L("strftime('%Y-%m-%d %H:%M:%f',");
                                rep.AddRange(args[2]);
                                rep.AddRange(L(",("));
                                rep.AddRange(args[1]);
                                rep.AddRange(unit == "weeks" ? L(")*7 || ' days')") : L(") || ' " + unit + "')"));
                                break;
                            }
                        case "CAST":
                            {
                                var a = t.Skip(i + 2).Take(j - i - 2).ToList();
                                int asAt = -1;
                                int d = 0;
                                for (int q = 0; q < a.Count; q++) { if (a[q].Kind == K.LP) d++; if (a[q].Kind == K.RP) d--; if (d == 0 && a[q].Is("AS")) asAt = q; }
                                if (asAt < 0) break;
                                rep = CastTo(Rewrite(a.Take(asAt).ToList(), isStringVar), a[asAt + 1].Text);
                                break;
                            }
                        case "CONVERT":
                            {
                                string ty = args[0][0].Text;
                                if (args.Count < 3) { rep = CastTo(args[1], ty); break; }
                                string style = args[2][0].Text, fmt = null;
                                switch (style)
                                {
                                    case "8": case "24": case "108": fmt = "%H:%M:%S"; break;
                                    case "20": case "120": fmt = "%Y-%m-%d %H:%M:%S"; break;
                                    case "23": fmt = "%Y-%m-%d"; break;
                                    case "112": fmt = "%Y%m%d"; break;
                                }
                                // Styles other than the ones listed above, and any style when
                                // converting to a date type, are ignored and act as a plain cast.
                                if (fmt == null || IsDateType(ty)) { rep = CastTo(args[1], ty); break; }
                                rep = L("strftime('" + fmt + "',");
                                rep.AddRange(args[1]); rep.Add(new Tok(K.RP, ")"));
                                break;
                            }
                    }
                    if (rep != null) { o.AddRange(rep); i = j; continue; }
                }
                o.Add(k);
            }
            return o;
        }

        static readonly HashSet<string> Special = new HashSet<string>("GETDATE SYSDATETIME ISNULL LEN SUBSTRING CHARINDEX LEFT SCOPE_IDENTITY SERVERPROPERTY OBJECT_ID DATEADD CAST CONVERT".Split(' '));

        static List<Tok> Call(string name, List<List<Tok>> args)
        {
            var r = new List<Tok> { new Tok(K.Word, name), new Tok(K.LP, "(") };
            for (int i = 0; i < args.Count; i++)
            {
                if (i > 0) r.Add(new Tok(K.Comma, ","));
                r.AddRange(args[i]);
            }
            r.Add(new Tok(K.RP, ")"));
            return r;
        }

        /// <summary>T-SQL 声明的类型 → 结果列类型；不认识返回 null</summary>
        public static Column TypeOf(string decl)
        {
            if (string.IsNullOrEmpty(decl)) return null;
            var d = decl.Trim().ToLowerInvariant();
            int p = d.IndexOf('(');
            string name = (p < 0 ? d : d.Substring(0, p)).Trim(), args = p < 0 ? "" : d.Substring(p + 1).TrimEnd(')', ' ');
            var c = new Column();
            switch (name)
            {
                case "int": c.Type = ColType.Int; break;
                case "bigint": c.Type = ColType.BigInt; break;
                case "smallint": c.Type = ColType.SmallInt; break;
                case "tinyint": c.Type = ColType.TinyInt; break;
                case "bit": c.Type = ColType.Bit; break;
                case "float": case "real": c.Type = ColType.Float; break;
                case "money": c.Type = ColType.Decimal; c.Precision = 19; c.Scale = 4; break;
                case "smallmoney": c.Type = ColType.Decimal; c.Precision = 10; c.Scale = 4; break;
                case "decimal": case "numeric":
                    {
                        c.Type = ColType.Decimal;
                        var ps = args.Split(',');
                        byte v;
                        c.Precision = byte.TryParse(ps[0].Trim(), out v) ? v : (byte)18;
                        c.Scale = ps.Length > 1 && byte.TryParse(ps[1].Trim(), out v) ? v : (byte)0;
                        break;
                    }
                // date and smalldatetime are reported as datetime, and datetimeoffset is not
                // listed so it gives null, unlike SQL Server, which keeps each as its own type.
                case "datetime": case "date": case "datetime2": case "smalldatetime": c.Type = ColType.DateTime; break;
                // uniqueidentifier, xml and non-Unicode char and varchar are all reported as
                // nvarchar, and timestamp or rowversion as varbinary, which is not how SQL Server
                // types these columns.
                case "nvarchar": case "varchar": case "char": case "nchar": case "text": case "ntext": case "uniqueidentifier": case "xml": case "sysname":
                    c.Type = ColType.NVarChar; c.Max = name == "text" || name == "ntext" || name == "xml" || args == "max" || args == "2147483647"; break;
                case "varbinary": case "binary": case "image": case "timestamp": case "rowversion":
                    c.Type = ColType.VarBinary; c.Max = name == "image" || args == "max" || args == "2147483647"; break;
                default: return null;
            }
            return c;
        }
    }
}
