/*
 * Holds the configuration and plumbing that license service calls share. The host and database
 * version come from appSettings, the database name from the ALBELIX connection string, and the
 * dynamic key from a static field loaded once from t_sys_system. The DynamicKey setter changes
 * only that cached field and DbDynamicKey writes only the database, so code that changes the key
 * must call both. Post sends a JSON string and returns the raw reply text.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;

namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 许可服务 V2 公共参数与通讯
    /// </summary>
    public static class LicenseHelperV2Common
    {
        /// <summary>
        /// 系统参数表中保存动态密钥的参数编号
        /// </summary>
        private const string DYNAMIC_KEY_VAR_ID = "DynamicKey";

        /// <summary>
        /// 产品编号
        /// </summary>
        public const int ProductId = 5;

        /// <summary>
        /// 要求的最低许可服务版本
        /// </summary>
        public const string MIN_V = "2.0.0.0";

        /// <summary>
        /// 许可服务主机（appSettings: LicenseHost）
        /// </summary>
        public static string DB_HOST
        {
            get { return ConfigurationManager.AppSettings["LicenseHost"]; }
        }

        /// <summary>
        /// 数据库版本（appSettings: LicenseDbVersion）
        /// </summary>
        public static string Db_V
        {
            get { return ConfigurationManager.AppSettings["LicenseDbVersion"]; }
        }

        /// <summary>
        /// 业务数据库名称（连接串 ALBELIX 的 Initial Catalog）
        /// </summary>
        public static string DB_NAME
        {
            // The connection string is parsed on every read. If the ALBELIX entry is absent,
            // ConnectionString throws a NullReferenceException.
            get { return new SqlConnectionStringBuilder(ConnectionString).InitialCatalog; }
        }

        private static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["ALBELIX"].ConnectionString; }
        }

        private static string _dynamicKey;

        /// <summary>
        /// 当前动态密钥，首次读取时取数据库中保存的值
        /// </summary>
        public static string DynamicKey
        {
            get
            {
                if (_dynamicKey == null)
                {
                    using (var conn = new SqlConnection(ConnectionString))
                    {
                        conn.Open();
                        var cmd = new SqlCommand("SELECT sys_var_value FROM t_sys_system WHERE sys_var_id=@sys_var_id", conn);
                        cmd.Parameters.AddWithValue("@sys_var_id", DYNAMIC_KEY_VAR_ID);
                        // ExecuteScalar gives null for a missing row and DBNull for a NULL value,
                        // and both become string.Empty. That value is cached, so the table is not
                        // queried again until the setter assigns null.
                        _dynamicKey = (cmd.ExecuteScalar() as string) ?? string.Empty;
                    }
                }
                return _dynamicKey;
            }
            set { _dynamicKey = value; }
        }

        /// <summary>
        /// 把动态密钥保存到数据库
        /// </summary>
        public static void DbDynamicKey(string dynamicKey)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = new SqlCommand("UPDATE t_sys_system SET sys_var_value=@sys_var_value WHERE sys_var_id=@sys_var_id", conn);
                cmd.Parameters.AddWithValue("@sys_var_value", dynamicKey);
                cmd.Parameters.AddWithValue("@sys_var_id", DYNAMIC_KEY_VAR_ID);
                // Zero rows updated means the parameter row does not exist yet, so the same
                // command and its parameters are reused to insert it.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    cmd.CommandText = "INSERT INTO t_sys_system(sys_var_id,sys_var_value) VALUES(@sys_var_id,@sys_var_value)";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// POST JSON 到许可服务，返回应答内容
        /// </summary>
        public static string Post(string url, string data)
        {
            byte[] body = Encoding.UTF8.GetBytes(data);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json;charset=utf-8";
            // The body length is set before the request stream is opened, because HttpWebRequest
            // needs it then.
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            // GetResponse throws WebException for error status codes and for timeouts. No Timeout
            // is set, so the default of 100 seconds applies.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
