// Stands in for Microsoft SQL Server: runs T-SQL statements (batches, procedures, variables,
// transactions) on a SQLite file per database through Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace SqlServerStandIn
{
    class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string msg) : base(msg) { Number = number; }
    }

    /// <summary>一条语句的结果：结果集、影响行数或事务变化</summary>
    class Result
    {
        public List<Column> Cols;
        public List<object[]> Rows;
        public long Count = -1;
        public int CurCmd;
        public int Env;   // 8 begin, 9 commit, 10 rollback
    }

    /// <summary>一个数据库（SQLite 文件）的连接</summary>
    class Db : IDisposable
    {
        static DbProviderFactory _factory;
        static DbProviderFactory Factory
        {
            get
            {
                if (_factory == null)
                {
                    // Mono 的 GAC 里的 Mono.Data.Sqlite
                    var t = Type.GetType("Mono.Data.Sqlite.SqliteFactory, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
                    _factory = (DbProviderFactory)t.GetField("Instance").GetValue(null);
                }
                return _factory;
            }
        }

        static readonly HashSet<string> Prepared = new HashSet<string>();
        public readonly DbConnection Conn;
        public readonly string Name;
        public int TxDepth;

        public Db(string folder, string name)
        {
            Name = name;
            Conn = Factory.CreateConnection();
            Conn.ConnectionString = "Data Source=" + Path.Combine(folder, name + ".db") + ";Version=3;Pooling=False;Journal Mode=WAL;Default Timeout=20";
            Conn.Open();
            NonQuery("PRAGMA busy_timeout=20000");
            lock (Prepared)
                if (Prepared.Add(Conn.ConnectionString))
                {
                    NonQuery("CREATE TABLE IF NOT EXISTS __procs (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)");
                }
        }

        public int NonQuery(string sql, Dictionary<string, object> ps = null)
        {
            using (var c = Command(sql, ps)) return c.ExecuteNonQuery();
        }

        public DbCommand Command(string sql, Dictionary<string, object> ps)
        {
            var c = Conn.CreateCommand();
            c.CommandText = sql;
            if (ps != null)
                foreach (var kv in ps)
                {
                    var p = c.CreateParameter();
                    p.ParameterName = kv.Key;
                    p.Value = Bind(kv.Value);
                    c.Parameters.Add(p);
                }
            return c;
        }

        /// <summary>值在 SQLite 里的存法：日期为文本，decimal 为 double</summary>
        static object Bind(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString(Tds.DateFormat);
            // A decimal is stored as a double, so digits past double precision are lost, unlike
            // SQL Server's exact decimal type.
            if (v is decimal) return (double)(decimal)v;
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is float) return (double)(float)v;
            if (v is int || v is short || v is byte) return Convert.ToInt64(v);
            return v;
        }

        public void Dispose()
        {
            try { if (TxDepth > 0) NonQuery("ROLLBACK"); } catch { }
            Conn.Dispose();
        }
    }

    /// <summary>执行 T-SQL</summary>
    class Executor
    {
        readonly Db _db;
        public Executor(Db db) { _db = db; }

        static Dictionary<string, object> Scope(Dictionary<string, object> vars)
        {
            return vars == null ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, object>(vars, StringComparer.OrdinalIgnoreCase);
        }

        public List<Result> Run(string sql, Dictionary<string, object> vars)
        {
            var results = new List<Result>();
            var scope = Scope(vars);
            foreach (var s in TSql.Split(TSql.Lex(sql))) Exec(s, scope, results);
            return results;
        }

        static bool IsMarker(List<Tok> s, string w) { return s.Count == 1 && s[0].Is(w); }

        static bool IsStringVar(Dictionary<string, object> vars, string name)
        {
            object v;
            return vars.TryGetValue(name, out v) && v is string;
        }

        object Scalar(List<Tok> expr, Dictionary<string, object> vars)
        {
            var q = new List<Tok> { new Tok(K.Word, "SELECT") };
            q.AddRange(expr);
            var r = Query(q, vars);
            return r.Rows != null && r.Rows.Count > 0 ? r.Rows[0][0] : null;
        }

        void Exec(List<Tok> s, Dictionary<string, object> vars, List<Result> results)
        {
            var f = s[0];
            // PRINT and USE do nothing here, while SQL Server sends PRINT text to the client and
            // switches database on USE.
            if (IsMarker(s, "BEGIN") || IsMarker(s, "END") || f.Is("PRINT") || f.Is("USE") || f.Is("GO")) return;
            // Every SET statement is skipped, including SET @var = value, which in SQL Server
            // assigns the variable.
            if (f.Is("SET")) return; // SET NOCOUNT ON 之类的会话选项
            if (f.Is("BEGIN") && s.Count > 1) { results.Add(Tx(8)); return; }
            if (f.Is("COMMIT")) { results.Add(Tx(9)); return; }
            if (f.Is("ROLLBACK")) { results.Add(Tx(10)); return; }
            if (f.Is("EXEC") || f.Is("EXECUTE")) { ExecCall(s, vars, results); return; }
            if (f.Is("CREATE") && s.Count > 2 && (s[1].Is("PROC") || s[1].Is("PROCEDURE"))) { CreateProc(s); results.Add(new Result { Count = -1 }); return; }
            if (f.Is("CREATE") && s.Count > 2 && s[1].Is("TABLE")) { CreateTable(s); results.Add(new Result { Count = -1 }); return; }
            if (f.Is("CREATE")) s = s.Where(t => !t.Is("CLUSTERED") && !t.Is("NONCLUSTERED")).ToList();
            results.Add(Query(s, vars));
        }

        /// <summary>
        /// A plain ROLLBACK matches SQL Server by undoing everything and zeroing the depth, but a
        /// named savepoint is not honoured. A COMMIT or ROLLBACK with no open transaction is
        /// ignored here, where SQL Server raises errors 3902 and 3903.
        /// </summary>
        public Result Tx(int env)
        {
            if (env == 8) { if (_db.TxDepth++ == 0) _db.NonQuery("BEGIN"); }
            else if (env == 9) { if (_db.TxDepth > 0 && --_db.TxDepth == 0) _db.NonQuery("COMMIT"); }
            else { if (_db.TxDepth > 0) _db.NonQuery("ROLLBACK"); _db.TxDepth = 0; }
            return new Result { Env = env };
        }

        void ExecCall(List<Tok> s, Dictionary<string, object> vars, List<Result> results)
        {
            int i = 1;
            string name = s[i].Name;
            while (i + 2 < s.Count && s[i + 1].IsOp(".")) { i += 2; name = s[i].Name; }
            var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var pos = new List<object>();
            foreach (var a in TSql.SplitArgs(s, i + 1, s.Count))
            {
                // OUTPUT markers are dropped, so a value the procedure sets never comes back to
                // the caller's variable as it would in SQL Server.
                var arg = a.Where(t => !t.Is("OUTPUT") && !t.Is("OUT")).ToList();
                if (arg.Count == 0) continue;
                if (arg.Count > 2 && arg[0].Kind == K.Var && arg[1].IsOp("=")) named[arg[0].Text] = Scalar(arg.Skip(2).ToList(), vars);
                else pos.Add(Scalar(arg, vars));
            }
            CallProc(name, named, pos, results);
        }

        public void CallProc(string name, Dictionary<string, object> named, List<object> pos, List<Result> results)
        {
            string text;
            using (var c = _db.Command("SELECT body FROM __procs WHERE name = @n", new Dictionary<string, object> { { "@n", name } }))
                text = c.ExecuteScalar() as string;
            if (text == null) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            var t = TSql.Lex(text);
            int i = 2;
            while (i + 2 < t.Count && t[i + 1].IsOp(".")) i += 2;
            i++;
            if (i < t.Count && t[i].Kind == K.LP) i++;
            var scope = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            while (i < t.Count && t[i].Kind == K.Var)
            {
                string p = t[i++].Text;
                List<Tok> def = null;
                int d = 0;
                while (i < t.Count && !(d == 0 && (t[i].Kind == K.Comma || t[i].Is("AS") || t[i].Kind == K.RP)))
                {
                    if (t[i].Kind == K.LP) d++;
                    if (t[i].Kind == K.RP) d--;
                    if (d == 0 && t[i].IsOp("=")) { def = new List<Tok>(); i++; continue; }
                    if (def != null && !t[i].Is("OUTPUT") && !t[i].Is("OUT")) def.Add(t[i]);
                    i++;
                }
                object v;
                // Extra positional arguments, and named arguments that match no parameter, are
                // ignored here, while SQL Server rejects the call with errors 8144 and 8145.
                if (named.TryGetValue(p, out v)) scope[p] = v;
                else if (n < pos.Count) scope[p] = pos[n];
                else if (def != null) scope[p] = Scalar(def, scope);
                else throw new SqlError(201, "Procedure or function '" + name + "' expects parameter '" + p + "', which was not supplied.");
                n++;
                if (i < t.Count && t[i].Kind == K.Comma) i++;
            }
            while (i < t.Count && !t[i].Is("AS")) i++;
            foreach (var st in TSql.Split(t.Skip(i + 1).ToList())) Exec(st, scope, results);
        }

        void CreateProc(List<Tok> s)
        {
            int i = 2;
            while (i + 2 < s.Count && s[i + 1].IsOp(".")) i += 2;
            // INSERT OR REPLACE lets CREATE PROCEDURE overwrite one that exists, where SQL Server
            // fails with error 2714.
            _db.NonQuery("INSERT OR REPLACE INTO __procs (name, body) VALUES (@n, @b)",
                new Dictionary<string, object> { { "@n", s[i].Name }, { "@b", TSql.Join(s) } });
        }

        /// <summary>CREATE TABLE：IDENTITY 列由触发器填 rowid，保留声明的类型</summary>
        void CreateTable(List<Tok> s)
        {
            int lp = s.FindIndex(t => t.Kind == K.LP);
            int rp = TSql.Match(s, lp);
            var head = TSql.Rewrite(s.Take(lp).ToList(), null);
            string table = head[head.Count - 1].Name;
            var defs = new List<List<Tok>>();
            string identity = null;
            foreach (var col in TSql.SplitArgs(s, lp + 1, rp))
            {
                var c = new List<Tok>();
                bool isIdentity = col.Any(t => t.Is("IDENTITY"));
                if (isIdentity) identity = col[0].Name;
                for (int i = 0; i < col.Count; i++)
                {
                    var t = col[i];
                    if (t.Is("CLUSTERED") || t.Is("NONCLUSTERED")) continue;
                    // The seed and increment inside IDENTITY(...) are skipped, so numbering
                    // follows SQLite's rowid whatever seed SQL Server would start from.
                    if (t.Is("IDENTITY")) { if (i + 1 < col.Count && col[i + 1].Kind == K.LP) i = TSql.Match(col, i + 1); continue; }
                    if (isIdentity && t.Is("NOT") && i + 1 < col.Count && col[i + 1].Is("NULL")) { i++; continue; }
                    if (t.Is("WITH") && i + 1 < col.Count && col[i + 1].Kind == K.LP) { i = TSql.Match(col, i + 1); continue; }
                    if (t.Is("max") && i > 0 && col[i - 1].Kind == K.LP) { c.Add(new Tok(K.Num, "2147483647")); continue; }
                    if (t.Is("DEFAULT") && i + 2 < col.Count && col[i + 1].Kind == K.Word && col[i + 2].Kind == K.LP)
                    {
                        int e = TSql.Match(col, i + 2);
                        c.Add(t); c.Add(new Tok(K.LP, "("));
                        c.AddRange(col.Skip(i + 1).Take(e - i));
                        c.Add(new Tok(K.RP, ")"));
                        i = e; continue;
                    }
                    c.Add(t);
                }
                defs.Add(TSql.Rewrite(c, null));
            }
            var sql = TSql.Join(head) + " (" + string.Join(", ", defs.Select(TSql.Join)) + ")";
            _db.NonQuery(sql);
            // The trigger fills the column only when it is NULL, so an explicit value is kept
            // where SQL Server refuses it without IDENTITY_INSERT ON. The rowid of a deleted last
            // row can also be handed out again, which a SQL Server identity does not do.
            if (identity != null)
                _db.NonQuery(string.Format("CREATE TRIGGER [{0}__identity] AFTER INSERT ON [{0}] FOR EACH ROW WHEN NEW.[{1}] IS NULL BEGIN UPDATE [{0}] SET [{1}] = NEW.rowid WHERE rowid = NEW.rowid; END", table, identity));
        }

        static int CurCmd(List<Tok> s)
        {
            var f = s[0].Text.ToUpperInvariant();
            return f == "SELECT" ? 0xC1 : f == "INSERT" ? 0xC3 : f == "DELETE" ? 0xC4 : f == "UPDATE" ? 0xC5 : 0;
        }

        Result Query(List<Tok> s, Dictionary<string, object> vars)
        {
            var rw = TSql.Rewrite(s, n => IsStringVar(vars, n));
            var hints = TSql.TypeHints(s);
            var sql = TSql.Join(rw);
            var ps = new Dictionary<string, object>();
            foreach (var t in rw)
            {
                if (t.Kind != K.Var || ps.ContainsKey(t.Text)) continue;
                object v;
                if (!vars.TryGetValue(t.Text, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + t.Text + "\".");
                ps[t.Text] = v;
            }
            var res = new Result { CurCmd = CurCmd(s) };
            try
            {
                using (var c = _db.Command(sql, ps))
                using (var r = c.ExecuteReader())
                {
                    if (r.FieldCount > 0)
                    {
                        var cols = new List<Column>();
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            string name = r.GetName(i), hint;
                            var col = TSql.TypeOf(r.GetDataTypeName(i));
                            if (col == null && hints.TryGetValue(name, out hint)) col = TSql.TypeOf(hint);
                            if (col != null) col.Name = name;
                            cols.Add(col ?? new Column { Name = name, Type = (ColType)(-1) });
                        }
                        var rows = new List<object[]>();
                        while (r.Read())
                        {
                            var row = new object[cols.Count];
                            for (int i = 0; i < cols.Count; i++)
                            {
                                object v;
                                try { v = r.GetValue(i); }
                                catch (FormatException) { v = r.GetString(i); }
                                row[i] = v is DBNull ? null : v;
                            }
                            rows.Add(row);
                        }
                        for (int i = 0; i < cols.Count; i++)
                        {
                            var col = cols[i];
                            if ((int)col.Type == -1) Infer(col, rows, i);
                            if (col.Type == ColType.NVarChar && rows.Any(w => w[i] is string && ((string)w[i]).Length > 4000)) col.Max = true;
                            if (col.Type == ColType.VarBinary && rows.Any(w => w[i] is byte[] && ((byte[])w[i]).Length > 8000)) col.Max = true;
                        }
                        res.Cols = cols; res.Rows = rows; res.Count = rows.Count;
                    }
                    else res.Count = r.RecordsAffected < 0 ? -1 : r.RecordsAffected;
                }
            }
            catch (Exception e) when (!(e is SqlError))
            {
                var m = e.Message;
                Console.Error.WriteLine("[{0}] {1}\n  T-SQL: {2}\n  SQLite: {3}", _db.Name, m, TSql.Join(s), sql);
                // Only four SQLite messages map to SQL Server numbers (208, 207, 2627, 515);
                // anything else becomes 50000, and the text keeps SQLite's wording, not SQL
                // Server's.
                int num = m.Contains("no such table") ? 208 : m.Contains("no such column") ? 207 : m.Contains("UNIQUE") ? 2627 : m.Contains("NOT NULL") ? 515 : 50000;
                throw new SqlError(num, m);
            }
            return res;
        }

        static void Infer(Column col, List<object[]> rows, int i)
        {
            var v = rows.Select(w => w[i]).FirstOrDefault(x => x != null);
            if (rows.Any(w => w[i] is double) && rows.All(w => w[i] == null || w[i] is double || w[i] is long))
            {
                // 无声明类型的实数（SUM、ISNULL 等）按 decimal 回答：本库的小数列都是 decimal
                col.Type = ColType.Decimal; col.Precision = 38;
                col.Scale = (byte)Math.Min(10, Math.Max(2, rows.Where(w => w[i] is double).Select(w => { var x = ((double)w[i]).ToString("R", System.Globalization.CultureInfo.InvariantCulture); int p = x.IndexOf('.'); return x.Contains("E") ? 10 : p < 0 ? 0 : x.Length - p - 1; }).Max()));
                return;
            }
            col.Type = ColType.NVarChar;
            if (v is long || v is int || v is short || v is byte)
                col.Type = rows.All(w => w[i] == null || (Convert.ToInt64(w[i]) >= int.MinValue && Convert.ToInt64(w[i]) <= int.MaxValue)) ? ColType.Int : ColType.BigInt;
            else if (v is double || v is float) col.Type = ColType.Float;
            else if (v is decimal) { col.Type = ColType.Decimal; col.Precision = 38; col.Scale = 6; }
            else if (v is DateTime) col.Type = ColType.DateTime;
            else if (v is bool) col.Type = ColType.Bit;
            else if (v is byte[]) col.Type = ColType.VarBinary;
        }
    }
}
