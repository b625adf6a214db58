/*
 * Builds the set-meal, special-price, promotion and menu data for the merchant and shop held in
 * ContextAccess._context. Rows come from SQL or typed queries run through a context taken from
 * ContextAccess._dbInfo, and are grouped into dictionaries keyed by branch and by "dishNo_spec".
 * Each method first asks DatabaseInfoMgr.Manager for a cached object under a key that begins with
 * the merchant number, and rebuilds from the database when nothing comes back (for the dish list,
 * also when the cached list is empty). Time-of-day and weekday validity is checked against
 * DateTime.Now after the lookup, so grouped data can be reused while the flags follow the clock.
 * GetMerchantDishList calls GetSpecialPrice and GetDishPromotions, merges their results into the
 * dish rows, and caches the page list and a price index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Core;
using EVMETOR.Core.Data.Flying;
using System.Data;
using EVMETOR.Food.Mobile.Middleware;
using EVMETOR.Food.Mobile.Middleware.Entities;

namespace EVMETOR.Food.Mobile.Service.DataAccess
{
    /// <summary>
    /// Supplies the base dish data access with these overrides. Every cache key here is built from
    /// a constant on DishDataAccess.
    /// </summary>
    public class XSK_DishDataAccess : DataAccess.IDataAccess.BaseDishDataAccess
    {
        /// <summary>
        /// The wrapped DishDataAccess goes straight to the base class. This class keeps no fields
        /// of its own.
        /// </summary>
        public XSK_DishDataAccess(DishDataAccess access) : base(access) { }
        /// <summary>
        /// Returns the component rows of one set meal, or null when suitNo has none. The rows are
        /// picked from a dictionary grouped from one query over every suit. The keys are trimmed
        /// suit numbers, so a suitNo with trailing blanks finds nothing.
        /// </summary>
        public override List<DishSuitItemModel> GetSuitInfo(string suitNo)
        {
            // The key holds only the merchant number, so one dictionary covers all suits of that
            // merchant.
            var key = string.Format("{0}_{1}", ContextAccess._context.MerchantNo, DishDataAccess.DISH_SUIT_CACHE_KEY);
            var dic = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, List<DishSuitItemModel>>>(key);
            if (dic == null)
            {
                dic = new Dictionary<string, List<DishSuitItemModel>>();
                // isnull turns a missing item number into -1 and a missing quantity into 1. The
                // ORDER BY yields rows by suit and then by suit item, so each list built below is
                // in item order.
                var sql = @"SELECT cast(isnull(a.[int_suititem],-1)as varchar(20)) SuitItem
      ,a.[ch_suitno] SuitNo
      ,c.vch_dishname SuitItemName
      ,isnull(a.[num_num],1) Num
      ,b.[int_flowID]  FlowId
      ,b.[ch_dishno] DishNo
      ,b.[vch_spec] Spec
      ,isnull(b.[num_price_add],0) PriceAdd
      ,b.[ch_default] [Default]
  FROM  cybr_bt_dish_suititem a 
  join cybr_bt_dish_suit b on a.ch_suitno=b. [ch_suitno] and a.[int_suititem]=b.[int_suititem] 
  join cybr_bt_dish c on c.[ch_dishno]=b.[ch_dishno]
  order by b.[ch_suitno],a.int_suititem";
                var context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                var list = context.SqlQuery<DishSuitItemModel>(sql, CommandType.Text).ToList();
                foreach (var item in list)
                {
                    // Suit numbers come back blank-padded from the char column. Trimming them lets
                    // the keys match a trimmed suitNo.
                    item.SuitNo = item.SuitNo.Trim();
                    // A row whose item number fell back to the -1 default is dropped and never
                    // reaches any list.
                    if (item.SuitItem == "-1")
                        continue;
                    if (!dic.ContainsKey(item.SuitNo))
                    {
                        dic.Add(item.SuitNo, new List<DishSuitItemModel>());
                    }
                    dic[item.SuitNo].Add(item);
                }
            }
            if (dic.ContainsKey(suitNo))
                return dic[suitNo];
            else
                return null;
        }

        /// <summary>
        /// Returns the current shop's special prices keyed "dishNo_spec", or null when the shop has
        /// none. Each list runs from the most recently operated special to the oldest. Available is
        /// recomputed on every call, so at most one entry per dish ends up true.
        /// </summary>
        public override Dictionary<string, List<SpecialPriceModel>> GetSpecialPrice()
        {
            var shopNo = ContextAccess._context.ShopNo;
            // The key is per merchant, so the cached dictionary holds every branch. The shop
            // filter is applied after the lookup.
            var key = string.Format("{0}_{1}", ContextAccess._context.MerchantNo, DishDataAccess.DISH_SPRICE_CACHE_KEY);
            var shopDic = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, Dictionary<string, List<SpecialPriceModel>>>>(key);
            if (shopDic == null)
            {
                shopDic = new Dictionary<string, Dictionary<string, List<SpecialPriceModel>>>();
                // At query time the SQL keeps specials that are inside their date range, in state
                // 'N', with member type 'N' or blank, and inside their time-of-day window. The
                // result can be reused later, so the time and weekday checks are repeated in code
                // below. ORDER BY dt_operdate desc puts the newest special first in each list.
                var sql = @"SELECT a.ch_dishno DishNo,a.vch_spec Spec,a.num_price1 Price,b.ch_branchno ShopNo, dt_starttime BeginTime,dt_endtime EndTime,
a.[ch_sun] Sun,a.[ch_mon] Mon,a.[ch_tues] Tue,a.[ch_wed] Wed,a.[ch_thurs] Thu,a.[ch_friday] Fri,a.[ch_sat] Sat
  FROM cyhq_bt_dish_special a 
  join cyhq_bt_dish_special_branch b on a.int_flowID=b.int_flowid 
  where  dt_begin<= GETDATE() and dt_end>=getdate() 
  and ch_state='N' and (ch_m_typeno='N' or ch_m_typeno='')
  and CONVERT(varchar, dt_starttime, 24) <= CONVERT(varchar, GETDATE(), 24)
    and CONVERT(varchar, dt_endtime, 24) >= CONVERT(varchar, GETDATE(), 24)
  order by dt_operdate desc";

                var context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);

                var dishs = context.SqlQuery<SpecialPriceModel>(sql, CommandType.Text).ToList();

                foreach (var p in dishs)
                {
                    if (!shopDic.ContainsKey(p.ShopNo))
                    {
                        shopDic.Add(p.ShopNo, new Dictionary<string, List<SpecialPriceModel>>());
                    }
                    // The key is the trimmed dish number plus the spec as returned. It matches the
                    // "ID_DishSpec" key that GetMerchantDishList builds after trimming the dish
                    // ID.
                    var dishid = string.Format("{0}_{1}", p.DishNo.Trim(), p.Spec);
                    if (!shopDic[p.ShopNo].ContainsKey(dishid))
                    {
                        shopDic[p.ShopNo].Add(dishid, new List<SpecialPriceModel>());
                    }
                    shopDic[p.ShopNo][dishid].Add(p);
                }
            }
            // This validity pass runs on every call, so the same grouped entries can give
            // different flags as the clock moves.
            if (shopDic.ContainsKey(shopNo))
            {
                var dic = shopDic[shopNo];
                foreach (var pris in dic.Values)
                {
                    // has records that an earlier entry in this dish's list is already available.
                    var has = false;
                    foreach (var pri in pris)
                    {
                        //看是否有效
                        pri.Available = true;
                        // Only the time-of-day parts of BeginTime and EndTime are compared, and
                        // the dates are ignored. An entry outside the window is cleared, but it
                        // still goes through the weekday check.
                        if (!(DateTime.Now.TimeOfDay >= pri.BeginTime.TimeOfDay && DateTime.Now.TimeOfDay <= pri.EndTime.TimeOfDay))
                        {
                            pri.Available = false;
                        }
                        // If no weekday flag is set, the entry applies every day. Otherwise
                        // today's flag must be set, or Available is cleared. Example: only Mon and
                        // Fri set and today is Wednesday, so no goto fires and Available is set to
                        // false.
                        if (pri.Sun.IsTrue() || pri.Mon.IsTrue() || pri.Tue.IsTrue() || pri.Wed.IsTrue() || pri.Thu.IsTrue() || pri.Fri.IsTrue() || pri.Sat.IsTrue())
                        {
                            if (pri.Sun.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
                                    goto DayChecked;
                            }
                            if (pri.Mon.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Monday)
                                    goto DayChecked;
                            }
                            if (pri.Tue.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Tuesday)
                                    goto DayChecked;
                            }
                            if (pri.Wed.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Wednesday)
                                    goto DayChecked;
                            }
                            if (pri.Thu.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Thursday)
                                    goto DayChecked;
                            }
                            if (pri.Fri.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Friday)
                                    goto DayChecked;
                            }
                            if (pri.Sat.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                                    goto DayChecked;
                            }
                            pri.Available = false;
                        }
                    // Only the first available entry in each list stays available, and every later
                    // one is cleared. Example: the list is [A newest, Mon only; B, every day; C,
                    // every day] and today is Tuesday. A fails the weekday check, B keeps
                    // Available as the first valid entry, and C is cleared although it is valid.
                    DayChecked:
                        if (pri.Available && !has)
                        {
                            has = true;
                        }
                        else
                        {
                            pri.Available = false;
                        }
                    }
                }
                return dic;
            }
            return null;
        }


        /// <summary>
        /// Returns the current shop's gift and trade-up promotions keyed "dishNo_spec", or null
        /// when the shop has none. Available is recomputed on every call. Unlike GetSpecialPrice,
        /// every valid entry for a dish stays available.
        /// </summary>
        public override Dictionary<string, List<DishPromotionModel>> GetDishPromotions()
        {
            var shopNo = ContextAccess._context.ShopNo;
            var key = string.Format("{0}_{1}", ContextAccess._context.MerchantNo, DishDataAccess.DISH_PROMOTION_CACHE_KEY);
            var shopDic = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, Dictionary<string, List<DishPromotionModel>>>>(key);
            if (shopDic == null)
            {
                shopDic = new Dictionary<string, Dictionary<string, List<DishPromotionModel>>>();
                // The first branch of the union yields gift rows with PromotionType '1' and no
                // added price. The second yields trade-up rows with PromotionType '2', where
                // PriceAdd is the extra amount. A gift row whose branch join finds nothing gets a
                // null ShopNo and, like a trade-up without branch, applies to no branch.
                var sql = @"SELECT 
					a.[ch_sun] Sun
					,a.[ch_mon] Mon
					,a.[ch_tues] Tue
					,a.[ch_wed] Wed
					,a.[ch_thurs] Thu
					,a.[ch_friday] Fri
					,a.[ch_sat] Sat
					,a.[dt_begintime] BeginTime
					,a.[dt_endtime]   EndTime
				  ,cast(a.int_flowID as varchar(36)) SheetNo
                  ,a.[ch_dishno] DishNo
                  ,a.[vch_spec] Spec
                  ,0 PriceAdd
                  ,'1' PromotionType
                  ,a.ch_presentno SubDishNo
                  ,a.vch_pre_spec SubDishSpec
                  ,a.num_num SubDishNum
                  ,c.[ch_branchno] ShopNo
                  ,d.vch_dishname SubDishName
              FROM cyhq_bt_dish_present a
              left join cyhq_bt_dish_present_branch c on a.int_flowID=c.int_flowID
              left join cybr_bt_dish d on a.ch_presentno=d.ch_dishno
               where  ch_state='N'  and dt_begin<= GETDATE() and dt_end>=getdate()
               union all
               SELECT 
					a.[ch_sun] Sun
					,a.[ch_mon] Mon
					,a.[ch_tues] Tue
					,a.[ch_wed] Wed
					,a.[ch_thurs] Thu
					,a.[ch_friday] Fri
					,a.[ch_sat] Sat
					,a.[dt_begintime] BeginTime
					,a.[dt_endtime]   EndTime
				  ,cast(a.[ch_sheetno] as varchar(36)) SheetNo
                  ,a.[ch_dishno] DishNo
                  ,a.[vch_spec] Spec
                  ,a.[num_amt] PriceAdd
                  ,'2' PromotionType
                  ,b.[ch_dishno] SubDishNo
                  ,b.[vch_spec] SubDishSpec
                  ,b.[num_num] SubDishNum
                  ,c.[ch_branchno] ShopNo
                  ,d.vch_dishname SubDishName
              FROM t_bt_dish_promotion_master a
              join t_bt_dish_promotion_detail b on a.ch_sheetno=b.ch_sheetno
              join t_bt_dish_promotion_branch c on a.ch_sheetno=c.ch_sheetno
              join dbo.cybr_bt_dish d on b.ch_dishno=d.ch_dishno
               where  ch_state='Y' and ch_stop='N' and dt_begin<= GETDATE() and dt_end>=getdate() ";

                var context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);

                // The query has no ORDER BY, so the order of entries within a list depends on the
                // database. GetMerchantDishList labels a dish from the first available entry, so
                // that order decides the label.
                var promotions = context.SqlQuery<DishPromotionModel>(sql, CommandType.Text).ToList();

                foreach (var p in promotions)
                {
                    // Skipping here also keeps a null key away from ContainsKey, which throws on
                    // null.
                    if (p.ShopNo == null)
                    {
                        continue;
                    }
                    if (!shopDic.ContainsKey(p.ShopNo))
                    {
                        shopDic.Add(p.ShopNo, new Dictionary<string, List<DishPromotionModel>>());
                    }
                    // This is the same "dishNo_spec" key shape as in GetSpecialPrice, with the
                    // dish number trimmed and the spec untouched.
                    var dishid = string.Format("{0}_{1}", p.DishNo.Trim(), p.Spec);
                    if (!shopDic[p.ShopNo].ContainsKey(dishid))
                    {
                        shopDic[p.ShopNo].Add(dishid, new List<DishPromotionModel>());
                    }
                    shopDic[p.ShopNo][dishid].Add(p);
                }
            }
            // The time-of-day and weekday rules are the same as in GetSpecialPrice and run against
            // DateTime.Now on each call.
            if (shopDic.ContainsKey(shopNo))
            {
                var dic = shopDic[shopNo];
                foreach (var pris in dic.Values)
                {
                    foreach (var pro in pris)
                    {
                        //看是否有效
                        pro.Available = true;
                        if (!(DateTime.Now.TimeOfDay >= pro.BeginTime.TimeOfDay && DateTime.Now.TimeOfDay <= pro.EndTime.TimeOfDay))
                        {
                            pro.Available = false;
                        }
                        if (pro.Sun.IsTrue() || pro.Mon.IsTrue() || pro.Tue.IsTrue() || pro.Wed.IsTrue() || pro.Thu.IsTrue() || pro.Fri.IsTrue() || pro.Sat.IsTrue())
                        {
                            if (pro.Sun.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
                                    goto DayChecked;
                            }
                            if (pro.Mon.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Monday)
                                    goto DayChecked;
                            }
                            if (pro.Tue.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Tuesday)
                                    goto DayChecked;
                            }
                            if (pro.Wed.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Wednesday)
                                    goto DayChecked;
                            }
                            if (pro.Thu.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Thursday)
                                    goto DayChecked;
                            }
                            if (pro.Fri.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Friday)
                                    goto DayChecked;
                            }
                            if (pro.Sat.IsTrue())
                            {
                                if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                                    goto DayChecked;
                            }
                            pro.Available = false;
                        }
                    // A label must precede a statement, so the empty block gives the gotos their
                    // target. No first-only filtering follows here.
                    DayChecked:
                        { }
                    }
                }
                return dic;
            }
            return null;
        }

        /// <summary>
        /// Returns the first whole-order promotion for the current shop that is valid at this
        /// moment, with its excluded types and detail lines loaded. Returns null when none fits.
        /// Candidates are tried newest operate date first, then by promotion number descending.
        /// </summary>
        public override PromotionModel GetPromotion()
        {
            var shopNo = ContextAccess._context.ShopNo;
            var cacheKey = string.Format("{0}_{1}", ContextAccess._context.MerchantNo, DishDataAccess.PROMOTIONS_CACHE_KEY);
            // context stays null on a cache hit. It is opened below only when excluded types or
            // details still have to be loaded.
            IDbContext context = null;

            var dic = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, List<PromotionModel>>>(cacheKey);
            if (dic == null)
            {
                context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                dic = new Dictionary<string, List<PromotionModel>>();
                // This keeps promotions with Mflag "1", Stopflag "N" and State "Y" whose
                // Begindate..Enddate range contains now. Time of day and weekdays are checked
                // further down.
                var list = context.Query<TPromotion>().Where(a => a.Mflag == "1" && a.Stopflag == "N" && a.State== "Y" && a.Begindate<=DateTime.Now && a.Enddate>=DateTime.Now).OrderByDesc(a=>a.Operatedate).ThenByDesc(a=>a.Promotionno).ToList();
                var models = list.Map<List<PromotionModel>>();
                context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                var shops = context.Query<TPromotionBranch>().ToList();

                // A model is added to the list of every branch whose branch row carries its
                // promotion number, so those branches share one model object. A promotion without
                // branch rows lands in no list.
                foreach (var model in models)
                {
                    var promotionno = model.Promotionno;
                    var tmps = shops.Where(a => a.Promotionno == promotionno);
                    foreach (var shop in tmps)
                    {
                        if (!dic.ContainsKey(shop.Branchno))
                        {
                            dic.Add(shop.Branchno, new List<PromotionModel>());
                        }
                        dic[shop.Branchno].Add(model);
                    }
                        
                }
            }

            if (dic.ContainsKey(shopNo))
            {
                var promotions = dic[shopNo];
                // The loop returns the first promotion that passes both checks, so the query order
                // decides which promotion wins.
                foreach (var item in promotions)
                {
                    bool available = true;
                    if (!(DateTime.Now.TimeOfDay >= item.Begintime.TimeOfDay && DateTime.Now.TimeOfDay <= item.Endtime.TimeOfDay))
                    {
                        available = false;
                    }
                    // This is the weekday rule used above: if no flag is set, any day fits;
                    // otherwise today's flag must be set.
                    if (item.Sun.IsTrue() || item.Mon.IsTrue() || item.Tue.IsTrue() || item.Wed.IsTrue() || item.Thu.IsTrue() || item.Fri.IsTrue() || item.Sat.IsTrue())
                    {
                        if (item.Sun.IsTrue())
                        {
                            if (DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
                                goto DayChecked;
                        }
                        if (item.Mon.IsTrue())
                        {
                            if (DateTime.Now.DayOfWeek == DayOfWeek.Monday)
                                goto DayChecked;
                        }
                        if (item.Tue.IsTrue())
                        {
                            if (DateTime.Now.DayOfWeek == DayOfWeek.Tuesday)
                                goto DayChecked;
                        }
                        if (item.Wed.IsTrue())
                        {
                            if (DateTime.Now.DayOfWeek == DayOfWeek.Wednesday)
                                goto DayChecked;
                        }
                        if (item.Thu.IsTrue())
                        {
                            if (DateTime.Now.DayOfWeek == DayOfWeek.Thursday)
                                goto DayChecked;
                        }
                        if (item.Fri.IsTrue())
                        {
                            if (DateTime.Now.DayOfWeek == DayOfWeek.Friday)
                                goto DayChecked;
                        }
                        if (item.Sat.IsTrue())
                        {
                            if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                                goto DayChecked;
                        }
                        available = false;
                    }
                DayChecked:
                    if (available )
                    {
                        // ExcludeTypes and Details are loaded once per model object. A non-null
                        // list, even an empty one, counts as already loaded.
                        if (item.ExcludeTypes == null)
                        {
                            item.ExcludeTypes = new List<string>();
                            if (context == null)
                                context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                            var exclude = context.Query<TPromotionType>().Where(a => a.Promotionno == item.Promotionno).ToList();
                            if (exclude != null)
                            {
                                var exModels = exclude.Map<List<PromotionTypeModel>>();
                                if (exModels.Count > 0)
                                {
                                    foreach (var ex in exModels)
                                    {
                                        // Type numbers are stored trimmed of their char padding.
                                        item.ExcludeTypes.Add(ex.Typeno.Trim());
                                    }
                                }
                            }
                        }

                        if (item.Details == null)
                        {
                            item.Details = new List<PromotionProModel>();
                            if (context == null)
                                context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                            // Detail lines are kept in Id order.
                            var details = context.Query<TPromotionPro>().Where(a => a.Promotionno == item.Promotionno).OrderBy(a => a.Id).ToList();
                            if (details != null)
                            {
                                var detailModels = details.Map<List<PromotionProModel>>();
                                item.Details.AddRange(detailModels);
                            }
                        }
                        return item;
                    }
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Builds the current shop's menu page list. A category header row comes before its dishes,
        /// and the spec rows of one dish fold into a single entry. Special-price, half-price, gift
        /// and trade-up marks are added, and a leading discount header appears when any applies.
        /// The list is cached per merchant and shop, with a "dishId_spec" price index cached beside
        /// it.
        /// </summary>
        public override List<PageDishModel> GetMerchantDishList()
        {
            var key = string.Format("{0}_{1}_{2}", ContextAccess._context.MerchantNo, ContextAccess._context.ShopNo, DishDataAccess.DISH_CACHE_KEY);

            var list = DatabaseInfoMgr.Manager.GetCache<List<PageDishModel>>(key);
            // An empty cached list counts as a miss, so a shop with no dishes is queried again on
            // each call.
            if (list == null || list.Count == 0)
            {
                var context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);

                // If ScanCodeShowType_<shopNo> holds "1", dishes are grouped by series name. Any
                // other value, or no row at all, groups them by type name.
                var type = context.Session.ExecuteScalar("SELECT [vch_value] FROM  [cybr_sys_parameter] where [vch_parameter]=@parameter", CommandType.Text, new FakeParameter("@parameter", "ScanCodeShowType_" + ContextAccess._context.ShopNo));
                var isTypeName = true;
                if (type != null)
                {
                    if (type.ToString() == "1")
                    {
                        isTypeName = false;
                    }
                }
                //是否有下架功能（为了兼容旧有商户，下架功能为后面新增的）
                var offtableCount = Convert.ToInt32(context.Session.ExecuteScalar("select COUNT(0)FROM sysobjects where id = object_id('[cybr_bt_offshelvesManagement]')", CommandType.Text));
                // When the off-shelf table exists, the dish query joins it and keeps a dish only
                // if it has no off-shelf row or that row's status is '1'.
                var hasOffTable = offtableCount > 0;

                list = new List<PageDishModel>();
                var dishes = new List<PageDishModel>();

                // The query keeps dishes downloaded to this branch with their branch price,
                // ch_stopflag 'N' and ch_curflag 'N'. The Type column holds the type or series
                // name according to isTypeName.
                dishes.AddRange(context.SqlQuery<PageDishModel>(@"select 
              b.ch_dishno ID, 
              b.ch_halfflag HalfFlag,
              b.ch_suitflag IsSuit,
              b.vch_dishname Name,
              c.ch_typeno TypeNo," + (isTypeName ? "c.vch_typename [Type]," : "e.vch_seriesname [Type],") + @"a.vch_spec DishSpec,
              a.num_price1 Price,
              d.ch_dishno Pic,
              d.vch_memo [Desc],
              b.ch_electscale Elect,
              x.vch_unitname Unit
              from  t_hq_dish_download o
              join  t_hq_dish_price a on o.ch_branchno = a.ch_branchno and o.ch_dishno = a.ch_dishno and o.vch_spec=a.vch_spec
              join cybr_bt_dish b on a.ch_dishno=b.ch_dishno
              join cybr_bt_dish_type c on b.ch_typeno=c.ch_typeno
              join cybr_bt_dish_series e on b.ch_seriesno=e.ch_seriesno
              left join cybr_bt_dish_unit x on x.ch_unitno=b.ch_unitno
              left join BD_DishPicture d on d.ch_dishno=b.ch_dishno " + (hasOffTable ? " LEFT JOIN [cybr_bt_offshelvesManagement] f ON f.ch_dishno=o.ch_dishno AND f.ch_branchno=o.ch_branchno AND f.vch_spec=o.vch_spec " : " ") + @"where  b.ch_stopflag='N' and b.ch_curflag='N' and o.ch_branchno=@shopno " + (hasOffTable ? @"and  (f.ch_status IS NULL OR f.ch_status ='1')" : "")

                     , CommandType.Text, new FakeParameter("@shopno", ContextAccess._context.ShopNo)));

                //菜品预警
                var disWarns = context.SqlQuery<DishWarn>(@"SELECT ch_dishno dishno,ISNULL(vch_spec,'') spec,num_warn numwarm FROM cyhq_u_dish_warn WHERE ch_branchno=@ch_branchno  AND ch_state='1' AND (GETDATE() <dt_end OR dt_end IS NULL)", CommandType.Text, new FakeParameter("@ch_branchno", ContextAccess._context.ShopNo)).ToList();
                // Warned dishes are removed outright. They match on the trimmed dish number and
                // the exact spec, and a null warning spec counts as ''.
                disWarns.ForEach(p => dishes.RemoveAll(item => item.ID.Trim() == p.dishno.Trim() && item.DishSpec == p.spec));

                //读取备注类型是否有ch_multiselect字段
                var multiSelectCount = Convert.ToInt32(context.Session.ExecuteScalar("select COUNT(0) FROM syscolumns WHERE id = OBJECT_ID('cybr_cp_memo_type') AND name = 'ch_multiselect'", CommandType.Text));
                var hasMultiSelect = multiSelectCount > 0;
                var types = new List<string>();
                // Behaviors are loaded for all dishes, not per branch. They are matched to dishes
                // by trimmed dish number in the loop below.
                var behaviors = context.SqlQuery<DishBehavior>(@"SELECT 
              d.ch_dishno DishNo
              ,a.[ch_no] BehaviorNo
              ,a.[vch_print_memo] BehaviorName
              ,a.[ch_typeno] BehaviorTypeNo
              ,b.vch_typename BehaviorTypeName " + (hasMultiSelect ? ",b.ch_multiselect MultiSelect " : ",'Y' MultiSelect ") + @",a.ch_qtyflag QtyFlag
              ,a.num_price AddPrice
              FROM [cybr_cp_dish_memo] d
              join cybr_cp_memo a on a.ch_no=d.ch_memono
              join cybr_cp_memo_type b on a.ch_typeno=b.ch_typeno", CommandType.Text).ToList();

                // The tea-water charge table is optional as well. When it is missing, no dish is
                // flagged as IsWaterFee.
                var watertableCount = Convert.ToInt32(context.Session.ExecuteScalar("select COUNT(0)FROM sysobjects where id = object_id('cyhq_dish_teawatercharge')", CommandType.Text));
                var hasWaterTable = watertableCount > 0;

                if (hasWaterTable)
                {
                    var waterFees = context.SqlQuery<WaterTeeFee>(@"SELECT ch_branchno BranchNo,ch_dishno DishNo,vch_spec Spec  FROM cyhq_dish_teawatercharge WHERE ch_branchno=@shopno AND ISNULL(ch_state,'Y')!='N'", CommandType.Text, new FakeParameter("@shopno", ContextAccess._context.ShopNo)).ToList();
                    foreach (var fee in waterFees)
                    {
                        // Only the first matching dish row is flagged, with number and spec
                        // trimmed on both sides. A null spec is read as ''.
                        var item = dishes.FirstOrDefault(a => a.ID.Trim() == fee.DishNo.Trim() && a.DishSpec.Trim() == (fee.Spec ?? "").Trim());
                        if (item != null)
                        {
                            item.IsWaterFee = "Y";
                        }
                    }
                }
                // Both helpers return null when the shop has no entries, which is why each is
                // checked for null below.
                var specs = GetSpecialPrice();
                var proms = GetDishPromotions();
                var hasDiscount = false;
                // prices maps "ID_spec" to the first dish row with that key. It is cached at the
                // end under a merchant-and-shop key.
                var prices = new Dictionary<string, PageDishModel>();

                // Sorting by TypeNo and then ID keeps the spec rows of one dish next to each
                // other, so the first row creates the entry and later rows add specs to it.
                foreach (var item in dishes.OrderBy(a => a.TypeNo).ThenBy(a => a.ID))
                {
                    // Trimming turns the char-padded numbers into the form used in the price,
                    // special-price and promotion keys.
                    item.ID = item.ID.Trim();
                    item.TypeNo = item.TypeNo.Trim();
                    var priceId = string.Format("{0}_{1}", item.ID, item.DishSpec);
                    if (!prices.ContainsKey(priceId))
                    {
                        prices.Add(priceId, item);
                    }
                    // A header row is added the first time a category name appears, using that
                    // name as its ID and Name with an empty Type. It is added only if the category
                    // has some dish not flagged as a water fee. A category made only of water-fee
                    // dishes gets no header, but its dishes are still listed.
                    if (!types.Contains(item.Type))
                    {
                        if (dishes.Where(p => p.Type == item.Type).Any(p => p.IsWaterFee != "Y"))
                        {
                            types.Add(item.Type);
                            list.Add(new PageDishModel()
                            {
                                ID = item.Type,
                                Name = item.Type,
                                Type = ""
                            });
                        }
                    }
                    var isSuit = item.IsSuit == "Y";
                    // find is an earlier entry for the same dish ID. Header rows use the category
                    // name as their ID.
                    var find = list.FirstOrDefault(a => a.ID == item.ID);
                    SpecModel spc = null;
                    // The first row of a dish becomes the list entry itself. It carries its
                    // behaviors ordered by behavior type number, and Behaviors stays null when
                    // there are none.
                    if (find == null)
                    {
                        var behave = behaviors.Where(a => a.DishNo.Trim() == item.ID).OrderBy(a => a.BehaviorTypeNo);
                        if (behave.Count() > 0)
                        {
                            item.Behaviors = new List<DishBehavior>();
                            item.Behaviors.AddRange(behave);
                        }
                        list.Add(item);
                        find = item;
                    }
                    else
                    {
                        // On the second spec, the Spec list is seeded from the first row so that
                        // it covers every spec. The seed copies find.Price as it stands, which
                        // already holds the special price if the first spec got one, and it gets
                        // no OldPrice.
                        if (find.Spec == null)
                        {
                            find.Spec = new List<SpecModel>();
                            find.Spec.Add(new SpecModel()
                            {
                                Name = find.DishSpec,
                                Price = find.Price,
                                IsWaterFee = find.IsWaterFee,
                            });
                        }
                        spc = new SpecModel()
                        {
                            Name = item.DishSpec,
                            Price = item.Price,
                            IsWaterFee = item.IsWaterFee,
                        };
                        find.Spec.Add(spc);
                        // The entry keeps IsWaterFee "Y" only while the first row and every later
                        // spec row are flagged. One unflagged spec clears it, and a flagged later
                        // spec never sets it.
                        if (string.IsNullOrEmpty(item.IsWaterFee))
                        {
                            find.IsWaterFee = "";
                        }
                        // The specs are sorted before any special price is applied to the new spec
                        // below, so this spec's place follows its list price.
                        find.Spec = find.Spec.OrderBy(a => a.Price).ToList();
                    }

                    // This key matches the keys of prices and of the special-price and promotion
                    // dictionaries, since ID was trimmed above.
                    var specialPriceKey = string.Format("{0}_{1}", item.ID, item.DishSpec);
                    if (!isSuit)
                    {
                        if (specs != null && specs.ContainsKey(specialPriceKey))
                        {
                            // GetSpecialPrice leaves at most one entry available per key, so this
                            // takes that one or nothing.
                            var s = specs[specialPriceKey].FirstOrDefault(a => a.Available == true);
                            if (s != null)
                            {
                                hasDiscount = true;
                                // spc is set only for the second and later spec rows. For the
                                // first row the special price goes onto the entry itself, and in
                                // both cases OldPrice keeps the list price.
                                if (spc != null)
                                {
                                    spc.OldPrice = spc.Price;
                                    spc.Price = s.Price;
                                }
                                else
                                {
                                    find.OldPrice = find.Price;
                                    find.Price = s.Price;
                                }
                                // The special-price label is added once per dish, even when
                                // several specs have specials.
                                if (string.IsNullOrEmpty(find.DiscountInfo))
                                {
                                    find.DiscountInfo = "特价";
                                }
                                else
                                {
                                    if (!find.DiscountInfo.Contains("特价"))
                                    {
                                        find.DiscountInfo = string.Format("{0} {1}", find.DiscountInfo, "特价");
                                    }
                                }
                            }
                        }
                        // Half-price marking is skipped only when the label equals the
                        // special-price text exactly, and then HalfFlag is forced to "N". Example:
                        // a half-flagged first spec without a special gets the half-price label.
                        // If a later spec then gets a special, the label holds both texts and
                        // HalfFlag stays as it was.
                        if (find.DiscountInfo != "特价")
                        {
                            if (find.HalfFlag.IsTrue())
                            {
                                hasDiscount = true;
                                if (string.IsNullOrEmpty(find.DiscountInfo))
                                {
                                    find.DiscountInfo = "偶数份半价";
                                }
                                else
                                {
                                    if (!find.DiscountInfo.Contains("偶数份半价"))
                                    {
                                        find.DiscountInfo += " 偶数份半价";
                                    }
                                }
                            }
                        }
                        else
                        {
                            find.HalfFlag = "N";
                        }
                        var isSpecialDiscount = false;
                        if (find.DiscountInfo == null)
                        {
                            isSpecialDiscount = false;
                        }
                        else
                        {
                            isSpecialDiscount = find.DiscountInfo.Contains("特价");
                        }
                        // Gift or trade-up promotions are attached only when the dish has no
                        // special-price label and HalfFlag is exactly "N".
                        if (!isSpecialDiscount && find.HalfFlag == "N")
                        {
                            if (proms != null && proms.ContainsKey(specialPriceKey))
                            {
                                // hasDiscount is set as soon as the key exists, even if none of
                                // its promotions is available right now.
                                hasDiscount = true;
                                var availablePromotions = proms[specialPriceKey].Where(a => a.Available);
                                if (availablePromotions.Count() > 0)
                                {
                                    // The first available promotion sets the label: type "1" gives
                                    // the gift text, and any other type gives trade-up. Every
                                    // available promotion is appended, so a multi-spec dish
                                    // collects the promotions of each spec row and the last spec
                                    // row's label wins.
                                    if (availablePromotions.FirstOrDefault().PromotionType == "1")
                                    {
                                        find.DiscountInfo = "买赠";
                                    }
                                    else
                                    {
                                        find.DiscountInfo = "换购";
                                    }
                                    if (find.Promotions == null)
                                    {
                                        find.Promotions = new List<DishPromotionModel>();
                                    }
                                    find.Promotions.AddRange(availablePromotions);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Set-meal dishes skip all discount handling and get HalfFlag "N".
                        find.HalfFlag = "N";
                    }
                }
                if (hasDiscount)
                {
                    // The "topDiscount" header goes first when any dish had a special price, a
                    // half-price mark or a promotion key.
                    list.Insert(0, new PageDishModel()
                    {
                        ID = "topDiscount",
                        Name = "优惠",
                        Type = ""
                    });
                }
                // Both cache entries are written only on a rebuild. A cache hit returns the stored
                // list unchanged.
                DatabaseInfoMgr.Manager.AddCache(key, list);
                //价格根据门店号存储
                var priceKey = string.Format("{0}_{1}_{2}", ContextAccess._context.MerchantNo, ContextAccess._context.ShopNo, DishDataAccess.DISH_PRICE_CACHE_KEY);
                DatabaseInfoMgr.Manager.AddCache(priceKey, prices);
            }
            return list;
        }
    }
}
