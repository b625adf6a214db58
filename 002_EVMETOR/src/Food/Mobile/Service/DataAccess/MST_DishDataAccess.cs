/*
 * Loads dish data for the current merchant and shop and caches it under keys built from the
 * merchant number, plus the shop number for the menu. This covers suit contents, special prices,
 * dish promotions and order-level promotions. Rows are read in bulk from SQL Server, grouped by
 * suit number or by shop and "dish_spec", and then narrowed to the current shop. Each entry is
 * checked against the current time of day and weekday, and the result is written onto the model's
 * Available flag or used to pick a promotion. GetMerchantDishList builds the shop's menu from
 * dish, sold-out, behavior and tea-fee tables, then layers on the results of GetSpecialPrice and
 * GetDishPromotions. It caches both the menu and a dish-spec lookup.
 */
using EVMETOR.Core;
using EVMETOR.Core.Data.Flying;
using EVMETOR.Core.Data.Mapping;
using EVMETOR.Food.Mobile.Middleware.Entities;
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Food.Mobile.Service.DataAccess.IDataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace EVMETOR.Food.Mobile.Service.DataAccess
{
    /// <summary>
    /// Every override reads the merchant and shop numbers from ContextAccess._context and opens
    /// database contexts through ContextAccess._dbInfo for the current request.
    /// </summary>
    public class MST_DishDataAccess : BaseDishDataAccess
    {
        /// <summary>
        /// The DishDataAccess instance goes only to the base constructor; this class keeps no state
        /// of its own.
        /// </summary>
        public MST_DishDataAccess(DishDataAccess access)
            : base(access)
        { 
        }
        /// <summary>
        /// Looks up the item rows of one suit (set dish), loading and grouping every suit's items
        /// when the cache has nothing under the merchant key.
        /// </summary>
        public override List<DishSuitItemModel> GetSuitInfo(string suitNo)
        {
            // The key holds the merchant number but not the shop number, so every shop of a
            // merchant reads the same suit data; for merchant "M01" it is "M01_" followed by
            // DISH_SUIT_CACHE_KEY.
            var key = string.Format("{0}_{1}", ContextAccess._context.MerchantNo, DishDataAccess.DISH_SUIT_CACHE_KEY);
            var temp = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, List<DishSuitItemModel>>>(key);
            if (temp == null)
            {
                temp=new Dictionary<string,List<DishSuitItemModel>>();
                // The query reads every suit in one pass, ordered by suit and then by suit item,
                // so each grouped list comes out in item order; the item number is cast to text in
                // SQL.
                var sql = @"SELECT cast(a.[int_suititem] as varchar(20)) SuitItem
      ,a.[ch_suitno] SuitNo
      ,c.vch_dishname SuitItemName
      ,a.[num_num] Num
      ,b.[int_flowID]  FlowId
      ,b.[ch_dishno] DishNo
      ,b.[vch_spec] Spec
      ,b.[num_price_add] PriceAdd
      ,b.[ch_default] [Default]
  FROM  [OM_DishSuitItem] a 
  join [OM_DishSuit] b on a.ch_suitno=b. [ch_suitno] and a.[int_suititem]=b.[int_suititem] 
  join dbo.BD_Dish c on c.[ch_dishno]=b.[ch_dishno]
  order by b.[ch_suitno],a.int_suititem";

                var context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                // SqlQuery fills DishSuitItemModel from the column aliases, so renaming an alias
                // breaks the mapping of that property.
                var all = context.SqlQuery<DishSuitItemModel>(sql).ToList();
                foreach (var item in all)
                {
                    // Rows are grouped by SuitNo, with the first row of a suit creating its list;
                    // a suit with three items ends up as one key with a list of three.
                    if (!temp.ContainsKey(item.SuitNo))
                    {
                        temp.Add(item.SuitNo, new List<DishSuitItemModel>());
                    }
                    temp[item.SuitNo].Add(item);
                }

            }
            // An unknown suit number gives null rather than an empty list, so callers must test
            // for null.
            if (temp.ContainsKey(suitNo))
            {
                return temp[suitNo];
            }
            return null;            
        }
        /// <summary>
        /// Returns the current shop's special prices grouped by "DishNo_Spec", marking at most one
        /// entry per group as Available for the present moment.
        /// </summary>
        public override Dictionary<string, List<SpecialPriceModel>> GetSpecialPrice() 
        {
            var shopNo = ContextAccess._context.ShopNo;
            var key = string.Format("{0}_{1}", ContextAccess._context.MerchantNo, DishDataAccess.DISH_SPRICE_CACHE_KEY);
            var cache = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, Dictionary<string, List<SpecialPriceModel>>>>(key);
            if (cache == null)
            {
                cache = new Dictionary <string, Dictionary<string, List<SpecialPriceModel>>>();
                // The SQL keeps rows whose date range covers today and whose daily window covers
                // the current clock time. Style 24 gives fixed-width hh:mi:ss text, so comparing
                // the strings orders them like times. Rows are ordered newest operate date first,
                // which sets the order inside each group below.
                var sql = @"SELECT a.ch_dishno DishNo,a.vch_spec Spec,a.num_price1 Price,b.ch_branchno ShopNo, dt_starttime BeginTime,dt_endtime EndTime,
a.[ch_sun] Sun,a.[ch_mon] Mon,a.[ch_tues] Tue,a.[ch_wed] Wed,a.[ch_thurs] Thu,a.[ch_friday] Fri,a.[ch_sat] Sat
  FROM [OM_SpecialPrice] a 
  join dbo.OM_SpecialPriceShop b on a.int_flowID=b.int_flowid 
  where  dt_begin<= GETDATE() and dt_end>=getdate() 
  and ch_state='N' and ch_m_typeno='N'
  and CONVERT(varchar, dt_starttime, 24) <= CONVERT(varchar, GETDATE(), 24)
    and CONVERT(varchar, dt_endtime, 24) >= CONVERT(varchar, GETDATE(), 24)
  order by dt_operdate desc";                

                var context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                var all = context.SqlQuery<SpecialPriceModel>(sql).ToList();
                foreach (var item in all)
                {
                    // Rows are nested by shop and then by "DishNo_Spec". Dish "1001" with spec
                    // "Large" in shop "S1" lands in cache["S1"]["1001_Large"].
                    if (!cache.ContainsKey(item.ShopNo))
                    {
                        cache.Add(item.ShopNo, new Dictionary<string, List<SpecialPriceModel>>());
                    }
                    // The same "DishNo_Spec" format is built in GetMerchantDishList to look
                    // entries up, so both places must keep the same pattern.
                    var key1 = string.Format("{0}_{1}", item.DishNo, item.Spec);
                    if (!cache[item.ShopNo].ContainsKey(key1))
                    {
                        cache[item.ShopNo].Add(key1, new List<SpecialPriceModel>());
                    }
                    cache[item.ShopNo][key1].Add(item);
                }
            }
            // Only the current shop's groups are judged and returned; a shop with no special
            // prices gives null.
            if (cache.ContainsKey(shopNo))
            {
                var vals=cache[shopNo];
                foreach(var list in vals.Values)
                {
                    // Tracks whether an earlier entry of this dish-spec group has already been
                    // marked Available.
                    bool isValid=false;                      
                    foreach(var item in list)
                    {
                        var available = true;
                        // The daily window is checked again at call time with inclusive bounds.
                        // With a window of 11:00 to 14:00, the entry stays available at 14:00:00
                        // and is rejected at 14:00:01.
                        if (DateTime.Now.TimeOfDay < item.BeginTime.TimeOfDay || DateTime.Now.TimeOfDay > item.EndTime.TimeOfDay)
                        {
                            available = false;
                        }
                        // When no weekday flag passes IsTrue(), the entry applies every day;
                        // otherwise today's weekday must be one of the flagged days.
                        if (item.Sun.IsTrue() || item.Mon.IsTrue() || item.Tue.IsTrue() || item.Wed.IsTrue() || item.Thu.IsTrue() || item.Fri.IsTrue() || item.Sat.IsTrue())
                        {                            
                            if (item.Sun.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
                            {
                                //ok
                            }
                            else if (item.Mon.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Monday)
                            {
                                //ok
                            }
                            else if (item.Tue.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Tuesday)
                            {
                                //ok
                            }
                            else if (item.Wed.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Wednesday)
                            {
                                //ok
                            }
                            else if (item.Thu.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Thursday)
                            {
                                //ok
                            }
                            else if (item.Fri.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Friday)
                            {
                                //ok
                            }
                            else if (item.Sat.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                            {
                                //ok
                            }
                            else
                            {
                                available = false;
                            }
                        }
                        // Only the first available entry in list order, which is the newest by
                        // operate date, gets Available = true; later matches are set false. That
                        // way FirstOrDefault(a => a.Available) in GetMerchantDishList picks the
                        // newest valid price.
                        if (available && !isValid)
                        {
                            isValid = true;
                            item.Available = available;                            
                        }
                        else
                        {
                            item.Available = false;
                        }
                    }
                }
                // The inner dictionary is returned with its entries' Available flags rewritten by
                // this call.
                return vals;
            }
            return null;
        }
        /// <summary>
        /// Returns the current shop's dish promotions grouped by "DishNo_Spec", with each entry's
        /// Available set from its daily window and weekday flags.
        /// </summary>
        public override Dictionary<string, List<DishPromotionModel>> GetDishPromotions()
        {
            var shopNo = ContextAccess._context.ShopNo;
            var key = string.Format("{0}_{1}", ContextAccess._context.MerchantNo, DishDataAccess.DISH_PROMOTION_CACHE_KEY);
            var cache = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, Dictionary<string, List<DishPromotionModel>>>>(key);
            if (cache == null)
            {
                cache = new Dictionary<string, Dictionary<string, List<DishPromotionModel>>>();
                // There is one row per promotion detail (sub-dish) per shop, so a promotion with
                // two gift dishes gives two entries in the same group. The SQL checks only the
                // date range and state flags, leaving the time of day and the weekday to the loop
                // below. It has no ORDER BY.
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
				  ,a.[ch_sheetno] SheetNo
                  ,a.[ch_dishno] DishNo
                  ,a.[vch_spec] Spec
                  ,a.[num_amt] PriceAdd
                  ,cast(a.[PromotionType] as varchar(10)) PromotionType
                  ,b.[ch_dishno] SubDishNo
                  ,b.[vch_spec] SubDishSpec
                  ,b.[num_num] SubDishNum
                  ,c.[ch_branchno] ShopNo
                  ,d.vch_dishname SubDishName
              FROM [OM_DishPromotionMaster] a
              join [OM_DishPromotionDetail] b on a.ch_sheetno=b.ch_sheetno
              join [OM_DishPromotionShop] c on a.ch_sheetno=c.ch_sheetno
              join dbo.BD_Dish d on b.ch_dishno=d.ch_dishno
               where  ch_state='Y' and ch_stop='N' and dt_begin<= GETDATE() and dt_end>=getdate() ";

                var context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                var all = context.SqlQuery<DishPromotionModel>(sql).ToList();
                foreach (var item in all)
                {
                    if (!cache.ContainsKey(item.ShopNo))
                    {
                        cache.Add(item.ShopNo, new Dictionary<string, List<DishPromotionModel>>());
                    }
                    // This key matches the one GetMerchantDishList uses when it looks promotions
                    // up for a menu dish.
                    var key1 = string.Format("{0}_{1}", item.DishNo, item.Spec);
                    if (!cache[item.ShopNo].ContainsKey(key1))
                    {
                        cache[item.ShopNo].Add(key1, new List<DishPromotionModel>());
                    }
                    cache[item.ShopNo][key1].Add(item);
                }
            }
            if (cache.ContainsKey(shopNo))
            {
                var values = cache[shopNo];
                foreach (var value in values.Values)
                {
                    foreach (var item in value)
                    {                      
                        // Each entry is judged separately, unlike special prices, so several
                        // entries of one group can be Available at the same time.
                        bool available = true;
                        // The bounds are inclusive, as in GetSpecialPrice.
                        if (DateTime.Now.TimeOfDay < item.BeginTime.TimeOfDay || DateTime.Now.TimeOfDay > item.EndTime.TimeOfDay)
                        {
                            available = false;
                        }
                        if (item.Sun.IsTrue() || item.Mon.IsTrue() || item.Tue.IsTrue() || item.Wed.IsTrue() || item.Thu.IsTrue() || item.Fri.IsTrue() || item.Sat.IsTrue())
                        {
                            if (item.Sun.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
                            {
                                //ok
                            }
                            else if (item.Mon.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Monday)
                            {
                                //ok
                            }
                            else if (item.Tue.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Tuesday)
                            {
                                //ok
                            }
                            else if (item.Wed.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Wednesday)
                            {
                                //ok
                            }
                            else if (item.Thu.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Thursday)
                            {
                                //ok
                            }
                            else if (item.Fri.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Friday)
                            {
                                //ok
                            }
                            else if (item.Sat.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                            {
                                //ok
                            }
                            else
                            {
                                available = false;
                            }
                        }
                        // Every entry of the shop is overwritten, including ones that were
                        // Available on an earlier call.
                        item.Available = available;
                    }
                }
                return values;
            }
            return null;
        }
        /// <summary>
        /// Picks the current branch's order-level promotion that applies right now, loading its
        /// excluded types and detail rules on first use.
        /// </summary>
        public override PromotionModel GetPromotion()
        {
            var branchno = ContextAccess._context.ShopNo;
            var key = string.Format("{0}_{1}", ContextAccess._context.MerchantNo, DishDataAccess.PROMOTIONS_CACHE_KEY);

            // The context stays null on a cache hit until one of the lazy loads below needs it.
            IDbContext context = null;
            var cache = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, List<PromotionModel>>>(key);
            if (cache == null)
            {
                context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                cache = new Dictionary<string, List<PromotionModel>>();
                // Only promotions whose flags are "1", "N" and "Y" and whose date range covers now
                // are kept, newest operate date first; that order decides which promotion wins
                // below.
                var ps = context.Query<Promotion>().Where(a => a.Mflag == "1" && a.Stopflag == "N" && a.State == "Y" && a.Begindate<=System.DateTime.Now && a.Enddate>=System.DateTime.Now)
                .OrderByDesc(a => a.Operatedate)
                .ToList();

                var models = ps.Map<List<PromotionModel>>();
                context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                // All branch links are loaded at once and matched in memory. A promotion linked to
                // several branches is the same model object in each branch list, and one with no
                // links is dropped.
                var promotionShops = context.Query<PromotionShop>().ToList();
                foreach (var p in models)
                {
                    var promotionno = p.Promotionno;
                    var shops = promotionShops.Where(a => a.Promotionno == promotionno);
                    foreach (var shop in shops)
                    {
                        if (!cache.ContainsKey(shop.Branchno))
                        {
                            cache.Add(shop.Branchno, new List<PromotionModel>());
                        }
                        cache[shop.Branchno].Add(p);
                    }
                }
            }
            if (cache.ContainsKey(branchno))
            {
                var promotions = cache[branchno];
                // The loop returns the first promotion in list order that passes the daily window
                // and weekday checks; later promotions are not examined.
                foreach (var item in promotions)
                {       
                    var available = true;
                    // The window bounds are inclusive, and no weekday flags means every day, as in
                    // GetSpecialPrice.
                    if (DateTime.Now.TimeOfDay < item.Begintime.TimeOfDay || DateTime.Now.TimeOfDay > item.Endtime.TimeOfDay)
                    {
                        available = false;
                    }
                    if (item.Sun.IsTrue() || item.Mon.IsTrue() || item.Tue.IsTrue() || item.Wed.IsTrue() || item.Thu.IsTrue() || item.Fri.IsTrue() || item.Sat.IsTrue())
                    {
                        if (item.Sun.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
                        {
                            //ok
                        }
                        else if (item.Mon.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Monday)
                        {
                            //ok
                        }
                        else if (item.Tue.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Tuesday)
                        {
                            //ok
                        }
                        else if (item.Wed.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Wednesday)
                        {
                            //ok
                        }
                        else if (item.Thu.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Thursday)
                        {
                            //ok
                        }
                        else if (item.Fri.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Friday)
                        {
                            //ok
                        }
                        else if (item.Sat.IsTrue() && System.DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                        {
                            //ok
                        }
                        else
                        {
                            available = false;
                        }
                    }
                    if (available)
                    {
                        // ExcludeTypes and Details are loaded only while null, and the lists are
                        // kept on the model object. A later call that gets the same object back
                        // skips both queries.
                        if (item.ExcludeTypes == null)
                        {
                            item.ExcludeTypes = new List<string>();
                            if (context == null)
                            {
                                context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                            }
                            // Each PromotionType row linked to this promotion adds its type number
                            // to ExcludeTypes.
                            var types = context.Query<PromotionType>().Where(a => a.Promotionno == item.Promotionno).ToList();
                            if (types != null)
                            {
                                var mTypes = types.Map<List<PromotionType>>();
                                if (mTypes.Count > 0)
                                {
                                    foreach (var t in mTypes)
                                    {
                                        item.ExcludeTypes.Add(t.Typeno);
                                    }
                                }
                            }                            
                        }
                        if (item.Details == null)
                        {
                            item.Details = new List<PromotionProModel>();
                            if (context == null)
                            {
                                context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                            }
                            // Detail rules are read in Id order and mapped to PromotionProModel
                            // before being appended.
                            var proms = context.Query<PromotionPro>().Where(a => a.Promotionno == item.Promotionno).OrderBy(a=>a.Id).ToList();
                            if (proms != null)
                            {
                                var mProms = proms.Map<List<PromotionProModel>>();
                                item.Details.AddRange(mProms);
                            }
                        }

                        return item;
                    }
                }
                // The branch has promotions but none is active at this moment.
                return null;
            }
            // The branch has no linked promotions.
            return null;
        }
        /// <summary>
        /// Builds the current shop's menu, made of category header rows, dishes with specs,
        /// behaviors and discount tags, and caches it per merchant and shop.
        /// </summary>
        public override List<PageDishModel> GetMerchantDishList()
        {
            // Unlike the other keys in this class, this key includes the shop number because the
            // menu is shop-specific.
            var key = string.Format("{0}_{1}_{2}", ContextAccess._context.MerchantNo, ContextAccess._context.ShopNo, DishDataAccess.DISH_CACHE_KEY);
            var cache = DatabaseInfoMgr.Manager.GetCache<List<PageDishModel>>(key);
            if (cache == null)
            {
                var context = ContextAccess._dbInfo.Context(ContextAccess._context.Request);
                bool isTypeName = true;
                // The shop parameter "ScanCodeShowType_<shop>" chooses the grouping. A value of
                // "1" groups dishes by series name, and any other value or no row groups them by
                // type name.
                var ps = context.Session.ExecuteScalar("SELECT [vch_value] FROM  [SYS_Parameter] where [vch_parameter]=@parameter", CommandType.Text, new FakeParameter("@parameter", "ScanCodeShowType_" + ContextAccess._context.ShopNo));
                if (ps != null && ps.ToString() == "1")
                {
                    isTypeName = false;
                }

                //cybr_bt_offshelves_management 
                var offTableCount =Convert.ToInt32(context.Session.ExecuteScalar("select COUNT(0) FROM sysobjects where id = object_id('[cybr_bt_offshelves_management]')"));
                bool hasOffTable = offTableCount > 0;
                var menu = new List<PageDishModel>();
                // One row is returned per dish and spec within the shop's download scope, for
                // dishes whose stop and current flags are 'N'. When the off-shelves table exists,
                // a row survives only if it has no off-shelves record or its status is '1'.
                var dishes = new
                {
                    dishes = context.SqlQuery<PageDishModel>(@"select 
              b.ch_dishno ID, 
              b.ch_halfflag HalfFlag,
              b.ch_suitflag IsSuit,
              b.vch_dishname Name,
              c.ch_typeno TypeNo,"+ (isTypeName?"c.vch_typename [Type],": "e.vch_seriesname [Type],") +@"a.vch_spec DishSpec,
              a.num_price1 Price,
              d.ch_dishno Pic,
              d.vch_memo [Desc],
              b.ch_electscale Elect
              from  dbo.OM_DishDownloadScope o
              join  dbo.BD_DishPrice a on o.ch_branchno = a.ch_branchno and o.ch_dishno = a.ch_dishno and o.vch_spec=a.vch_spec
              join dbo.BD_Dish b on a.ch_dishno=b.ch_dishno
              join dbo.BD_DishType c on b.ch_typeno=c.ch_typeno
              join dbo.BD_DishSeries e on b.ch_seriesno=e.ch_seriesno
              left join BD_DishPicture d on d.ch_dishno=b.ch_dishno "+(hasOffTable?" LEFT JOIN [cybr_bt_offshelves_management] f ON f.ch_dishno=o.ch_dishno AND f.ch_branchno=o.ch_branchno AND f.vch_spec=o.vch_spec ":" ")+@"where o.ch_branchno=@shopno  and b.ch_stopflag='N' and b.ch_curflag='N' " + (hasOffTable ? "and  (f.ch_status IS NULL OR f.ch_status ='1')" : ""),
             CommandType.Text, new FakeParameter("@shopno", ContextAccess._context.ShopNo)).ToList()
                };
                //沽清商品移除
                var warns = context.SqlQuery<DishWarn>(@"SELECT ch_dishno dishno,ISNULL(vch_spec,'') spec,num_warn numwarm FROM U_dish_warn WHERE ch_branchno=@ch_branchno  AND ch_state='1' AND (GETDATE() <dt_end OR dt_end IS NULL)", CommandType.Text, new FakeParameter("@ch_branchno", ContextAccess._context.ShopNo)).ToList();
                // A row is removed when both ID and spec equal a sold-out entry exactly, without
                // trimming; a null spec in the warning table counts as ''.
                warns.ForEach(p => dishes.dishes.RemoveAll(item => item.ID == p.dishno && item.DishSpec == p.spec));

                // When BD_MakeBehaviorType lacks ch_multiselect, every behavior gets a constant
                // MultiSelect of 'Y'.
                var multiSelectCount = Convert.ToInt32(context.Session.ExecuteScalar("select COUNT(0) FROM syscolumns WHERE id = OBJECT_ID('BD_MakeBehaviorType') AND name = 'ch_multiselect'"));
                bool isColumn = multiSelectCount > 0;
                var adds = new List<string>();
                // Behaviors for all dishes are loaded at once and matched to each menu dish by
                // number below.
                var behaviors = context.SqlQuery<DishBehavior>(@"SELECT 
              d.ch_dishno DishNo
              ,a.[ch_no] BehaviorNo
              ,a.[vch_print_memo] BehaviorName
              ,a.[ch_typeno] BehaviorTypeNo
              ,b.vch_typename BehaviorTypeName "+(isColumn ? ",b.ch_multiselect MultiSelect " : ",'Y' MultiSelect ")+@",a.ch_qtyflag QtyFlag
              ,a.num_price AddPrice
              FROM dbo.BD_DishBehavior d
              join  [BD_MakeBehavior] a on a.ch_no=d.ch_memono
              join dbo.BD_MakeBehaviorType b on a.ch_typeno=b.ch_typeno",CommandType.Text).ToList();

                //茶位费
                var count = Convert.ToInt32(context.Session.ExecuteScalar("select COUNT(0)FROM sysobjects where id = object_id('U_dish_teawatercharge')"));
                // The tea/water fee table is optional; without it no dish is marked IsWaterFee.
                if (count > 0)
                {
                    var waterTeeFees = context.SqlQuery<WaterTeeFee>(@"SELECT ch_branchno BranchNo,ch_dishno DishNo,vch_spec Spec  FROM U_dish_teawatercharge WHERE ch_branchno=@shopno AND ISNULL(ch_state,'Y')!='N'", CommandType.Text, new FakeParameter("@shopno", ContextAccess._context.ShopNo)).ToList();
                    foreach (var fee in waterTeeFees)
                    {
                        // This match trims both sides, unlike the sold-out removal above. Only the
                        // first matching dish row is marked. A null spec is read as '', as for the
                        // sold-out rows.
                        var f =  dishes.dishes.FirstOrDefault(a => a.ID.Trim() == fee.DishNo.Trim() && a.DishSpec.Trim()==(fee.Spec ?? "").Trim());
                        if (f != null)
                        {
                            f.IsWaterFee = "Y";
                        }
                    }
                }

                //获取特价 促销
                var specialPrices = GetSpecialPrice();
                var promotions = GetDishPromotions();
                bool hasDiscount = false;
                //生成菜谱
                var relationDic = new Dictionary<string, PageDishModel>();
                // The sort uses the untrimmed TypeNo and ID, and trimming happens only inside the
                // loop.
                foreach (var item in dishes.dishes.OrderBy(a => a.TypeNo).ThenBy(a => a.ID))
                {
                    item.ID = item.ID.Trim();
                    item.TypeNo = item.TypeNo.Trim();
                    var disKey = string.Format("{0}_{1}", item.ID, item.DishSpec);
                    if (!relationDic.ContainsKey(disKey))
                    {
                        relationDic.Add(disKey, item);
                    }
                    // A category header is added the first time a type name appears on a dish that
                    // is not a water-fee dish. The header has ID and Name set to that name and an
                    // empty Type. A type whose only dishes are water-fee dishes gets no header.
                    if (!adds.Contains(item.Type) && item.IsWaterFee!="Y")
                    {
                        adds.Add(item.Type);
                        menu.Add(new PageDishModel { ID = item.Type, Name = item.Type, Type = "" });
                    }
                    var isSuit = item.IsSuit == "Y";

                    // The first row of a dish ID becomes its menu entry. Later rows with the same
                    // ID are extra specs folded into that entry.
                    var m = menu.FirstOrDefault(a => a.ID == item.ID);
                    SpecModel sp = null;                    
                    if (m == null)
                    {
                        // Behaviors are matched on the trimmed dish number and ordered by behavior
                        // type; Behaviors stays null when there are none.
                        var behavior = behaviors.Where(a => a.DishNo.Trim() == item.ID).OrderBy(a => a.BehaviorTypeNo);
                        if (behavior.Count() > 0)
                        {
                            item.Behaviors = new List<DishBehavior>();
                            item.Behaviors.AddRange(behavior);
                        }

                       
                        menu.Add(item);
                        m = item;
                    }
                    else
                    {
                        // The Spec list is created on the second spec and seeded from the first
                        // row. Rows "Small" at 10 and "Large" at 18 give Spec [Small 10, Large
                        // 18], while m.Price stays 10.
                        if (m.Spec == null)
                        {
                            m.Spec = new List<SpecModel>();
                            m.Spec.Add(new SpecModel{Name=m.DishSpec,Price=m.Price,IsWaterFee=m.IsWaterFee});
                        }
                        sp = new SpecModel { Name=item.DishSpec,Price=item.Price,IsWaterFee=item.IsWaterFee};
                        m.Spec.Add(sp);
                        // The dish-level water-fee flag is cleared as soon as an added spec has no
                        // flag, so it stays "Y" only if the first row and every added spec carry
                        // it.
                        if (string.IsNullOrEmpty( item.IsWaterFee))
                        {
                            m.IsWaterFee = "";
                        }
                        // Sorting builds a new list, but sp still points to the same SpecModel, so
                        // a special price applied below changes it in place. The list is not
                        // re-sorted after that change.
                        m.Spec = m.Spec.OrderBy(a => a.Price).ToList();
                    }
                    // The key uses the trimmed ID and the spec as returned by the dish query.
                    var specialPriceKey = string.Format("{0}_{1}", item.ID, item.DishSpec);
                    if (isSuit == false)
                    {
                        //特价
                        if (specialPrices != null && specialPrices.ContainsKey(specialPriceKey) == true)
                        {

                            // GetSpecialPrice marks at most one Available entry per key, so this
                            // picks that entry or nothing.
                            var specialPrice = specialPrices[specialPriceKey].FirstOrDefault(a => a.Available);
                            if (specialPrice != null)
                            {
                                hasDiscount = true;
                                // A non-null sp means this row is a second or later spec, so only
                                // that spec's price changes; otherwise the dish-level price
                                // changes.
                                if (sp != null)
                                {
                                    sp.OldPrice = sp.Price;
                                    sp.Price = specialPrice.Price;
                                }
                                else
                                {
                                    m.OldPrice = m.Price;
                                    m.Price = specialPrice.Price;
                                }
                                // Tags accumulate across the dish's spec rows in a space-separated
                                // string, and each tag is added once.
                                if (string.IsNullOrEmpty(m.DiscountInfo))
                                {
                                    m.DiscountInfo = "特价";
                                }
                                else if (!m.DiscountInfo.Contains("特价"))
                                {
                                    m.DiscountInfo = string.Format("{0} {1}", m.DiscountInfo, "特价");
                                }
                            }
                        }
                        // The half-price tag is added when the dish's HalfFlag passes IsTrue() and
                        // DiscountInfo is anything other than exactly the special-price tag. When
                        // the special-price tag is the whole string, HalfFlag is forced to "N"
                        // instead.
                        if (m.DiscountInfo != "特价")
                        {
                            if (m.HalfFlag.IsTrue())
                            {
                                hasDiscount = true;
                                if (string.IsNullOrEmpty(m.DiscountInfo))
                                {
                                    m.DiscountInfo = "偶数份半价";
                                }
                                else if (!m.DiscountInfo.Contains("偶数份半价"))
                                {
                                    m.DiscountInfo += " 偶数份半价";
                                }
                            }
                        }
                        else
                        {
                            m.HalfFlag = "N";
                        }

                        var isSpecialDiscount = false;
                        if (m.DiscountInfo == null)
                        {
                            isSpecialDiscount=false;
                        }
                        else
                        {
                            isSpecialDiscount= m.DiscountInfo.Contains("特价");
                        }                    
                        // Promotions apply only when there is no special-price tag and HalfFlag is
                        // exactly "N", so a dish with a special price or half price gets no
                        // promotion tag.
                        if (!isSpecialDiscount && m.HalfFlag=="N" && promotions != null&&promotions.ContainsKey(specialPriceKey))
                        {

                            hasDiscount = true;
                            var pro = promotions[specialPriceKey].Where(a => a.Available);
                            if (pro.Count() > 0)
                            {
                                // The first available entry sets the tag: type "1" gives the
                                // buy-and-gift tag, and any other type gives the trade-up tag,
                                // replacing any earlier tag text.
                                if (pro.FirstOrDefault().PromotionType == "1")
                                {
                                    m.DiscountInfo = "买赠";
                                }
                                else
                                {
                                    m.DiscountInfo = "换购";
                                }
                                if (m.Promotions == null)
                                {
                                    m.Promotions = new List<DishPromotionModel>();
                                }
                                // Available entries from every spec row of the dish are appended
                                // to the same Promotions list.
                                m.Promotions.AddRange(pro);
                            }

                        }
                    }
                    else
                    {
                        // Suit dishes get no special price, half price or promotion, and HalfFlag
                        // is forced to "N".
                        m.HalfFlag = "N";
                    }
                }
                if (hasDiscount)
                {
                    // When any dish got a discount, an offers header with ID "topDiscount" is put
                    // first in the menu.
                    menu.Insert(0, new PageDishModel { ID = "topDiscount", Name = "优惠", Type = "" });
                }
                DatabaseInfoMgr.Manager.AddCache(key, menu);
                var key1 = string.Format("{0}_{1}_{2}", ContextAccess._context.MerchantNo, ContextAccess._context.ShopNo, DishDataAccess.DISH_PRICE_CACHE_KEY);
                // The dish-spec lookup is cached under its own key so that the first row of each
                // pair can be found without rebuilding the menu.
                DatabaseInfoMgr.Manager.AddCache(key1, relationDic);
                return menu;
            }
            // On a cache hit, the stored list is returned as is, without recomputing discounts.
            return cache;
        }
    }
}
