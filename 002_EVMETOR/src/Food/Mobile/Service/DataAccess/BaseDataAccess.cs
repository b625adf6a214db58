/*
 * Picks, per merchant, which of two backend implementations serves a data request. The constructor
 * fetches the merchant's database record by merchant number, and GetDataAccess switches on that
 * record's data source type. Subclasses supply the two implementations through the abstract
 * properties; DishDataAccess creates them lazily and keeps them in the protected fields.
 */
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Food.Mobile.Service.DataAccess.BaseDataAccess;
using EVMETOR.Food.Mobile.Service.DataAccess.IDataAccess;

namespace EVMETOR.Food.Mobile.Service.DataAccess
{
    /// <summary>
    /// 数据访问接口类
    /// </summary>
    /// <typeparam name="T">数据访问对象</typeparam>
    public abstract class BaseDataAccess<T> where T : class
    {
        public DatabaseInfo _dbInfo;

        public ContextModel _context;

        public BaseDataAccess(ContextModel context)
        {
            _context = context;
            // Get throws APIMessageException for an unknown merchant, so construction fails
            // instead of leaving _dbInfo null; context.MerchantNo must already be set.
            _dbInfo = DatabaseInfoMgr.Manager.Get(context.MerchantNo);
        }

        /// <summary>
        /// 云收银数据访问
        /// </summary>
        protected abstract T MSTDataAccess { get; }
        /// <summary>
        /// 小商客数据访问
        /// </summary>
        protected abstract T XSKDataAccess { get; }

        protected T _XSKDataAccess = null;
        protected T _MSTDataAccess = null;

        protected T GetDataAccess()
        {
            var type = _dbInfo.DataSourceType;
            switch (type)
            {
                case DataSourceType.MST:
                    return this.MSTDataAccess;
                case DataSourceType.XSK:
                    return this.XSKDataAccess;
                // Any other source type falls back to the MST implementation.
                default:
                    return this.MSTDataAccess;
            }
        }
    }
}
