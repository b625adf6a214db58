/*
 * Keeps an in-memory list of unpaid pay orders for each database key, and polls the payment
 * service for them so that paid orders can be recorded and passed on to the store. InitCache
 * rebuilds the lists from every database and AddCache appends new orders. DoOrderCheck works on a
 * copy taken under LOCK_ITEM, so the remote queries and SQL run outside the lock. When a query
 * reports payment, the pay record is marked paid. The order is then either finished at the table
 * (pay after eating) or written into the order tables in one transaction and confirmed, and only
 * then is it dropped from the cache.
 */
using Newtonsoft.Json;
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Middleware.Models.Pos;
using EVMETOR.Food.Mobile.Middleware;
using EVMETOR.Food.Mobile.Middleware.Entities;
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Food.Mobile.Service;
using EVMETOR.Food.Mobile.Service.DataAccess;
using EvmetorPayCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using EVMETOR.Core.Data.Flying;

namespace EVMETOR.Food.Mobile.Service
{
    public static class EvmetorPayOrderUtility
    {
        /// <summary>
        /// Read by DoOrderCheck to decide whether every cached order is queried or only recent
        /// ones.
        /// </summary>
        static bool isFirst = true;
        /// <summary>
        /// Guards cacheList: every read or change of the dictionary or its lists in this class
        /// happens inside a lock on this object.
        /// </summary>
        static object LOCK_ITEM = new object();
        
        /// <summary>
        /// Maps a key to its pending orders. InitCache fills it by DatabaseInfo key and AddCache by
        /// merchant_no, and DoOrderCheck passes the key to DatabaseInfoMgr.Manager.Get to reach the
        /// database.
        /// </summary>
        static Dictionary<string, List<EvmetorPayOrder>> cacheList = new Dictionary<string, List<EvmetorPayOrder>>();
        /// <summary>
        /// Rebuilds the whole cache. It clears it, then loads from each database the orders with
        /// state "0" created less than 24 * days hours ago. A database whose query throws is logged
        /// and gets no entry, and a repeated key keeps only the first list.
        /// </summary>
        public static void InitCache()
        {
            // The lock is held across all database queries, so AddCache and DoOrderCheck's copy
            // wait until the rebuild has finished.
            lock (LOCK_ITEM)
            {
                int days = 1;
                cacheList.Clear();
                List<DatabaseInfo> dbs = DatabaseInfoMgr.Manager.GetAll();
                foreach (var db in dbs)
                {
                    var context = db.Context();
                    List<EvmetorPayOrder> orders = null;
                    try
                    {
                        // Example: an order created at 09:00 qualifies until 09:00 the next day,
                        // and after that it is not reloaded even if it is still unpaid.
                        orders = context.Query<EvmetorPayOrder>().Where(a => a.state == "0" && DateTime.Now < a.pay_create_date.Value.AddHours(24 * days)).ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("数据库操作异常！"+db.Key);
                    }
                    if (orders != null)
                    {
                        if (!cacheList.ContainsKey(db.Key))
                        {
                            cacheList.Add(db.Key, orders);
                        }
                        else
                        {
                            Logger.Error("重复的商户号：" + db.Key);
                        }
                    }

                    context.Dispose();
                }

            }
        }

        /// <summary>
        /// Queries the payment service once for each candidate order. Work is grouped by cache key,
        /// with one database context per key that is disposed in finally. An exception anywhere in
        /// a key's loop is logged and ends that key's pass, leaving its remaining orders cached for
        /// the next call.
        /// </summary>
        public static void DoOrderCheck()
        {

            List<EvmetorPayOrder> orders = null;
            Dictionary<string, List<EvmetorPayOrder>> items;
            lock (LOCK_ITEM)
            {
                // Copies the dictionary and each list, so AddCache calls or removals made while
                // the loop runs do not change what it iterates.
                items = cacheList.ToDictionary(a => a.Key, a => a.Value.ToList());
            }
            foreach (var item in items)
            {
                orders = null;
                // With isFirst set, every cached order is queried. Otherwise only orders created
                // within the last 30 minutes are queried: one created at 10:00 is checked at 10:29
                // but not at 10:31, though it stays in the cache.
                if (isFirst)
                {
                    orders = item.Value.ToList();
                }
                else
                {
                    orders = item.Value.Where(a => a.pay_create_date.Value.AddMinutes(30) >= DateTime.Now).ToList();
                }

                if (orders.Count <= 0)
                {
                    continue;
                }

                IDbContext context = null;
                try
                {
                    var dbInfo = DatabaseInfoMgr.Manager.Get(item.Key);
                    context = dbInfo.Context();
                    // Walks the copied list; the removal after a paid order goes to cacheList, not
                    // to this list.
                    for (int i = orders.Count - 1; i >= 0; i--)
                    {
                        EvmetorPayOrder order = orders[i];
                        // Builds the query request from the stored order. interface_type, is_web
                        // and pay_way are the same fixed values on every poll.
                        EvmetorPayInfo evmetor_queryinfo = new EvmetorPayInfo();
                        evmetor_queryinfo.interface_type = 3;
                        evmetor_queryinfo.is_web = 1;
                        evmetor_queryinfo.pay_way = "ALI";
                        evmetor_queryinfo.out_trade_no = order.out_trade_no;
                        // The original trade time is sent as yyyyMMdd, a space, then HH:mm:ss.
                        evmetor_queryinfo.OrgTradeTime = order.pay_create_date.Value.ToString("yyyyMMdd HH:mm:ss");
                        evmetor_queryinfo.app_name = order.app_name;
                        evmetor_queryinfo.softdog_id = order.softdog_id;
                        evmetor_queryinfo.branch_no = order.branch_no;
                        evmetor_queryinfo.flow_no = order.flow_no;
                        evmetor_queryinfo.server_ip = order.server_ip;
                        evmetor_queryinfo.total_amount = order.total_amount;
                        evmetor_queryinfo.evmetor_pay_id = order.evmetor_pay_id;
                        evmetor_queryinfo.order_title = order.order_title;
                        evmetor_queryinfo.branch_name = order.branch_name;
                        evmetor_queryinfo.evmetor_posid = order.evmetor_posid;
                        evmetor_queryinfo.evmetor_oper_id = order.evmetor_oper_id;
                        evmetor_queryinfo.evmetor_oper_name = order.evmetor_oper_name;
                        PayMain evmetor_query = new PayMain();
                        PayReturnToProduct ret = evmetor_query.Main(evmetor_queryinfo);
                        // Only tradeflag 1 is handled. Any other result leaves the order cached,
                        // so it is queried again on the next call.
                        if (ret.tradeflag == 1)
                        {
                            Logger.Info("轮询交易成功:" + order.out_trade_no);

                            // Marks the pay record paid and stores the payment channel returned by
                            // the query before the order itself is processed.
                            context.Session.ExecuteNonQuery("update [U_EvmetorPayOrder] set state=@state ,pay_way=@payway where out_trade_no=@no", System.Data.CommandType.Text,
                                new FakeParameter("state", "1"), new FakeParameter("no", order.out_trade_no), new FakeParameter("payway", ret.mobile_pay_way));
                            // The order is taken from the order cache first. If it is not there,
                            // it is rebuilt from the JSON saved with the pay record, and it stays
                            // null when that JSON is empty.
                            ScanCodeOrderMasterModel orderInfo = OrderCacheMgr.Manager.GetCacheOrder(order.order_no);


                            if (orderInfo == null)
                            {
                                string json = order.order_json;
                                if (!string.IsNullOrEmpty(json))
                                {
                                    orderInfo = Utility.ConvertToObject<ScanCodeOrderMasterModel>(json);
                                }
                            }

                            // When afterPay is "1", this branch only marks the table's bill paid
                            // in U_BarCodeOrderPay and tells the store to finish it; no order rows
                            // are inserted.
                            if (order.afterPay == "1")
                            {
                                //餐后支付
                                context.Session.ExecuteNonQuery("update U_BarCodeOrderPay set ch_payflag='1' where ch_tableno=@tableno and ch_branchno=@shopno", System.Data.CommandType.Text, new FakeParameter("tableno", order.table_no), new FakeParameter("shopno", order.branch_no));
                                // Keys starting with XSK, ignoring case, read the store's
                                // notification address from t_hq_branch_info. All other keys, or a
                                // null result, use localhost.
                                string remote = "localhost";
                                if (dbInfo.Key.ToUpper().StartsWith("XSK"))
                                {
                                    //////获取门店的餐厅消息通知服务IP地址
                                    var assistantAddress = context.Session.ExecuteScalar("SELECT [saoMaAssistant_address] FROM  [t_hq_branch_info] where ch_branchno=@shopno", System.Data.CommandType.Text, new FakeParameter("shopno", order.branch_no));
                                    if (assistantAddress != null)
                                    {
                                        remote = assistantAddress.ToString();
                                    }
                                }
                                if (orderInfo != null)
                                {
                                    // The amount sent is the sum of all detail sale prices with
                                    // null prices skipped, e.g. 12 + 8 + (-5 for a discount line)
                                    // gives "15".
                                    HttpClientHelper.OrderFinish(dbInfo.RemotePort, order.branch_no, order.table_no, orderInfo.billno, ret.mobile_pay_way + "-" + order.out_trade_no, orderInfo.Details.Sum(a => a.saleprice).ToString(), remote);
                                    OrderCacheMgr.Manager.RemoveCacheOrder(orderInfo.orderno);
                                }
                                else
                                {
                                    Logger.Error("ExamplePay支付查询完成，订单已支付，但是无法获取对应订单信息:" + order.out_trade_no + "," + order.order_no);
                                }
                            }
                            else
                            {
                                if (orderInfo != null)
                                {
                                // payflag "1" and paymode "2" are set before the SQL is built, so
                                // both values are written into wxsf_order_dish.
                                orderInfo.payflag = "1";
                                //正式下单
                                try
                                {
                                    // Statements are collected as dictionary keys, so each must
                                    // have distinct text; the values stay null.
                                    IDictionary<string, DbParameter[]> cmds = new Dictionary<string, DbParameter[]>();
                                    var j = 0;

                                    orderInfo.paymode = "2";
                                    var outerOrderNo = orderInfo.orderno;
                                    DateTime dtOperDate = DateTime.Now;

                                    // Counts the existing rows for this order number. The inserts
                                    // below run only when the count is 0, so an order already
                                    // placed another way is not inserted twice.
                                    var orderData = context.Session.ExecuteScalar("select count(1) from wxsf_order_dish where orderno = @orderno", System.Data.CommandType.Text, new FakeParameter("orderno", orderInfo.orderno ?? string.Empty));

                                    // Values go into the SQL text with single quotes doubled by
                                    // EscapeSqlText. Null numbers become 0, except personnum,
                                    // which becomes 1.
                                    string sql = "" + string.Format(@"INSERT INTO dbo.wxsf_order_dish
        ( shopid ,branchno ,openid , orderno ,total_cost ,memo ,operdate ,tableorderno ,tableno ,state ,
          deliverdate ,payflag ,paymode ,wxpayno ,upflag ,is_proc ,card_id ,card_remain ,personnum
)  VALUES  ('{0}','{1}','{2}','{3}',{4},'{5}','{6}','{7}','{8}','{9}',
'{10}','{11}','{12}','{13}','{14}','{15}','{16}',{17},{18} ) ",
                EscapeSqlText(orderInfo.shopid), EscapeSqlText(orderInfo.branchno), EscapeSqlText(orderInfo.openid), EscapeSqlText(orderInfo.orderno), orderInfo.total_cost == null ? 0 : orderInfo.total_cost,
EscapeSqlText(orderInfo.memo), EscapeSqlText(orderInfo.operdate),
EscapeSqlText(orderInfo.tableorderno), EscapeSqlText(orderInfo.tableno), EscapeSqlText(orderInfo.state),
EscapeSqlText(orderInfo.deliverdate), EscapeSqlText(orderInfo.payflag), EscapeSqlText(orderInfo.paymode),
EscapeSqlText(orderInfo.wxpayno), EscapeSqlText(orderInfo.upflag), "0", EscapeSqlText(orderInfo.card_id),
orderInfo.card_remain == null ? 0 : orderInfo.card_remain,
orderInfo.personnum == null ? 1 : orderInfo.personnum);

                                    Logger.Info(sql);
                                    cmds.Add(sql, null);
                                    j += 1;
                                    sql = "";
                                    // j restarts at 0 and counts the detail statements added; it
                                    // sets the padding below.
                                    j = 0;

                                    // The discount line Dis0005 is not stored as a detail row. Its
                                    // absolute price goes into num_disamt of every detail row,
                                    // e.g. a line priced -5.00 gives 5.00.
                                    decimal preferPrice = 0;
                                    if (orderInfo.payflag == "1")
                                    {
                                        var disItem = orderInfo.Details.FirstOrDefault(a => a.itemno == "Dis0005");
                                        if (disItem != null)
                                        {
                                            preferPrice = Math.Abs(disItem.saleprice.Value);
                                        }
                                    }

                                        foreach (ScanCodeOrderDetailModel d in orderInfo.Details)
                                        {
                                            if (!string.IsNullOrEmpty(d.behaviors))
                                            {
                                                //BehaviorJSON=====[{"BehaviorNo":"WP00012","BehaviorName":"卷卷","Count":1,"AddPrice":0,"QtyFlag":"N"},{"BehaviorNo":"WP00013","BehaviorName":"卡卡","Count":2,"AddPrice":2,"QtyFlag":"Y"}]
                                                try
                                                {
                                                    // Turns the behavior JSON into
                                                    // No^Name^Count^AddPrice^QtyFlag groups joined by
                                                    // "|", e.g. the sample above becomes
                                                    // WP00012^卷卷^1^0^N|WP00013^卡卡^2^2^Y. If parsing
                                                    // fails, the original JSON text is kept and logged.
                                                    var behaviors = Utility.ConvertToObject<List<DishBehavior>>(d.behaviors);
                                                    var str = new StringBuilder();
                                                    foreach (var behavior in behaviors)
                                                    {
                                                        if (str.Length > 0) str.Append("|");
                                                        str.AppendFormat("{0}^{1}^{2}^{3}^{4}",
                                                            behavior.BehaviorNo, behavior.BehaviorName, behavior.Count, behavior.AddPrice, behavior.QtyFlag);
                                                    }
                                                    d.behaviors = str.ToString();
                                                }
                                                catch (Exception ex)
                                                {
                                                    Logger.Error("BehaviorJSON转化失败：" + d.behaviors);
                                                }
                                            }

                                            // A missing operdate gets the single timestamp taken
                                            // before the loop, and special defaults to "N". Both
                                            // run before the discount check, so the Dis0005 line
                                            // is filled too.
                                            if (!d.operdate.HasValue) d.operdate = dtOperDate;
                                            if (string.IsNullOrEmpty(d.special)) d.special = "N";
                                            if (d.itemno == "Dis0005") continue;
                                            d.orderno = outerOrderNo;

                                            // Prefixing j spaces keeps each detail statement's
                                            // text unique, so two identical dish lines do not
                                            // collide as dictionary keys. The first detail gets no
                                            // space, the second one space.
                                            sql = "".PadLeft(j, ' ');

                                            sql += string.Format(@"INSERT INTO dbo.wxsf_order_detail
                        ( shopid ,openid ,orderno ,itemno ,item_name , ordernum ,item_unit ,item_spec , saleprice ,saleprice_org ,
	                        type ,add_suit ,suitflag , suitno ,special , operdate ,vch_chktext ,vch_dish_memo,behaviors,num_disamt
                        ) VALUES   ('{0}','{1}','{2}','{3}','{4}',{5},'{6}','{7}',{8},{9},
                        '{10}',{11},'{12}','{13}','{14}','{15}','{16}','{17}','{18}','{19}' ) ",
                                             EscapeSqlText(d.shopid), EscapeSqlText(d.openid), EscapeSqlText(d.orderno), EscapeSqlText(d.itemno), EscapeSqlText(d.item_name), d.ordernum == null ? 0 : d.ordernum,
     EscapeSqlText(d.item_unit), EscapeSqlText(d.item_spec), d.saleprice == null ? 0 : d.saleprice, d.saleprice_org == null ? 0 : d.saleprice_org,
     EscapeSqlText(d.type), d.add_suit == null ? 0 : d.add_suit, EscapeSqlText(d.suitflag),
     EscapeSqlText(d.suitno), EscapeSqlText(d.special), EscapeSqlText(d.operdate),
     "", EscapeSqlText(d.behaviors), EscapeSqlText(d.behaviors), EscapeSqlText(preferPrice));

                                            cmds.Add(sql, null);
                                            j += 1;
                                        }
                                        // Which stored procedure is added depends only on whether
                                        // the cache key starts with XSK, ignoring case; the order
                                        // number has its quotes doubled.
                                        if (item.Key.ToUpper().StartsWith("XSK"))
                                        {
                                            string posFunSql = string.Format(@" exec pr_smdc_order_dish_proc_mid '{0}'", (orderInfo.orderno ?? string.Empty).Replace("'", "''"));
                                            cmds.Add(posFunSql, null);
                                        }
                                        else
                                        {
                                            string posFunSql = string.Format(@" exec pr_wxsf_order_dish_proc_mid '{0}'", (orderInfo.orderno ?? string.Empty).Replace("'", "''"));
                                            cmds.Add(posFunSql, null);
                                        }
                                        //已有该订单（其它途径已下单）时不再插入
                                        if (cmds.Count > 0 && int.Parse(orderData.ToString()) == 0)
                                        {
                                            // All statements, the business-mode lookup and the
                                            // queue-table update share one transaction. Any
                                            // exception rolls it back and is rethrown to the outer
                                            // catch.
                                            context.Session.BeginTransaction();
                                            try
                                            {
                                                foreach (var kv in cmds)
                                                {

                                                    context.Session.ExecuteNonQuery(kv.Key, CommandType.Text);
                                                }
                                                object businessMode = null;
                                                if (item.Key.ToUpper().StartsWith("XSK"))
                                                {
                                                    // The business mode comes from t_hq_branch_info for
                                                    // XSK keys and from BD_Shop otherwise, matched after
                                                    // trailing spaces are trimmed from ch_branchno. A
                                                    // null result skips the queue update.
                                                    businessMode = context.Session.ExecuteScalar("select vch_business_mode from t_hq_branch_info  where RTRIM([ch_branchno])=@shopno ", CommandType.Text, new FakeParameter("@shopno", order.branch_no));
                                                }
                                                else
                                                {
                                                    businessMode = context.Session.ExecuteScalar("select vch_business_mode from BD_Shop where RTRIM([ch_branchno]) = @shopno", CommandType.Text, new FakeParameter("@shopno", order.branch_no));
                                                }


                                                if (businessMode != null)
                                                {
                                                    //到号即下单
                                                    if (businessMode.ToString() == "0")
                                                    {
                                                        // Mode "0" also sets the pickup number to the last
                                                        // four characters of the order number, e.g.
                                                        // "A10570123" gives "0123". An order number shorter
                                                        // than four characters throws, and the transaction
                                                        // is rolled back.
                                                        context.Session.ExecuteNonQuery("update [cyhq_u_tmp_orderdish_qu] set ch_getfoodno=@foodno , ch_wxpayno=@wxpayno where orderno=@orderno", CommandType.Text,
                                                            new FakeParameter("foodno", outerOrderNo.Substring(outerOrderNo.Length - 4, 4)), new FakeParameter("wxpayno", ret.mobile_pay_way + "-" + order.out_trade_no), new FakeParameter("orderno", outerOrderNo));
                                                    }
                                                    else
                                                    {//餐前点单
                                                        context.Session.ExecuteNonQuery("update [cyhq_u_tmp_orderdish_qu] set ch_wxpayno=@wxpayno where orderno=@orderno", CommandType.Text,
                                                            new FakeParameter("wxpayno", ret.mobile_pay_way + "-" + order.out_trade_no), new FakeParameter("orderno", orderInfo.orderno ?? string.Empty));
                                                    }
                                                }
                                                context.Session.CommitTransaction();

                                                // After the commit, the store address is chosen by
                                                // the same XSK rule as in the pay-after branch, and
                                                // the store is told to confirm the order.
                                                string remote = "localhost";
                                                if (dbInfo.Key.ToUpper().StartsWith("XSK"))
                                                {
                                                    //////获取门店的餐厅消息通知服务IP地址
                                                    var assistantAddress = context.Session.ExecuteScalar("SELECT [saoMaAssistant_address] FROM  [t_hq_branch_info] where ch_branchno=@shopno", System.Data.CommandType.Text, new FakeParameter("shopno", order.branch_no));
                                                    if (assistantAddress != null)
                                                    {
                                                        remote = assistantAddress.ToString();
                                                    }
                                                }

                                                HttpClientHelper.OrderConfirm(dbInfo.RemotePort, order.shop_no, outerOrderNo, remote);

                                                OrderCacheMgr.Manager.RemoveCacheOrder(orderInfo.orderno);
                                            }
                                            catch (Exception ex)
                                            {
                                                context.Session.RollbackTransaction();
                                                throw;
                                            }
                                        }




                                    
                                }
                                catch (Exception ex)
                                {
                                    // On any failure, the pay record's state is set back to the
                                    // cached order's state ("0" for orders loaded by InitCache).
                                    // The continue skips the cache removal, so the order is
                                    // retried on the next call.
                                    Logger.Error("支付已完成，下单失败！", ex);
                                    //恢复支付状态并留在缓存中，下次轮询再下单
                                    context.Session.ExecuteNonQuery("update [U_EvmetorPayOrder] set state=@state where out_trade_no=@no", System.Data.CommandType.Text,
                                        new FakeParameter("state", order.state), new FakeParameter("no", order.out_trade_no));
                                    continue;
                                }
                            }
                                else
                                {
                                    Logger.Error("ExamplePay支付查询完成，订单已支付，但是无法获取对应订单信息:" + order.out_trade_no + "," + order.order_no);
                                }
                            }
                            // Reached once a paid order is handled, including when no order data
                            // was found or the order already existed; after removal it is not
                            // queried again.
                            lock (LOCK_ITEM)
                            {
                                cacheList[item.Key].Remove(order);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("轮询线程异常：" + ex.Message);
                }
                finally
                {
                    if (context != null)
                    {
                        context.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Doubles each single quote for use inside the quoted SQL literals above, e.g. it's
        /// becomes it''s. Null becomes an empty string, and other values use ToString.
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Appends a pending order under its merchant_no, creating the list on first use. A null
        /// order or merchant_no throws.
        /// </summary>
        public static void AddCache(EvmetorPayOrder order)
        {
            lock (LOCK_ITEM)
            {
                if (cacheList.ContainsKey(order.merchant_no))
                {
                    cacheList[order.merchant_no].Add(order);
                }
                else
                {
                    cacheList.Add(order.merchant_no, new List<EvmetorPayOrder>() { order });
                }
            }
        }
    }
}
