// Stands in for Microsoft SQL Server: a TDS 7.4 server on 127.0.0.1 that keeps each database in a
// SQLite file. Usage: mono SqlServer.exe [--port 1433] [--data folder] [--script DBNAME=file.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    class Program
    {
        public static string DataFolder = "data";

        static int Main(string[] args)
        {
            int port = 1433;
            var scripts = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": DataFolder = args[i + 1]; break;
                    case "--script":
                        {
                            int eq = args[i + 1].IndexOf('=');
                            scripts.Add(new KeyValuePair<string, string>(args[i + 1].Substring(0, eq), args[i + 1].Substring(eq + 1)));
                            break;
                        }
                }
            }
            Directory.CreateDirectory(DataFolder);
            foreach (var s in scripts) LoadScript(s.Key, s.Value);

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, data in {1}", port, Path.GetFullPath(DataFolder));
            while (true)
            {
                var client = listener.AcceptTcpClient();
                var th = new Thread(() => new Session(client).Run()) { IsBackground = true };
                th.Start();
            }
        }

        /// <summary>在一个新建的库里执行脚本（GO 分批）</summary>
        static void LoadScript(string db, string file)
        {
            if (!File.Exists(file)) { Console.Error.WriteLine("script not found: {0}", file); return; }
            foreach (var f in new[] { "", "-wal", "-shm" })
                if (File.Exists(Path.Combine(DataFolder, db + ".db" + f))) File.Delete(Path.Combine(DataFolder, db + ".db" + f));
            int errors = 0;
            using (var d = new Db(DataFolder, db))
            {
                var ex = new Executor(d);
                foreach (var batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0) continue;
                    try { ex.Run(batch, null); }
                    catch (SqlError e) { errors++; Console.Error.WriteLine("{0}: {1}", file, e.Message); }
                }
            }
            Console.WriteLine("{0}: loaded {1} ({2} errors)", db, file, errors);
        }
    }

    /// <summary>一个客户端连接</summary>
    class Session
    {
        readonly TcpClient _client;
        TdsStream _ts;
        Db _db;
        Executor _ex;
        long _txId;

        public Session(TcpClient c) { _client = c; }

        public void Run()
        {
            try
            {
                _client.NoDelay = true;
                _ts = new TdsStream(_client.GetStream());
                while (true)
                {
                    byte type;
                    var msg = _ts.ReadMessage(out type);
                    // A connection reset only rolls back an open transaction here, while SQL
                    // Server also resets the rest of the session state.
                    if (_ts.ResetConnection && _db != null && _db.TxDepth > 0) _ex.Tx(10);
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(msg); break;
                        case 0x01: Batch(msg); break;
                        case 0x03: Rpc(msg); break;
                        case 0x0E: TxManager(msg); break;
                        // Attention gets an immediate DONE with the attention flag, but nothing is
                        // cancelled, since each request is fully handled before the next message
                        // is read.
                        case 0x06:
                            {
                                var w = new TokenWriter();
                                w.Done(0xFD, 0x20, 0, 0);
                                _ts.WriteMessage(0x04, w.Ms.ToArray());
                                break;
                            }
                        default: throw new NotSupportedException("TDS message type " + type);
                    }
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine("session: " + e); }
            finally
            {
                if (_db != null) _db.Dispose();
                _client.Close();
            }
        }

        /// <summary>
        /// The prelogin reply reports encryption as not supported, so the exchange stays
        /// unencrypted, whereas a real SQL Server can negotiate TLS at this step.
        /// </summary>
        void PreLogin()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS
            var opts = new[] { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var ms = new MemoryStream();
            int off = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++)
            {
                ms.WriteByte((byte)i);
                ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off);
                ms.WriteByte(0); ms.WriteByte((byte)opts[i].Length);
                off += opts[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (var o in opts) ms.Write(o, 0, o.Length);
            _ts.WriteMessage(0x04, ms.ToArray());
        }

        /// <summary>
        /// Any login is accepted: the user name and password in the LOGIN7 record are never read,
        /// while SQL Server checks them before sending LOGINACK.
        /// </summary>
        void Login(byte[] m)
        {
            int packetSize = BitConverter.ToInt32(m, 8);
            Func<int, string> str = at =>
            {
                int o = BitConverter.ToUInt16(m, at), n = BitConverter.ToUInt16(m, at + 2);
                return Encoding.Unicode.GetString(m, o, n * 2);
            };
            string database = str(68);
            // An empty database name falls back to master here, where SQL Server would use the
            // login's default database.
            if (string.IsNullOrEmpty(database)) database = "master";
            var w = new TokenWriter();
            try
            {
                _db = new Db(Program.DataFolder, database);
                _ex = new Executor(_db);
            }
            catch (Exception e)
            {
                w.Message(true, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. " + e.Message, "");
                w.Done(0xFD, 0x02, 0, 0);
                _ts.WriteMessage(0x04, w.Ms.ToArray());
                return;
            }
            w.EnvChange(1, database, "master");
            w.Message(false, 5701, 0, "Changed database context to '" + database + "'.", "");
            w.EnvChangeBytes(7, TokenWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.LoginAck("Microsoft SQL Server");
            if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(0xFD, 0, 0, 0);
            _ts.WriteMessage(0x04, w.Ms.ToArray());
            _ts.PacketSize = packetSize;
        }

        byte[] TxDescriptor(long id) { return BitConverter.GetBytes(id); }

        void WriteResults(TokenWriter w, List<Result> results, byte doneToken)
        {
            foreach (var r in results)
            {
                if (r.Env == 8) { _txId++; w.EnvChangeBytes(8, TxDescriptor(_txId), new byte[0]); continue; }
                if (r.Env == 9 || r.Env == 10) { w.EnvChangeBytes(r.Env, new byte[0], TxDescriptor(_txId)); continue; }
                if (r.Cols != null)
                {
                    w.ColMetadata(r.Cols);
                    foreach (var row in r.Rows) w.Row(r.Cols, row);
                }
                w.Done(doneToken, 0x01 | (r.Count >= 0 ? 0x10 : 0), r.CurCmd, Math.Max(0, r.Count));
            }
        }

        void Fail(TokenWriter w, Exception e, byte doneToken)
        {
            var se = e as SqlError;
            w.Message(true, se != null ? se.Number : 50000, 16, e.Message, "");
            w.Done(doneToken, 0x02, 0, 0);
        }

        void Batch(byte[] m)
        {
            var r = new TdsReader(m);
            r.SkipAllHeaders();
            var sql = Encoding.Unicode.GetString(m, r.Pos, m.Length - r.Pos);
            var w = new TokenWriter();
            var results = new List<Result>();
            try
            {
                results = _ex.Run(sql, null);
                WriteResults(w, results, 0xFD);
                if (results.Count == 0) w.Done(0xFD, 0, 0, 0);
                w.ClearLastMore();
            }
            catch (Exception e)
            {
                WriteResults(w, results, 0xFD);
                Fail(w, e, 0xFD);
            }
            _ts.WriteMessage(0x04, w.Ms.ToArray());
        }

        void Rpc(byte[] m)
        {
            var r = new TdsReader(m);
            r.SkipAllHeaders();
            var w = new TokenWriter();
            while (!r.Eof)
            {
                string proc;
                int nameLen = r.U16();
                if (nameLen == 0xFFFF)
                {
                    int id = r.U16();
                    // Of the numbered procedure ids only 10 gets a name, while SQL Server also
                    // accepts others such as sp_prepare and sp_execute, which here become a name
                    // of the form #id.
                    proc = id == 10 ? "sp_executesql" : "#" + id;
                }
                else proc = r.UStr(nameLen);
                r.U16(); // option flags
                var ps = new List<KeyValuePair<string, object>>();
                while (!r.Eof && r.B[r.Pos] != 0x80 && r.B[r.Pos] != 0xFF && r.B[r.Pos] != 0xFE)
                {
                    string name = r.UStr(r.U8());
                    // Parameter status is skipped, so OUTPUT parameters are never sent back,
                    // unlike SQL Server, which returns them as RETURNVALUE tokens.
                    r.U8(); // status
                    ps.Add(new KeyValuePair<string, object>(name, r.TypedValue()));
                }
                var results = new List<Result>();
                try
                {
                    if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        var vars = ps.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                        results = _ex.Run((string)ps[0].Value, vars);
                    }
                    else
                    {
                        var named = ps.Where(p => p.Key.Length > 0).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                        var pos = ps.Where(p => p.Key.Length == 0).Select(p => p.Value).ToList();
                        _ex.CallProc(proc, named, pos, results);
                    }
                    WriteResults(w, results, 0xFF);
                    // The return status is always 0 here, where SQL Server sends the value from
                    // the procedure's RETURN.
                    w.ReturnStatus(0);
                    w.Done(0xFE, r.Eof ? 0 : 1, 0, 0);
                }
                catch (Exception e)
                {
                    WriteResults(w, results, 0xFF);
                    Fail(w, e, 0xFE);
                }
                if (!r.Eof) r.U8(); // batch separator
            }
            _ts.WriteMessage(0x04, w.Ms.ToArray());
        }

        void TxManager(byte[] m)
        {
            var r = new TdsReader(m);
            r.SkipAllHeaders();
            int type = r.U16();
            var w = new TokenWriter();
            try
            {
                var results = new List<Result>();
                if (type == 5) results.Add(_ex.Tx(8));
                else if (type == 7) results.Add(_ex.Tx(9));
                else if (type == 8) results.Add(_ex.Tx(10));
                WriteResults(w, results, 0xFD);
                w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception e) { Fail(w, e, 0xFD); }
            _ts.WriteMessage(0x04, w.Ms.ToArray());
        }
    }
}
