/*
 * Abstract contract for shop-level operations: checking a shop number, loading configuration and
 * looking up a shop name. Each implementation holds the ShopDataAccess passed to its constructor
 * and reaches the request context through ContextAccess.
 */
using EVMETOR.Food.Mobile.Middleware.Models;

namespace EVMETOR.Food.Mobile.Service.DataAccess.BaseDataAccess
{
    /// <summary>
    /// 店铺公共访问的抽象类
    /// </summary>
    public abstract class BaseShopDataAccess
    {
        protected ShopDataAccess ContextAccess { get; set; }
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="access"></param>
        public BaseShopDataAccess(ShopDataAccess access)
        {
            this.ContextAccess = access;
        }

        /// <summary>
        /// 检查店铺编号的正确性
        /// </summary>
        public abstract enum_LoginStatus CheckShop();
        /// <summary>
        /// 获取
        /// </summary>
        public abstract ConfigModel GetConfig();

        public abstract string GetName(string shopno);
    }
}
