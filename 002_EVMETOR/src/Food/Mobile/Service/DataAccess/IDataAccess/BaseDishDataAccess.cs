/*
 * Abstract contract for the backend-specific dish queries that DishDataAccess forwards to:
 * set-meal items, special prices and dish promotions keyed by string, the current promotion and
 * the merchant dish list. Implementations reach the owning DishDataAccess through ContextAccess,
 * including its _context and _dbInfo fields.
 */
using EVMETOR.Food.Mobile.Middleware.Models;
using System.Collections.Generic;

namespace EVMETOR.Food.Mobile.Service.DataAccess.IDataAccess
{
    public abstract class BaseDishDataAccess
    {
        protected DishDataAccess ContextAccess { get; set; }

        /// <summary>
        /// The access passed in is kept as is; implementations read the merchant and shop from it
        /// instead of holding their own copies.
        /// </summary>
        public BaseDishDataAccess(DishDataAccess access)
        {
            this.ContextAccess = access;
        }

        /// <summary>
        /// 获取特殊便利商品的中包信息
        /// </summary>
        public abstract List<DishSuitItemModel> GetSuitInfo(string suitNo);

        /// <summary>
        /// 获取特殊价格
        /// </summary>
        public abstract Dictionary<string, List<SpecialPriceModel>> GetSpecialPrice();

        /// <summary>
        /// 获取促销的菜品保利润设置信息
        /// </summary>
        public abstract Dictionary<string, List<DishPromotionModel>> GetDishPromotions();

        /// <summary>
        /// 获取促销信息
        /// </summary>
        public abstract PromotionModel GetPromotion();

        /// <summary>
        /// 获取菜品列表
        /// </summary>
        public abstract List<PageDishModel> GetMerchantDishList();
    }
}
