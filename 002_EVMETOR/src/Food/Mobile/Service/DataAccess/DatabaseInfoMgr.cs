/*
 * Keeps an in-memory map from merchant number to database connection record, loaded from a
 * Base64-decoded, deserialized file under the common application data folder, plus a general keyed
 * object cache. The singleton is built on first access to Manager; its constructor makes sure the
 * folder and file exist, watches the file's last-write time and loads it once. Each later write
 * triggers a full reload, so Get and GetAll see the new set. One lock object guards singleton
 * creation, reloads, the merchant map and the object cache. DatabaseInfo wraps one record and
 * builds SQL Server contexts from its connection string.
 */
using Newtonsoft.Json;
using EVMETOR.Core.Data.Flying;
using EVMETOR.Core.Data.Flying.Drivers.SqlServer;
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Mobile.Middleware;
using EVMETOR.Food.Mobile.Middleware.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace EVMETOR.Food.Mobile.Service.DataAccess
{
    /// <summary>
    /// 数据库文件注册信息管理
    /// </summary>
    public class DatabaseInfoMgr
    {
        /// <summary>
        /// 监控状态文件线程
        /// </summary>
        private System.Threading.Thread _thread;

        /// <summary>
        /// Raises watcher_Changed on every write to the registration file; disposed by StopWatch.
        /// </summary>
        private FileSystemWatcher _watcher;

        static DatabaseInfoMgr _instance = null;

        /// <summary>
        /// Shared by the singleton check and by every read or write of both dictionaries, so a
        /// reload never interleaves with Get or the cache methods.
        /// </summary>
        static object LOCK_ITEM = new object();
        /// <summary>
        /// 数据库数据库配置注册文件路径
        /// </summary>
        string localPath = "";

        /// <summary>
        /// 数据库异常事件
        /// </summary>
        public static DataBaseCallEventHandle CallEvent;

        /// <summary>
        /// 获取数据库配置管理实例
        /// </summary>
        public static DatabaseInfoMgr Manager
        {
            // The outer null check skips locking once the instance exists; the inner check stops
            // two threads that both passed the first check from each building an instance.
            get
            {
                if (_instance == null)
                {
                    lock (LOCK_ITEM)
                    {
                        if (_instance == null)
                        {
                            _instance = new DatabaseInfoMgr();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Keyed by DatabaseInfo.Key, which callers look up with a merchant number; its contents
        /// are replaced on every successful reload.
        /// </summary>
        Dictionary<string, DatabaseInfo> _cacheDict;

        /// <summary>
        /// General object cache used by DishDataAccess; reloads and Clear never touch it.
        /// </summary>
        Dictionary<string, object> _cacheItems = new Dictionary<string, object>();

        private DatabaseInfoMgr()
        {
            _cacheDict = new Dictionary<string, DatabaseInfo>();
            string comPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "issmst6");
            Logger.Info("开始检测文件路径:" + comPath);
            // Failures creating the folder or file are only logged; watcher setup and the first
            // load still run, and the load then reports a missing file.
            try
            {
                if (!Directory.Exists(comPath))
                {
                    Directory.CreateDirectory(comPath);
                }
                localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "issmst6\\EvmeTor.Food.bin");
                if (!File.Exists(localPath))
                {
                    // Opening with OpenOrCreate and closing at once leaves a zero-length file,
                    // which ReadConfig treats as a read failure, so the map starts empty.
                    using (FileStream file = new FileStream(localPath, FileMode.OpenOrCreate))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
            Logger.Info("开始文件监控初始化：" + localPath);
            _watcher = new FileSystemWatcher();
            _watcher.Path = comPath;
            _watcher.Filter = Path.GetFileName(localPath);
            // Only last-write changes raise Changed; a single save can raise several events, each
            // causing a full reload.
            _watcher.NotifyFilter = NotifyFilters.LastWrite;
            _watcher.Changed += new FileSystemEventHandler(watcher_Changed);
            _watcher.EnableRaisingEvents = true;
            Logger.Info("文件监控初始化完成");

            // The constructor runs inside the lock taken by Manager, and InitDatabaseInfos takes
            // the same lock again; Monitor locks are reentrant on the same thread, so this does
            // not block.
            InitDatabaseInfos();
        }

        /// <summary>
        /// After this no reload happens; the map keeps whatever it last held.
        /// </summary>
        public void StopWatch()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
            }
        }

        /// <summary>
        /// Runs on a watcher thread; the lock inside InitDatabaseInfos keeps it from running at the
        /// same time as Get or GetAll.
        /// </summary>
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            InitDatabaseInfos();
        }

        private void InitDatabaseInfos()
        {
            lock (LOCK_ITEM)
            {
                string errorMessage = "";
                // With no file, subscribers to CallEvent get the message and the current map is
                // left as it is.
                if (!File.Exists(localPath))
                {
                    errorMessage = "请先安装云途在线助手！";
                    Logger.Error(errorMessage);
                    if (CallEvent != null)
                        CallEvent(errorMessage);
                    return;
                }

                Logger.Info("开始读取本地配置文件");
                ReadConfig();
            }

        }

        /// <summary>
        /// Called only from InitDatabaseInfos, with the lock held. It never throws: hasException
        /// only decides whether the final error is logged.
        /// </summary>
        private void ReadConfig()
        {
            bool hasException = false;
            Logger.Info(localPath);
            try
            {
                string strContent = String.Empty;
                FileInfo info = new FileInfo(localPath);
                // An empty file leaves the map untouched, so the previous records stay in use.
                if (info.Length == 0)
                {
                    hasException = true;
                }
                else
                {
                    // FileShare.ReadWrite lets the read succeed while another process still holds
                    // the file open for writing.
                    using (FileStream fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (BinaryReader reader = new BinaryReader(fileStream))
                        {
                            byte[] result = reader.ReadBytes((int)fileStream.Length);
                            strContent = Encoding.Default.GetString(result);
                        }
                    }
                    strContent = Utility.Base64Decode(strContent);
                    // The map is cleared after Base64 decoding but before conversion, so a decode
                    // failure keeps the old records while a conversion failure leaves the map
                    // empty.
                    _cacheDict.Clear();
                    var list = Utility.ConvertToObject<List<DatabaseInfo>>(strContent);
                    foreach (var item in list)
                    {
                        // Records with an empty key are skipped; with duplicate keys the first one
                        // in the file wins. A null list makes the foreach throw, which the catch
                        // below absorbs.
                        if (!string.IsNullOrEmpty(item.Key) && !_cacheDict.ContainsKey(item.Key))
                        {
                            _cacheDict.Add(item.Key, item);
                        }
                    }
                    Logger.Info("读取完成");
                }
            }
            catch (Exception)
            {
                // Failures are logged and swallowed; callers of Get then see the missing merchant
                // as an APIMessageException.
                Logger.Info("读取失败");
                hasException = true;
            }
            finally
            {
                if (hasException)
                {
                    Logger.Error("本地数据库连接配置读取失败！");
                }
            }
        }

        /// <summary>
        /// 获取指定商户的数据库信息
        /// </summary>
        /// <param name="key">商户号</param>
        /// <returns>数据库参数信息</returns>
        public DatabaseInfo Get(string key)
        {
            // Unknown keys throw instead of returning null, so callers never see a missing
            // merchant as null. Locked so a reload in progress is never seen half filled.
            lock (LOCK_ITEM)
            {
                // A null key makes ContainsKey throw ArgumentNullException rather than reaching
                // the error below.
                if(_cacheDict.ContainsKey(key))
                {
                    return _cacheDict[key];
                }
                else
                {
                    var msg = string.Format("商户({0}),请求API服务，未能找到其数据库连接！", key);
                    Logger.Error(msg);
                    throw new APIMessageException(msg) { Source = this.GetType().FullName + " Get方法" };
                }
            }
        }
        /// <summary>
        /// 获取所有数据库连接信息
        /// </summary>
        /// <returns></returns>
        public List<DatabaseInfo> GetAll()
        {
            lock (LOCK_ITEM)
            {
                // ToList returns a new list, so callers can iterate it outside the lock; the
                // DatabaseInfo objects are the same ones held in the map.
                return _cacheDict.Values.ToList();
            }
        }

        /// <summary>
        /// Empties the merchant map until the next write to the file; the object cache is kept.
        /// </summary>
        public void Clear()
        {
            lock (LOCK_ITEM)
            {
                _cacheDict.Clear();
            }
        }


        public delegate void DataBaseCallEventHandle(string message);


        /// <summary>
        /// Inserts or overwrites, so the last value stored under a key wins.
        /// </summary>
        public void AddCache(string key, object value)
        {
            lock (LOCK_ITEM)
            {
                if (_cacheItems.ContainsKey(key))
                {
                    _cacheItems[key] = value;
                    return;
                }
                _cacheItems.Add(key, value);
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a stored null value.
        /// </summary>
        public object GetCache(string key)
        {
            lock (LOCK_ITEM)
            {
                if (_cacheItems.ContainsKey(key))
                {
                    return _cacheItems[key];
                }
            }
            return null;
        }

        /// <summary>
        /// The as-cast yields null when the stored value is of another type, so a type mismatch
        /// looks the same as a missing entry.
        /// </summary>
        public T GetCache<T>(string key) where T : class
        {
            lock (LOCK_ITEM)
            {
                if(_cacheItems.ContainsKey(key))
                {
                    return _cacheItems[key] as T;
                }
            }
            return null;
        }
        /// <summary>
        /// 删除指定Key的缓存数据
        /// </summary>
        /// <param name="key">键</param>
        public void RemoveCache(string key)
        {
            lock (LOCK_ITEM)
            {
                if (_cacheItems.ContainsKey(key))
                {
                    _cacheItems.Remove(key);
                }
            }
        }
        /// <summary>
        /// 删除满足指定条件的缓存数据
        /// </summary>
        /// <param name="keyStart">键首部</param>
        /// <param name="keyEnd">键尾部</param>
        public void RemoveCache(string keyStart, string keyEnd)
        {
            // A key is removed only when keyStart is non-empty and the key starts with it, and, if
            // keyEnd is non-empty, also ends with it; an empty keyStart removes nothing. Example:
            // "M1_" and "_dish_key" remove "M1_S1_dish_key" but keep "M1_S1_dish_price_key" and
            // "M10_S1_dish_key".
            lock (LOCK_ITEM)
            {
                // Keys are read by position, counting down, instead of with a foreach, because
                // removing entries while enumerating the dictionary with foreach would throw.
                for (int i = _cacheItems.Count - 1; i >= 0; i--)
                {
                    var key = _cacheItems.Keys.ElementAt(i);
                    bool isOk = false;
                    if (!string.IsNullOrEmpty(keyStart) && key.StartsWith(keyStart))
                    {
                        isOk = true;
                    }
                    if(!string.IsNullOrEmpty(keyEnd) && !key.EndsWith(keyEnd))
                    {
                        isOk = false;
                    }
                    if (isOk)
                    {
                        _cacheItems.Remove(key);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 数据库信息类
    /// </summary>
    public class DatabaseInfo
    {
        /// <summary>
        /// 数据库key值
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }

        private string _connectionString;
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        [JsonProperty("connstr")]
        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
            }
        }
        /// <summary>
        /// 数据库状态：false：停用，true:正常
        /// </summary>
        [JsonProperty("state")]
        public bool State { get; set; }

        /// <summary>
        /// 可访问IP
        /// </summary>
        [JsonProperty("remotePort")]
        public string RemotePort { get; set; }

        /// <summary>
        /// Case-sensitive prefix test: key "XSK1001" gives "XSK", while "xsk1001" or "M1001" give
        /// "MST". Key must not be null, or StartsWith throws.
        /// </summary>
        public string DBType
        {
            get
            {
                if (Key.StartsWith("XSK"))
                {
                    return "XSK";
                }
                return "MST";
            }
        }

        /// <summary>
        /// DBType only yields "XSK" or "MST", so this is XSK exactly when Key starts with "XSK".
        /// </summary>
        public DataSourceType DataSourceType
        {
            get
            {
                if (string.IsNullOrEmpty(this.DBType))
                    return DataSourceType.MST;
                if (this.DBType.ToUpper() == "XSK")
                    return DataSourceType.XSK;
                return DataSourceType.MST;
            }
        }

        public DatabaseInfo()
        {

        }

        /// <summary>
        /// A stopped record (State false) throws MerchantStopException before any connection is
        /// made. Otherwise the first call in a request creates an MsSqlContext and stores it in
        /// request.Properties under "DB_CONTEXT", and later calls in the same request return that
        /// stored context.
        /// </summary>
        public IDbContext Context(HttpRequestMessage request)
        {
            if (!State)
            {
                throw new MerchantStopException("当前店铺的扫码点餐功能已停用，请联系代理商开启！");
            }
            IDbContext db = null;
            if (!request.Properties.ContainsKey("DB_CONTEXT"))
            {
                db = new MsSqlContext(_connectionString);
                // Commands on this context time out after 60 seconds.
                db.Session.CommandTimeout = 60;
                request.Properties.Add("DB_CONTEXT", db);
            }
            else
            {
                db = request.Properties["DB_CONTEXT"] as IDbContext;
            }
            return db;
        }

        /// <summary>
        /// Builds a new context on every call without checking State or storing it anywhere, so the
        /// caller owns its lifetime.
        /// </summary>
        public IDbContext Context()
        {
            IDbContext db = new MsSqlContext(_connectionString);
            db.Session.CommandTimeout = 60;
            return db;
        }
    }
}
