/*
 * Holds the terminal's start-up parameters as string properties and fills them from a name-value
 * dictionary by reflection. The static name lists say which keys each device kind expects. Their
 * strings must match property names exactly for DicToInitData to pick them up.
 */
using System.Collections.Generic;
using System.Reflection;

namespace FaceRecognition.Model
{
    /// <summary>
    /// 设备初始化参数（由收银程序通过LoadInitDataHandler提供）
    /// </summary>
    internal class FaceInitInfo
    {
        public string wzf_appid { get; set; }
        public string wzf_mch_id { get; set; }
        public string wzf_sub_mch_id { get; set; }
        public string wzf_paternerkey { get; set; }
        public string wzf_wxpay_serverip { get; set; }
        public string branchNo { get; set; }
        public string branchName { get; set; }
        public string posId { get; set; }
        public string dbHost { get; set; }
        public string dbPort { get; set; }
        public string dbName { get; set; }
        public string dbUser { get; set; }
        public string dbPwd { get; set; }
        public string computer_name { get; set; }
        public string app_version { get; set; }
        public string evmetor_pay_id { get; set; }
        public string pay_sub_appid { get; set; }
        /// <summary>
        /// 加密锁号
        /// </summary>
        public string lockNum { get; set; }
        /// <summary>
        /// 授权用户
        /// </summary>
        public string GrantUser { get; set; }

        /// <summary>
        /// 青蛙设备需要的初始化参数名
        /// </summary>
        internal static List<string> GetFrogParamName()
        {
            // Names all nineteen properties of this class, in declaration order.
            return new List<string>() { "wzf_appid", "wzf_mch_id", "wzf_sub_mch_id", "wzf_paternerkey", "wzf_wxpay_serverip",
                "branchNo", "branchName", "posId", "dbHost", "dbPort", "dbName", "dbUser", "dbPwd", "computer_name",
                "app_version", "evmetor_pay_id", "pay_sub_appid", "lockNum", "GrantUser" };
        }

        /// <summary>
        /// 蜻蜓设备需要的初始化参数名
        /// </summary>
        internal static List<string> GetDragonflyParamName()
        {
            return new List<string>() { "branchNo", "branchName", "posId", "lockNum", "GrantUser" };
        }

        /// <summary>
        /// 设备设置参数名
        /// </summary>
        internal static List<string> GetSettingParamName()
        {
            // Neither name is a property of this class, so DicToInitData skips both keys; they
            // match DeviceSettingData instead.
            return new List<string>() { "ComPort", "ipAddress" };
        }

        /// <summary>
        /// 参数字典转初始化参数（按属性名赋值）
        /// </summary>
        internal static FaceInitInfo DicToInitData(Dictionary<string, string> dic)
        {
            var info = new FaceInitInfo();
            foreach (var item in dic)
            {
                // GetProperty is case-sensitive and finds public properties only, so a key like
                // "PosId" is ignored. For {"posId":"01","ComPort":"COM3"}, only posId is set.
                PropertyInfo prop = typeof(FaceInitInfo).GetProperty(item.Key);
                if (prop != null)
                {
                    // Every property is a string, so the value needs no conversion, and a null
                    // value simply leaves the property null.
                    prop.SetValue(info, item.Value, null);
                }
            }
            // Properties whose names are absent from the dictionary stay null.
            return info;
        }
    }
}
