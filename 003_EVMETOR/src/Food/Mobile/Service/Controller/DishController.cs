/*
 * Serves the mobile menu: the dish list, promotions, the options of a set meal, and a cache reset
 * triggered by head office. Most actions build a ContextModel from the query string and query
 * DishDataAccess. ClearCache instead builds its context from route values.
 */
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Food.Mobile.Service.DataAccess;
using EVMETOR.ESHOP5.Common;
using System;
using System.Web.Http;
using System.Collections.Generic;

namespace EVMETOR.Food.Mobile.Service.Controller
{
    public class DishController : BaseBusiController
    {
        [HttpPost]
        public APIResult ShopDishes()
        {
            var contextModel = GetHeaderContext(this.Request);
            var dishDataAccess = new DishDataAccess(contextModel);
            return new APIResult()
            {
                Success = true,
                Data = dishDataAccess.GetMerchantDishList()
            };

        }

        [Route("Dish/Promotion")]
        [HttpGet]
        public APIResult Promotion()
        {
            var contextModel = GetHeaderContext(this.Request);
            var dishDataAccess = new DishDataAccess(contextModel);
            return new APIResult()
            {
                Success = true,
                Data = dishDataAccess.GetPromotion()
            };

        }

        [HttpGet]
        [Route("Dish/Suit/{suitNo}")]
        public APIResult SuitInfo(string suitNo)
        {
            try
            {
                var contextModel = GetHeaderContext(this.Request);
                var dishDataAccess = new DishDataAccess(contextModel);

                var suitItems = dishDataAccess.GetSuitInfo(suitNo);

                // A null result reports that no dishes belong to this suit; an empty list instead
                // succeeds with no options.
                if (suitItems == null)
                {
                    return new APIResult()
                    {
                        Success = false,
                        Message = "没有找到该套餐对应菜品!"
                    };
                }

                // Items are grouped by SuitItem into options numbered by first appearance. For
                // example, items with SuitItem A, A, B give option A with Index "1" holding two
                // items and option B with Index "2" holding one.
                var optionDic = new Dictionary<string, DishSuitOption>();

                int index = 1;
                foreach (var suitItem in suitItems)
                {
                    if (!optionDic.ContainsKey(suitItem.SuitItem))
                    {
                        optionDic.Add(suitItem.SuitItem, new DishSuitOption() { Index = index.ToString() });
                        index++;
                    }

                    // Items flagged Default "Y" come back preselected with a choose count of 1.
                    if (suitItem.Default == "Y")
                    {
                        suitItem.Choosed = true;
                        suitItem.ChooseCount = 1;
                    }


                    optionDic[suitItem.SuitItem].SuitItems.Add(suitItem);
                    // Count is overwritten by each item in the group, so the option ends with the
                    // Num of its last item.
                    optionDic[suitItem.SuitItem].Count = suitItem.Num;
                }


                return new APIResult()
                {
                    Success = true,
                    Data = optionDic.Values
                };
            }
            catch (Exception)
            {
                // Only the suitNo is logged, and the caller gets a generic failure message instead
                // of the exception.
                Logger.Error("获取套餐明细失败！suitNo:" + suitNo);
                return new APIResult()
                {
                    Success = false,
                    Message = "获取套餐明细失败！"
                };
            }
        }
        [Route("Dish/ClearCache/{merchantNo}/{shopNo}")]
        [HttpGet]
        public APIResult ClearCache(string merchantNo, string shopNo)
        {
            ContextModel contextModel = new ContextModel();
            contextModel.MerchantNo = merchantNo;
            contextModel.ShopNo = shopNo;
            var dishDataAccess = new DishDataAccess(contextModel);
            var shopDataAccess = new ShopDataAccess(contextModel);
            // The dish cache is always cleared. After that, shopNo "0" clears the merchant-wide
            // config cache, and any other value clears only that shop's config cache.
            dishDataAccess.ClearDishCache();

            Logger.Info("总部发出清理缓存指令，扫码点餐服务开始清理缓存 merchantNo：" + merchantNo + " shopNo:" + shopNo);
            if (shopNo == "0")
            {
                shopDataAccess.ClearMerchantConfigCache();
            }
            else
            {

                shopDataAccess.ClearConfigCache();
            }
            Logger.Info("缓存清理完成！");
            return new APIResult()
                  {
                      Success = true,
                  };
        }

    }
}
