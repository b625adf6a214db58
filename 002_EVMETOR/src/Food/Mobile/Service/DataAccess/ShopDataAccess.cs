/*
 * Serves shop-level data for the mobile ordering service: whether a shop may log in, the shop's
 * scan-ordering configuration, and the shop name. ShopDataAccess is the entry point, and its
 * public methods forward to the BaseShopDataAccess implementation that the base class's
 * GetDataAccess returns. The two implementations created lazily here read the same kinds of data
 * from two different database schemas. Both go through a shared cache keyed by merchant and shop
 * number, and both call back into ShopDataAccess.CheckVersion. ShopDataAccess also removes those
 * cache entries, so the key formats in both places must stay in step.
 */
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Mobile.Middleware;
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Food.Mobile.Service.DataAccess.BaseDataAccess;
using System.Configuration;
using System.Linq;

namespace EVMETOR.Food.Mobile.Service.DataAccess
{
    /// <summary>
    /// 数据存取层-店铺
    /// </summary>
    public class ShopDataAccess : BaseDataAccess<BaseDataAccess.BaseShopDataAccess>
    {
        /// <summary>
        /// 店铺配置
        /// </summary>
        public const string CONFIG_CACHE_KEY = "config_key";
        /// <summary>
        /// 店铺名称
        /// </summary>
        public const string SHOP_NAME_CACHE_KEY = "shop_name_key";
        public ShopDataAccess(ContextModel context) : base(context)
        {
        }
        /// <summary>
        /// Created on first access and reused afterwards; the implementation receives this instance
        /// so it can reach the context, the database info and CheckVersion.
        /// </summary>
        protected override BaseDataAccess.BaseShopDataAccess MSTDataAccess
        {
            get
            {
                if (_MSTDataAccess == null)
                {
                    _MSTDataAccess = new MST_ShopDataAccess(this);
                }
                return _MSTDataAccess;
            }
        }

        /// <summary>
        /// Same lazy creation as MSTDataAccess, for the schema that keeps shops in t_hq_branch_info
        /// and parameters in cybr_sys_parameter.
        /// </summary>
        protected override BaseDataAccess.BaseShopDataAccess XSKDataAccess
        {
            get
            {
                if (_XSKDataAccess == null)
                {
                    _XSKDataAccess = new XSK_ShopDataAccess(this);
                }
                return _XSKDataAccess;
            }
        }

        #region 版本

        /// <summary>
        /// Returns true when curVersion is at least minVersion, comparing the dot- or
        /// underscore-separated parts as integers from left to right.
        /// </summary>
        public bool CheckVersion(string curVersion, string minVersion)
        {
            // Identical strings pass without parsing, which also makes two null versions pass.
            if (curVersion == minVersion)
            {
                return true;
            }
            // A null version or a non-numeric part throws here and ends in the catch, so the
            // result is false. A missing MinDBVersion setting gives a null minVersion and so also
            // ends here.
            try
            {
                // Empty parts are dropped, so "1..2" splits the same as "1.2".
                var cversions = curVersion.Split(new char[] { '.', '_' }, System.StringSplitOptions.RemoveEmptyEntries);
                var mversions = minVersion.Split(new char[] { '.', '_' }, System.StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < cversions.Length; i++)
                {
                    // The minimum has run out of parts while current parts remain: current 1.2.3
                    // against minimum 1.2 reaches i = 2 here and passes.
                    if (mversions.Length > i)
                    {
                        // The first part where the minimum is larger fails at once: minimum 1.3
                        // against current 1.2.9 returns false at i = 1.
                        if (int.Parse(mversions[i]) > int.Parse(cversions[i]))
                        {
                            return false;
                        }
                        // Parts that differ as text and were not smaller end the comparison as a
                        // pass: 1.2.10 against 1.2.3 returns true at i = 2. Parts that differ only
                        // in leading zeros, such as 01 and 1, also pass here.
                        if (mversions[i] != cversions[i])
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception)
            {
                Logger.Error("版本号有误！只能使用纯数字和.组成的版本号");
            }
            // Reached after an exception, or when the current version has fewer parts than the
            // minimum and all shared parts are equal, as with 1.2 against 1.2.0.
            return false;
        }


        #endregion

        #region 缓存

        /// <summary>
        /// 清空门店缓存
        /// </summary>
        public void ClearMerchantConfigCache()
        {
            // The merchant prefix and the config suffix are the leading and trailing pieces of the
            // key GetConfig builds, "{merchant}_{shop}_config_key", so every shop's config key for
            // this merchant contains both.
            var key = string.Format("{0}_", _context.MerchantNo);
            var otherKey = string.Format("_{0}", CONFIG_CACHE_KEY);
            DatabaseInfoMgr.Manager.RemoveCache(key, otherKey);
        }

        /// <summary>
        /// 清空门店配置缓存
        /// </summary>
        public void ClearConfigCache()
        {
            // Rebuilds exactly the key GetConfig uses, so it targets the entry stored for the
            // current merchant and shop.
            var key = string.Format("{0}_{1}_{2}", _context.MerchantNo, _context.ShopNo, CONFIG_CACHE_KEY);
            DatabaseInfoMgr.Manager.RemoveCache(key);
        }
        #endregion

        /// <summary>
        /// This method, GetConfig and GetName all forward to whichever implementation GetDataAccess
        /// selects.
        /// </summary>
        public enum_LoginStatus CheckShop()
        {
            return GetDataAccess().CheckShop();
        }
        /// <summary>
        /// 获取门店配置
        /// </summary>
        /// <returns></returns>
        public ConfigModel GetConfig()
        {
            return GetDataAccess().GetConfig();
        }
        public string GetName(string shopno)
        {
            return GetDataAccess().GetName(shopno);
        }
    }

    #region 美食通数据逻辑实现

    /// <summary>
    /// Reads shop data from BD_Shop and SYS_Parameter.
    /// </summary>
    public class MST_ShopDataAccess : BaseShopDataAccess
    {
        public MST_ShopDataAccess(ShopDataAccess access) : base(access)
        {
        }

        /// <summary>
        /// Checks run in order and the first failure is returned. The shop number must exist in
        /// BD_Shop, compared after trimming trailing spaces, and then the Wct.State switch must be
        /// '1'. When both hold, the method returns 有未结算订单.
        /// </summary>
        public override enum_LoginStatus CheckShop()
        {
            var db = ContextAccess._dbInfo.Context(ContextAccess._context.Request);

            var shopExists = db.SqlQuery<string>("select RTRIM([ch_branchno]) from BD_Shop where RTRIM([ch_branchno])=@shopno ",
                System.Data.CommandType.Text, new Core.Data.Flying.FakeParameter("@shopno", ContextAccess._context.ShopNo)).Any();
            if (!shopExists)
            {
                return enum_LoginStatus.店铺不存在;
            }

            // This flag is read without a shop filter, so one row decides the result for every
            // shop in the database.
            var serviceOpen = db.SqlQuery<string>(@"SELECT PValue FROM dbo.t_sys_boss WHERE Pkey = 'Wct.State' AND PValue = '1'").Any();
            if (!serviceOpen)
            {
                return enum_LoginStatus.店铺未开通;
            }
            return enum_LoginStatus.有未结算订单;
        }
        public override ConfigModel GetConfig()
        {
            // Creates a fresh identifier when the client sent none or sent the literal text
            // "null". The value is written back into the context and copied onto the returned
            // config on both the cache-hit and cache-miss paths.
            if(string.IsNullOrEmpty(ContextAccess._context.UUID) || ContextAccess._context.UUID.Equals("null"))
                ContextAccess._context.UUID = System.Guid.NewGuid().ToString();
            //缓存数据里取
            var key = string.Format("{0}_{1}_{2}", ContextAccess._context.MerchantNo, ContextAccess._context.ShopNo, ShopDataAccess.CONFIG_CACHE_KEY);
            // Config is cached per merchant and shop; ClearConfigCache and
            // ClearMerchantConfigCache build keys that match this one.
            var config = DatabaseInfoMgr.Manager.GetCache<ConfigModel>(key);
            if (config == null)
            {
                //缓存不存在从数据库查询出
                var db = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                // The LIKE pattern returns every parameter whose name ends with the shop number.
                // The loop then keeps only exact names of the form Name_{shop}, so shop 1 does not
                // pick up rows meant for shop 11.
                var reader = db.Session.ExecuteReader(@"SELECT [vch_parameter]
                  ,[vch_value]
              FROM  [SYS_Parameter] 
              where [vch_parameter] like '%' + @shopno",
                    System.Data.CommandType.Text, new Core.Data.Flying.FakeParameter("@shopno", ContextAccess._context.ShopNo));
                config = new ConfigModel();
                while (reader.Read())
                {
                    var parameter = reader.GetString(0);

                    if (parameter == "ScanCodeShowType_" + ContextAccess._context.ShopNo)
                    {
                        // A NULL value becomes "0" for the mode fields and "" for the pay merchant
                        // code and secret. A parameter with no row at all keeps whatever
                        // ConfigModel sets by default.
                        config.ScanCodeShowType = reader.IsDBNull(1) ? "0" : reader.GetString(1);
                    }
                    if (parameter == "ScanCodePayWay_" + ContextAccess._context.ShopNo)
                    {
                        config.ScanCodePayWay = reader.IsDBNull(1) ? "0" : reader.GetString(1);
                    }
                    if (parameter == "EvmetorPayMerchantCode_" + ContextAccess._context.ShopNo)
                    {
                        config.EvmetorPayMerchantCode = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    }
                    if (parameter == "EvmetorPayMerchantSecret_" + ContextAccess._context.ShopNo)
                    {
                        config.EvmetorPayMerchantSecret = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    }
                    if (parameter == "ScanCodeFastFoodMode_" + ContextAccess._context.ShopNo)
                    {
                        config.ScanCodeFastFoodMode = reader.IsDBNull(1) ? "0" : reader.GetString(1);
                    }
                }
                reader.Close();

                // The database version comes from one named parameter and the minimum from the
                // MinDBVersion application setting. A failed check is stored on the config, with a
                // message naming both versions, rather than thrown.
                var dbVersion = System.Convert.ToString(db.Session.ExecuteScalar(@"SELECT [vch_value]FROM  [SYS_Parameter] where vch_parameter='system_database_version'"));
                var minVersion = System.Configuration.ConfigurationManager.AppSettings["MinDBVersion"];
                var versionCheck = ContextAccess.CheckVersion(dbVersion, minVersion);
                config.VersionCheck = versionCheck;
                if (!versionCheck)
                {
                    config.VersionMessage = string.Format("扫码点餐已升级，当前美食通+的版本号为{0},必须升级到{1}以上版本才能使用扫码点餐啦！", dbVersion, minVersion);
                }
                var businessMode = db.Session.ExecuteScalar(@"select vch_business_mode from BD_Shop where RTRIM([ch_branchno])=@shopno ",
                    System.Data.CommandType.Text, new Core.Data.Flying.FakeParameter("@shopno", ContextAccess._context.ShopNo));
                // Business mode "0" forces ScanCodePayWay to "1", overriding the parameter read
                // above. A missing shop row leaves ShopMode unset.
                if (businessMode != null)
                {
                    config.ShopMode = businessMode.ToString();
                    //如果是快餐店 就要求是在线支付订单
                    if (config.ShopMode == "0")
                    {
                        config.ScanCodePayWay = "1";
                    }
                }
                //EvmetorPay没有开通不能使用
                if (string.IsNullOrEmpty(config.EvmetorPayMerchantCode))
                {
                    // The pay-enable flag is turned off only when no merchant code was found;
                    // otherwise it keeps the value ConfigModel gives it.
                    config.EnableEvmetorPay = false;
                }
                // Stored with the version result and shop mode included, so later calls for this
                // shop skip all the queries above while the entry remains.
                DatabaseInfoMgr.Manager.AddCache(key, config);
                config.UUID = ContextAccess._context.UUID;
                return config;
            }
            else
            {
                config.UUID = ContextAccess._context.UUID;
                return config;
            }
        }

        /// <summary>
        /// Looks up the name for any shop number passed in, not only the context's shop, under a
        /// per-merchant key such as "{merchant}_shop_name_key_{shopno}".
        /// </summary>
        public override string GetName(string shopno)
        {
            var key = string.Format("{0}_{1}_{2}", ContextAccess._context.MerchantNo, ShopDataAccess.SHOP_NAME_CACHE_KEY, shopno);
            var shopName = DatabaseInfoMgr.Manager.GetCache<string>(key);

            if (shopName == null)
            {
                //缓存不存在从数据库查询出
                var db = ContextAccess._dbInfo.Context(ContextAccess._context.Request);

                var name = db.Session.ExecuteScalar(@"SELECT [vch_company] FROM [BD_Shop] where ch_branchno=@shopno", 
                    System.Data.CommandType.Text,
                    new Core.Data.Flying.FakeParameter("shopno", shopno));
                // A found name is cached. When no row exists nothing is cached and an empty string
                // is returned, so the next call queries again.
                if (name != null)
                {
                    DatabaseInfoMgr.Manager.AddCache(key, name);
                    return name.ToString();
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return shopName.ToString();
            }
        }
    }
    #endregion

    #region 新时空实现
    /// <summary>
    /// Same flow as MST_ShopDataAccess against t_hq_branch_info and cybr_sys_parameter, with one
    /// extra open check and a second source for the pay merchant code.
    /// </summary>
    public class XSK_ShopDataAccess : BaseShopDataAccess
    {
        public XSK_ShopDataAccess(ShopDataAccess access) : base(access)
        {
        }

        public override enum_LoginStatus CheckShop()
        {
            var db = ContextAccess._dbInfo.Context(ContextAccess._context.Request);

            var shopExists = db.SqlQuery<string>("select RTRIM([ch_branchno]) from t_hq_branch_info where RTRIM([ch_branchno])=@shopno ",
                System.Data.CommandType.Text, new Core.Data.Flying.FakeParameter("@shopno", ContextAccess._context.ShopNo)).Any();
            if (!shopExists)
            {
                return enum_LoginStatus.店铺不存在;
            }

            var serviceOpen = db.SqlQuery<string>(@"SELECT PValue FROM dbo.t_sys_boss WHERE Pkey = 'Wct.State' AND PValue = '1'").Any();
            if (!serviceOpen)
            {
                return enum_LoginStatus.店铺未开通;
            }
            // An extra per-shop switch: a row IsOpenSaoMa_{shop} with value '0' closes the shop
            // with 店铺未开通. A missing row or any other value lets the check pass.
            var shopScanClosed = db.SqlQuery<string>(@"SELECT vch_value FROM dbo.cybr_sys_parameter WHERE  vch_value='0' AND vch_parameter ='IsOpenSaoMa_' + @shopno",
                System.Data.CommandType.Text, new Core.Data.Flying.FakeParameter("@shopno", ContextAccess._context.ShopNo)).Any();
            if (shopScanClosed)
            {
                return enum_LoginStatus.店铺未开通;
            }
            return enum_LoginStatus.有未结算订单;
        }
        public override ConfigModel GetConfig()
        {
            if (string.IsNullOrEmpty(ContextAccess._context.UUID) || ContextAccess._context.UUID.Equals("null"))
                ContextAccess._context.UUID = System.Guid.NewGuid().ToString();
            //缓存数据里取
            var key = string.Format("{0}_{1}_{2}", ContextAccess._context.MerchantNo, ContextAccess._context.ShopNo, ShopDataAccess.CONFIG_CACHE_KEY);
            var config = DatabaseInfoMgr.Manager.GetCache<ConfigModel>(key);
            if (config == null)
            {
                //缓存不存在从数据库查询出
                var db = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                var reader = db.Session.ExecuteReader(@"SELECT [vch_parameter]
                  ,[vch_value]
              FROM  cybr_sys_parameter 
              where [vch_parameter] like '%' + @shopno",
                    System.Data.CommandType.Text, new Core.Data.Flying.FakeParameter("@shopno", ContextAccess._context.ShopNo));
                config = new ConfigModel();
                while (reader.Read())
                {
                    var parameter = reader.GetString(0);

                    if (parameter == "ScanCodeShowType_" + ContextAccess._context.ShopNo)
                    {
                        config.ScanCodeShowType = reader.IsDBNull(1) ? "0" : reader.GetString(1);
                    }
                    if (parameter == "ScanCodePayWay_" + ContextAccess._context.ShopNo)
                    {
                        config.ScanCodePayWay = reader.IsDBNull(1) ? "0" : reader.GetString(1);
                    }
                    if (parameter == "EvmetorPayMerchantCode_" + ContextAccess._context.ShopNo)
                    {
                        config.EvmetorPayMerchantCode = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    }
                    if (parameter == "EvmetorPayMerchantSecret_" + ContextAccess._context.ShopNo)
                    {
                        config.EvmetorPayMerchantSecret = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    }
                    if (parameter == "ScanCodeFastFoodMode_" + ContextAccess._context.ShopNo)
                    {
                        config.ScanCodeFastFoodMode = reader.IsDBNull(1) ? "0" : reader.GetString(1);
                    }
                }
                reader.Close();

                // Whenever this query returns a value, the branch table's pay id replaces any
                // merchant code read from the parameter rows. The parameter row only counts when
                // this returns null.
                var evmetorPayId = db.Session.ExecuteScalar(@"SELECT [evmetor_pay_id] FROM  [t_hq_branch_info] where ch_branchno=@shopno"
                    , System.Data.CommandType.Text,
                    new Core.Data.Flying.FakeParameter("shopno", ContextAccess._context.ShopNo));
                if (evmetorPayId != null)
                {
                    config.EvmetorPayMerchantCode = evmetorPayId.ToString();
                }

                // Uses the DataBase_Version parameter and the MinDBVersion4XSK setting in place of
                // the names used by MST_ShopDataAccess.
                var dbVersion = System.Convert.ToString(db.Session.ExecuteScalar(@"SELECT [vch_value]FROM  [cybr_sys_parameter] where vch_parameter='DataBase_Version'"));
                var minVersion = System.Configuration.ConfigurationManager.AppSettings["MinDBVersion4XSK"];
                var versionCheck = ContextAccess.CheckVersion(dbVersion, minVersion);
                config.VersionCheck = versionCheck;
                if (!versionCheck)
                {
                    config.VersionMessage = string.Format("扫码点餐已升级，当前美食通+的版本号为{0},必须升级到{1}以上版本才能使用扫码点餐啦！", dbVersion, minVersion);
                }
                var businessMode = db.Session.ExecuteScalar(@"select vch_business_mode from t_hq_branch_info  where RTRIM([ch_branchno])=@shopno ",
                    System.Data.CommandType.Text, new Core.Data.Flying.FakeParameter("@shopno", ContextAccess._context.ShopNo));
                if (businessMode != null)
                {
                    config.ShopMode = businessMode.ToString();
                    //如果是快餐店 就要求是在线支付订单
                    if (config.ShopMode == "0")
                    {
                        config.ScanCodePayWay = "1";
                    }
                }
                //EvmetorPay没有开通不能使用
                if (string.IsNullOrEmpty(config.EvmetorPayMerchantCode))
                {
                    config.EnableEvmetorPay = false;
                }
                DatabaseInfoMgr.Manager.AddCache(key, config);
                config.UUID = ContextAccess._context.UUID;
                return config;
            }
            else
            {
                config.UUID = ContextAccess._context.UUID;
                return config;
            }
        }

        /// <summary>
        /// Same caching rules as MST_ShopDataAccess.GetName, reading from t_hq_branch_info.
        /// </summary>
        public override string GetName(string shopno)
        {
            var key = string.Format("{0}_{1}_{2}", ContextAccess._context.MerchantNo, ShopDataAccess.SHOP_NAME_CACHE_KEY, shopno);
            var shopName = DatabaseInfoMgr.Manager.GetCache<string>(key);

            if (shopName == null)
            {
                //缓存不存在从数据库查询出
                var db = ContextAccess._dbInfo.Context(ContextAccess._context.Request);

                var name = db.Session.ExecuteScalar(@"SELECT [vch_company] FROM [t_hq_branch_info] where ch_branchno=@shopno",
                    System.Data.CommandType.Text,
                    new Core.Data.Flying.FakeParameter("shopno", shopno));
                if (name != null)
                {
                    DatabaseInfoMgr.Manager.AddCache(key, name);
                    return name.ToString();
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return shopName.ToString();
            }
        }
    }
    #endregion
}
