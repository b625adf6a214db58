/*
 * Reads, caches and writes scan-code dining orders for the merchant, shop and table carried by a
 * ContextModel, against that merchant's database. GetOrder reads a table's open bill from
 * U_BarCodeOrderPay. CacheOrder stores a new order by number, and UploadScanBarCodeOrders turns it
 * into master and detail inserts plus a stored-procedure call in one transaction, then sends an
 * HTTP confirm. Payments are recorded in U_EvmetorPayOrder by SaveEvmetorPayOrder. PayCallback
 * resolves them by either settling the open bill or inserting the cached order. Order numbers come
 * from row positions in SYS_Identity, and merchants whose number starts with "XSK" use other
 * tables and procedures and a per-shop address for the HTTP calls.
 */
using EVMETOR.Core;
using EVMETOR.Core.Data;
using EVMETOR.Core.Data.Flying;
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Middleware.Models;
using EVMETOR.Food.Middleware.Models.Pos;
using EVMETOR.Food.Mobile.Middleware;
using EVMETOR.Food.Mobile.Middleware.Entities;
using EVMETOR.Food.Mobile.Middleware.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace EVMETOR.Food.Mobile.Service.DataAccess
{
    /// <summary>
    /// Each instance is bound to the context given to its constructor; every query, insert and HTTP
    /// call made through it uses that context's merchant database, shop number and table number,
    /// except PayCallback, which takes shop, table and merchant from the stored pay row.
    /// </summary>
    public class OrderDataAccess
    {
        /// <summary>
        /// Looked up once from the merchant number; it supplies both the data context for each
        /// query and RemotePort, the port handed to every HttpClientHelper call.
        /// </summary>
        DatabaseInfo _dbInfo;
        /// <summary>
        /// Source of MerchantNo, ShopNo, TableNo, Request and UUID; the UUID is stored on pay rows
        /// so FindEvmetorPayOrder can tell requesters apart.
        /// </summary>
        ContextModel _context = null;

        private const string OrderMasterInsertSql = @"INSERT INTO dbo.wxsf_order_dish
        ( shopid ,branchno ,openid , orderno ,total_cost ,memo ,operdate ,tableorderno ,tableno ,state ,
          deliverdate ,payflag ,paymode ,wxpayno ,upflag ,is_proc ,card_id ,card_remain ,personnum
)  VALUES  (@shopid,@branchno,@openid,@orderno,@total_cost,@memo,@operdate,@tableorderno,@tableno,@state,
@deliverdate,@payflag,@paymode,@wxpayno,@upflag,@is_proc,@card_id,@card_remain,@personnum ) ";

        /// <summary>
        /// Filled by OrderDetailParameters; vch_dish_memo and behaviors both receive the same
        /// converted behaviors string, and vch_chktext is always written empty.
        /// </summary>
        private const string OrderDetailInsertSql = @"INSERT INTO dbo.wxsf_order_detail
                        ( shopid ,openid ,orderno ,itemno ,item_name , ordernum ,item_unit ,item_spec , saleprice ,saleprice_org ,
                        type ,add_suit ,suitflag , suitno ,special , operdate ,vch_chktext ,vch_dish_memo ,behaviors,num_disamt
                        ) VALUES   (@shopid,@openid,@orderno,@itemno,@item_name,@ordernum,@item_unit,@item_spec,@saleprice,@saleprice_org,
                        @type,@add_suit,@suitflag,@suitno,@special,@operdate,@vch_chktext,@vch_dish_memo,@behaviors,@num_disamt ) ";

        /// <summary>
        /// The database info is resolved by merchant number from DatabaseInfoMgr, so a context with
        /// an unknown merchant leaves _dbInfo as whatever Get returns for it.
        /// </summary>
        public OrderDataAccess(ContextModel context) {
            _context = context;
            _dbInfo = DatabaseInfoMgr.Manager.Get(context.MerchantNo);
        }

        /// <summary>
        /// Returns either an int status with errorMsg set or a ScanCodeOrderMasterModel: 0 when no
        /// rows match, 2 when a row message contains "未开台", 1 for any other message or when nothing
        /// has a positive price. Only rows for the context's table and shop that are unpaid ('N'),
        /// in state '0' and operated within the last `second` seconds are read.
        /// </summary>
        public object GetOrder(ref string errorMsg, int second = 60)
        {
            // The time window is written into the SQL text from the int argument; with the default
            // it becomes dateadd(second,-60,getdate()), measured on the database clock.
            var list = _dbInfo.Context(_context.Request).SqlQuery<ScanCodeOrderDetailModel>(@"SELECT 
              [ch_branchno] branch_no
              ,cast([int_id] as varchar(50)) itemid
              ,[ch_dishno] itemno
              ,[ch_dishname] item_name
              ,[vch_spec] item_spec
              ,[num_num] ordernum
              ,[num_amt] saleprice
              ,[orderno] orderno
              ,[ch_billno] billno
              ,[message] message
              ,[dt_operateDate] operdate
              ,isnull([int_person],1) person
              ,vch_billmemo billmemo
               FROM  [U_BarCodeOrderPay] where ch_tableno=@tableno and ch_branchno=@shopno and [ch_payflag]='N' and [ch_state]='0' and dt_operateDate>dateadd( second,-" + second.ToString() + ",getdate())",
CommandType.Text, new FakeParameter("tableno", _context.TableNo), new FakeParameter("shopno", _context.ShopNo)).ToList();

            if (list == null || list.Count() == 0)
            {
                errorMsg = "没有找到订单数据！";
                return 0;
            }
            // Only the first row whose item number matches "dis0005" in any letter case is
            // renamed; matching here ignores case, while UploadScanBarCodeOrders and PayCallback
            // compare against "Dis0005" exactly.
            var d = list.FirstOrDefault(a => a.itemno.ToLower() == "dis0005");
            if (d != null)
            {
                d.item_name = "满减";
            }
            // Messages are checked before amounts, so a row carrying a message yields status 1 or
            // 2 even when other rows have prices; errorMsg takes the first non-empty message.
            if (list.Count(a => !string.IsNullOrEmpty(a.message)) > 0)
            {
                errorMsg = list.FirstOrDefault(a => !string.IsNullOrEmpty(a.message)).message;
                if (errorMsg.Contains("未开台"))
                {
                    return 2;
                }
                else
                {
                    return 1;
                }
            }
            // A null saleprice makes the lifted comparison false, so rows with no price never
            // count; a bill of only null, zero or negative prices returns status 1.
            if (list.Count(a => a.saleprice > 0 && a.saleprice != null) == 0)
            {
                errorMsg = "找到的订单金额为0不需要支付！";
                return 1;
            }
            // The master is built from the context plus the first row; that row's billno fills
            // both billno and orderno, so later calls keyed by order number use the bill number.
            var result = new ScanCodeOrderMasterModel();
            result.tableno = _context.TableNo;
            result.shopid = _context.MerchantNo;
            result.branchno = _context.ShopNo;
            result.Details = new List<ScanCodeOrderDetailModel>(list);
            var firstLine = list.FirstOrDefault();
            result.billno = firstLine.billno;
            result.orderno = firstLine.billno;
            if (firstLine.operdate != null)
            {
                // Example: an operdate of 20:30 becomes 12:30; a null operdate leaves
                // result.operdate unset.
                result.operdate = firstLine.operdate.Value.AddHours(-8);//后台数据表都是utc时间操作时要*8
            }
            result.memo = firstLine.billmemo;
            // person is never null here because the query wraps int_person in isnull(...,1).
            result.personnum = firstLine.person;

            return result;
        }

        /// <summary>
        /// Exposes the port from the merchant's database info, the same value passed as the first
        /// argument to the HttpClientHelper calls in this class.
        /// </summary>
        public string GetRemotePort()
        {
            return this._dbInfo.RemotePort;
        }

        /// <summary>
        /// Marks every unpaid bill row for this table and shop as paid, notifies the terminal, then
        /// drops the cached order. The cached order must still be present: its billno and Details
        /// are read after the update. Without it, this throws before the update.
        /// </summary>
        public bool SetOrderPay(string orderNo)
        {
            var order = OrderCacheMgr.Manager.GetCacheOrder(orderNo);
            if (order == null)
            {
                throw new Exception("没有对应订单！");
            }
            
            // The update filters on table and shop only, so every row of that table in
            // U_BarCodeOrderPay gets ch_payflag '1', whatever its order number.
            _dbInfo.Context(_context.Request).Session.ExecuteNonQuery("update U_BarCodeOrderPay set ch_payflag='1' where ch_tableno=@tableno and ch_branchno=@shopno", CommandType.Text,
                new FakeParameter("tableno", _context.TableNo), new FakeParameter("shopno", _context.ShopNo));

            // The address stays "localhost" for merchants outside the XSK prefix and when the
            // branch lookup returns null.
            string robotaddress = "localhost";

            //XSK开头的商户需要到数据库取对应门店的机器人地址信息
            if (_context.MerchantNo.ToUpper().StartsWith("XSK"))
            {
                var ro = _dbInfo.Context(_context.Request).Session.ExecuteScalar("SELECT [saoMaAssistant_address] FROM  [t_hq_branch_info] where ch_branchno=@shopno", CommandType.Text,
                    new FakeParameter("shopno", _context.ShopNo));
                if (ro != null)
                {
                    robotaddress = ro.ToString();
                }
            }

            // The amount sent is the sum of every detail's saleprice, negative rows included and
            // null prices skipped by the nullable Sum; "ZU" is passed as the pay reference.
            HttpClientHelper.OrderFinish(_dbInfo.RemotePort, _context.ShopNo, _context.TableNo, order.billno, "ZU", order.Details.Sum(a => a.saleprice).ToString(), robotaddress);
            
            // The cache entry is removed only after OrderFinish returns, so if that call throws,
            // the rows are already marked paid but the cached order remains.
            OrderCacheMgr.Manager.RemoveCacheOrder(orderNo);

            return true;
        }

        /// <summary>
        /// Sends only the HTTP pay call for the context's shop and table, after the same XSK
        /// address lookup used elsewhere; nothing is written to the database.
        /// </summary>
        public void CallPay()
        {
            string robotaddress = "localhost";

            //XSK开头的商户需要到数据库取对应门店的机器人地址信息
            if (_context.MerchantNo.ToUpper().StartsWith("XSK"))
            {
                var ro = _dbInfo.Context(_context.Request).Session.ExecuteScalar("SELECT [saoMaAssistant_address] FROM  [t_hq_branch_info] where ch_branchno=@shopno", CommandType.Text,
                    new FakeParameter("shopno", _context.ShopNo));
                if (ro != null)
                {
                    robotaddress = ro.ToString();
                }
            }

            HttpClientHelper.CallPay(_dbInfo.RemotePort, _context.ShopNo, _context.TableNo, robotaddress);
        }

        /// <summary>
        /// The sold-out check runs first and throws APIMessageException before anything is numbered
        /// or cached. An order number is generated only when the caller supplied none. The returned
        /// number is the cache key that GetCacheOrder, SetOrderPay and UploadCacheOrder expect.
        /// </summary>
        public string CacheOrder(ScanCodeOrderMasterModel order)
        {
            QueryOrderIncludeSellOutDish(order);
            if (string.IsNullOrEmpty(order.orderno))
            {
                order.orderno = GetNewOrderNo(order.fastmode);
            }
            order.shopid = _context.MerchantNo;
            order.branchno = _context.ShopNo;
            order.tableno = _context.TableNo;
            var index = 1;
            // Details are renumbered from 1 in list order, so itemid values become "1", "2", "3"
            // for three lines whatever they held before, and each line takes the master's order
            // number and the context's shop ids.
            foreach (var item in order.Details)
            {
                item.itemid = index.ToString();
                item.orderno = order.orderno;
                item.branch_no = _context.ShopNo;
                item.shopid = _context.MerchantNo;
                // A zero or missing original price falls back to the sale price, e.g. saleprice 18
                // with saleprice_org null stores 18 as the original.
                if (item.saleprice_org == 0 || item.saleprice_org == null)
                {
                    item.saleprice_org = item.saleprice;
                }
                index++;
            }
            OrderCacheMgr.Manager.SetCacheOrder(order.orderno, order);

            return order.orderno;
        }

        /// <summary>
        /// Falls back to the order_json saved on the matching U_EvmetorPayOrder row; returns null
        /// when neither exists or when that JSON is empty, which SaveEvmetorPayOrder produces for
        /// orders over 65536 characters.
        /// </summary>
        public ScanCodeOrderMasterModel GetCacheOrder(string orderNo)
        {
            ScanCodeOrderMasterModel order = OrderCacheMgr.Manager.GetCacheOrder(orderNo);
            if (order == null)
            {//缓存中没有时从数据库中提取出来
                var o = this.FindEvmetorPayOrderByOrderNo(orderNo);
                if (o != null)
                {
                    string json = o.order_json;
                    if (!string.IsNullOrEmpty(json))
                    {
                        order = json.ConvertToObject<ScanCodeOrderMasterModel>();
                    }
                }
            }
            return order;
        }

        /// <summary>
        /// Throws when the order is neither cached nor recoverable from a pay row; otherwise it is
        /// marked paid before upload, which makes UploadScanBarCodeOrders compute the discount
        /// value from its Dis0005 line.
        /// </summary>
        public bool UploadCacheOrder(string orderNo)
        {
            var order = GetCacheOrder(orderNo);
            if (order == null)
            {
                throw new Exception("没有对应订单！");
            }
            else
            {
                order.payflag = "1";
                return UploadScanBarCodeOrders(order);
            }
        }

        /// <summary>
        /// Runs the sold-out check again at upload time, since stock may have changed after
        /// caching, then wraps the single order and its own details as the two lists.
        /// </summary>
        public bool UploadScanBarCodeOrders(ScanCodeOrderMasterModel order)
        {
            QueryOrderIncludeSellOutDish(order);
            return UploadScanBarCodeOrders(new List<ScanCodeOrderMasterModel>() { order }, order.Details);
        }

        /// <summary>
        /// Throws APIMessageException on the first warned dish found in the order; it returns
        /// normally when no warning row matches. Warning rows count only when ch_state is '1' and
        /// dt_end is in the future or null.
        /// </summary>
        public void QueryOrderIncludeSellOutDish(ScanCodeOrderMasterModel order)
        {
            var context = _dbInfo.Context(_context.Request);
            var dishInfo = new List<DishWarn>();
            //如果是XSK开头的商户查售罄菜品的时候查cyhq_u_dish_warn表
            if (_context.MerchantNo.ToUpper().StartsWith("XSK"))
            {

                dishInfo = context.SqlQuery<DishWarn>(
                @"SELECT ch_dishno dishno,ISNULL(vch_spec,'') spec,num_warn numwarm FROM cyhq_u_dish_warn  WHERE ch_branchno=@ch_branchno  AND ch_state='1' AND (GETDATE() <dt_end OR dt_end IS NULL)"
                , CommandType.Text, new FakeParameter("@ch_branchno", _context.ShopNo)).ToList();
            }
            else
            {
                dishInfo = context.SqlQuery<DishWarn>(
                    @"SELECT ch_dishno dishno,ISNULL(vch_spec,'') spec,num_warn numwarm FROM U_dish_warn WHERE ch_branchno=@ch_branchno  AND ch_state='1' AND (GETDATE() <dt_end OR dt_end IS NULL)"
                    , CommandType.Text, new FakeParameter("@ch_branchno", _context.ShopNo)).ToList();
            }
            dishInfo.ForEach(p =>
            {
                // A detail matches when its item number equals the warned dish and the specs are
                // equal, with a null detail spec treated as equal to the empty spec the query
                // produces through ISNULL; e.g. warn row (A01, "") matches detail A01 with spec
                // null.
                var result = order.Details.Any(item => item.itemno == p.dishno && (item.item_spec == p.spec || (item.item_spec == null && p.spec == "")));
                if (result)
                {
                    throw new APIMessageException("订单中包含已售罄菜品,请重新点餐！");
                }
            });
        }

        /// <summary>
        /// Queues commands in a SortedList keyed by float position so they run in queue order
        /// inside one transaction, and half-portion rows can be slotted just behind an earlier line
        /// of the same dish. Returns false when anything throws (logged) or when the transaction
        /// fails, and true when the writes commit or when every order already existed and nothing
        /// was queued.
        /// </summary>
        public bool UploadScanBarCodeOrders(List<ScanCodeOrderMasterModel> listMaster, List<ScanCodeOrderDetailModel> listDetail)
        {
            
            try
            {
                var context = _dbInfo.Context(_context.Request);

                // Ordinary commands take whole keys 0, 1, 2 and so on from index; SortedList.Add
                // throws on a repeated key, which the outer catch turns into false.
                var sortColls = new SortedList<float, SortCmdItem>();
                float index = 0;

                // alOrderNo holds orders whose master insert is queued; alUploadOrderNo holds
                // orders already found in wxsf_order_dish, whose details are then skipped.
                ArrayList alOrderNo = new ArrayList();
                ArrayList alUploadOrderNo = new ArrayList();
                string strText = string.Empty;
                string strOrderNo = string.Empty;

                DishDataAccess dishDataAccess = new DishDataAccess(_context);
                // Price cache keyed as "itemno_spec", the same key format built for each detail
                // below.
                var listPrice = dishDataAccess.GetDishPriceCache();

                foreach (ScanCodeOrderMasterModel order in listMaster)
                {
                    strOrderNo = order.orderno;
                    //若调用方没有传，需要中间件过账时返回订单号，用于轮询，不是必传
                    if (String.IsNullOrEmpty(strOrderNo))
                    {
                        // A generated number is placed on the order only inside the check below,
                        // and strOrderNo keeps the last value seen in this loop; every detail is
                        // later stamped with that last number.
                        strOrderNo = GetNewOrderNo(order.fastmode);
                    }
                    if (!alOrderNo.Contains(order.orderno) && !alUploadOrderNo.Contains(order.orderno))
                    {
                        order.orderno = strOrderNo;

                        //判断数据库中是否已经有该订单，有的话就不要在插入一次了
                        var data = context.Session.ExecuteScalar("select count(1) from wxsf_order_dish where orderno = @orderno", CommandType.Text, new FakeParameter("orderno", order.orderno));
                        // An order already present in wxsf_order_dish is not inserted again; a
                        // missing or zero count queues its master insert and records it for the
                        // detail and procedure steps.
                        if (data != null && int.Parse(data.ToString()) > 0 && !alUploadOrderNo.Contains(order.orderno))
                        {
                            alUploadOrderNo.Add(order.orderno);
                        }
                        else
                        {
                            strText = OrderMasterInsertSql;
                            sortColls.Add(index, new SortCmdItem() { CmdText = strText, Params = OrderMasterParameters(order), Index = index });
                            index++;
                            if (!alOrderNo.Contains(order.orderno))
                            {
                                alOrderNo.Add(order.orderno);
                            }
                        }
                    }
                }


                decimal discount = 0;
                // listMaster[0] decides the discount, so an empty master list throws here and the
                // method returns false. Example: a Dis0005 line with saleprice -5 gives discount
                // 5, written as num_disamt on every detail row.
                if (listMaster[0].payflag == "1")
                {
                    var dis = listDetail.FirstOrDefault(a => a.itemno == "Dis0005");
                    if (dis != null)
                    {
                        discount = Math.Abs(dis.saleprice.Value);
                    }
                }

                //把拆出来的半份数据放一起，避免推送时不在一起
                Dictionary<string, float> dicHalfInfo = new Dictionary<string, float>();

                foreach (ScanCodeOrderDetailModel orderDetail in listDetail)
                {
                    // Item numbers are trimmed before the Dis0005 check and the price and half
                    // keys are built, so trailing spaces do not break those matches.
                    orderDetail.itemno = orderDetail.itemno.Trim();
                    //转化behaviors
                    if (!string.IsNullOrEmpty(orderDetail.behaviors))
                    {
                        try
                        {
                            // Each behavior becomes No^Name^Count^AddPrice^QtyFlag and entries are
                            // joined with "|", e.g. two behaviors give "B1^...|B2^..."; if the
                            // JSON cannot be parsed the text is left as it was and only logged.
                            var behavs = orderDetail.behaviors.ConvertToObject<List<DishBehavior>>();
                            StringBuilder sb = new StringBuilder();
                            foreach (var item in behavs)
                            {
                                if (sb.Length > 0)
                                {
                                    sb.Append("|");
                                }
                                sb.AppendFormat("{0}^{1}^{2}^{3}^{4}", item.BehaviorNo, item.BehaviorName, item.Count, item.AddPrice, item.QtyFlag);
                            }
                            orderDetail.behaviors = sb.ToString();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("BehaviorJSON转化失败：" + orderDetail.behaviors);
                        }
                    }
                    if (string.IsNullOrEmpty(orderDetail.special))
                    {
                        orderDetail.special = "N";
                    }
                    if (orderDetail.operdate == null)
                    {
                        orderDetail.operdate = DateTime.Now;
                    }
                    // Dis0005 lines are never inserted as details; their only effect is the
                    // discount value computed above.
                    if (orderDetail.itemno != "Dis0005")
                    {
                        orderDetail.orderno = strOrderNo;
                        // Details are queued only for an order whose master insert was queued
                        // here; details of an order already in the database are dropped.
                        if (!alUploadOrderNo.Contains(orderDetail.orderno) && alOrderNo.Contains(orderDetail.orderno))
                        {
                            string key = string.Format("{0}_{1}", orderDetail.itemno, orderDetail.item_spec);
                            if (listPrice.ContainsKey(key))
                            {
                                // Cached prices override the caller's original price: OldPrice
                                // when positive, otherwise Price; dishes without a cache entry
                                // keep the value set earlier.
                                orderDetail.saleprice_org = listPrice[key].OldPrice > 0 ? listPrice[key].OldPrice : listPrice[key].Price;
                            }

                            // A half-portion line is split into full-price rows and single
                            // half-price rows ("H"). The split depends on how many half units of
                            // the same dish and spec came earlier in the list (earlierHalfNum), so that an
                            // odd leftover pairs up with the earlier line.
                            if (orderDetail.half.IsTrue())
                            {
                                // Same key format as the price cache and dicHalfInfo, so half
                                // lines of one dish and spec share one key.
                                string halfKey = string.Format("{0}_{1}", orderDetail.itemno, orderDetail.item_spec);
                                //判断是否已经添加，有的话再添加，不然不需要再添加一次
                                decimal earlierHalfNum = 0;
                                //计算数量到之前那一项，然后在加入新增的，这样可以合并
                                foreach (var de in listDetail)
                                {
                                    // The scan stops at this very object by reference, so only
                                    // lines before it in listDetail count toward earlierHalfNum.
                                    if (de == orderDetail)
                                    {//不要把新的也算进去
                                        break;
                                    }
                                    if (de.itemno == orderDetail.itemno && de.item_spec == orderDetail.item_spec && de.half.IsTrue())
                                    {//判断菜品编码和规格是否相同，但是调料也作为一个orderdetail，需要剔除掉
                                        // ordernum must be set on earlier half lines; Value on a
                                        // null quantity throws and the whole upload returns false.
                                        earlierHalfNum = earlierHalfNum + de.ordernum.Value;
                                    }
                                }
                                decimal add = 0;
                                decimal oldAdd = 0;
                                // With earlierHalfNum even and 3 ordered: oldAdd=1 and add=2. With an even
                                // count of 4: add=oldAdd=2.
                                if ((earlierHalfNum) % 2 == 0)
                                {
                                    // An even count splits evenly whatever came before, e.g. 4
                                    // ordered gives one full-price row of quantity 2 and two
                                    // single half rows.
                                    if (orderDetail.ordernum % 2 == 0 && orderDetail.ordernum % 2 == 0)
                                    {
                                        add = oldAdd = orderDetail.ordernum.Value / 2;
                                    }
                                    else
                                    {
                                        oldAdd = (orderDetail.ordernum.Value - 1) / 2;
                                        add = oldAdd + 1;//新的加多一份
                                    }
                                }
                                else
                                {

                                    // With earlierHalfNum odd and 3 ordered: add=1 and oldAdd=2. The extra
                                    // half goes back to the earlier line.
                                    if (orderDetail.ordernum % 2 == 0 && orderDetail.ordernum % 2 == 0)
                                    {
                                        add = oldAdd = orderDetail.ordernum.Value / 2;
                                    }
                                    else
                                    {
                                        add = (orderDetail.ordernum.Value - 1) / 2;
                                        oldAdd = add + 1;//新的加多一份
                                    }
                                }
                                //处理之前的记录，如果数量为0就不用添加了
                                int placedHalfRows = 0;
                                // Only here is a half row placed right after the earlier line's
                                // key, through dicHalfInfo. placedHalfRows then becomes 1, so the loop
                                // below writes one fewer. If the earlier key is not found, nothing
                                // is written here and the loop writes all oldAdd rows.
                                if (oldAdd > add)//之前那份数量多时，多出的一份跟在之前添加的明细后面
                                {
                                    // Example: saleprice 25.05 halves to 12.525 and rounds away
                                    // from zero to 12.53; a null saleprice writes 0.
                                    decimal num = 0;
                                    if (orderDetail.saleprice != null)
                                    {//售价除二向下取整
                                        num = orderDetail.saleprice.Value / 2;
                                        num = Math.Round(num, 2, MidpointRounding.AwayFromZero);
                                    }
                                    strText = OrderDetailInsertSql;
                                    // The extra half row carries quantity 1, the halved price and
                                    // special "H", matching the rows the loop below writes.
                                    var detailParams = OrderDetailParameters(orderDetail, 1, orderDetail.saleprice == null ? 0 : num, "H", discount);
                                    if (dicHalfInfo.ContainsKey(halfKey))
                                    {
                                        var sortIndex = dicHalfInfo[halfKey];
                                        if (sortColls.ContainsKey(sortIndex))
                                        {
                                            var checkItem = sortColls[sortIndex];
                                            // AddRandom is raised before the key is computed, so a
                                            // second extra half row behind the same earlier line
                                            // gets a different key from the first instead of
                                            // colliding in sortColls.
                                            checkItem.AddRandom = checkItem.AddRandom + 1;//创多一个明细，为了避免和之前添加的明细相同所以加一些小点出来避免被覆盖
                                            var followIndex = checkItem.Index + checkItem.AddRandom / 100;
                                            sortColls.Add(followIndex, new SortCmdItem() { CmdText = strText, Params = detailParams, Index = followIndex });
                                            placedHalfRows++;
                                        }
                                    }
                                }
                                if (add > 0)
                                {//添加新的数量多的那部分
                                    strText = OrderDetailInsertSql;
                                    // The add part goes in as one row with quantity add at the
                                    // line's own sale price and special value.
                                    var detailParams = OrderDetailParameters(orderDetail, add, orderDetail.saleprice == null ? 0 : orderDetail.saleprice, orderDetail.special, discount);
                                    sortColls.Add(index, new SortCmdItem() { CmdText = strText, Params = detailParams, Index = index });

                                    // The key is overwritten each time, so a later half line of
                                    // the same dish attaches its extra half row to the most recent
                                    // full-price row.
                                    if (dicHalfInfo.ContainsKey(halfKey))
                                    {
                                        dicHalfInfo[halfKey] = index;
                                    }
                                    else
                                    {
                                        dicHalfInfo.Add(halfKey, index);
                                    }
                                    index++;
                                }
                                if (oldAdd > 0)
                                {
                                    // Writes the remaining oldAdd half rows, quantity 1 each. For
                                    // example, with oldAdd=2 and placedHalfRows=1, one row is written
                                    // here.
                                    for (int i = placedHalfRows; i < (oldAdd); i++)//数量多的添加完成，下面添加少的那份
                                    {
                                        decimal num = 0;
                                        if (orderDetail.saleprice != null)
                                        {
                                            num = orderDetail.saleprice.Value / 2;
                                            num = Math.Round(num, 2, MidpointRounding.AwayFromZero);
                                        }
                                        strText = OrderDetailInsertSql;
                                        // Each half row is written separately with quantity 1, so
                                        // oldAdd=2 and placedHalfRows=0 writes two identical "H"
                                        // rows at consecutive keys.
                                        var detailParams = OrderDetailParameters(orderDetail, 1, orderDetail.saleprice == null ? 0 : num, "H", discount);
                                        sortColls.Add(index, new SortCmdItem() { CmdText = strText, Params = detailParams, Index = index });
                                        index++;
                                    }
                                }
                            }
                            else
                            {
                                strText = OrderDetailInsertSql;
                                // A non-half line goes in as one row, with a null quantity or
                                // price written as 0.
                                var detailParams = OrderDetailParameters(orderDetail, orderDetail.ordernum == null ? 0 : orderDetail.ordernum, orderDetail.saleprice == null ? 0 : orderDetail.saleprice, orderDetail.special, discount);
                                sortColls.Add(index, new SortCmdItem() { CmdText = strText, Params = detailParams, Index = index });
                                index++;
                            }
                        }
                    }
                }

                // One procedure call per inserted order, queued after every insert so it runs once
                // those rows exist; orders that already existed get no call.
                if (alOrderNo.Count > 0)
                {
                    foreach (var item in alOrderNo)
                    {
                        if (_context.MerchantNo.ToUpper().StartsWith("XSK")) 
                        {//XSK商户用触发器处理，存储过程直接往cyhq_u_tmp_orderdish_qu更数据，触发器从表中取数
                            sortColls.Add(index, new SortCmdItem() { CmdText = " exec pr_smdc_order_dish_proc_mid @orderno", Params = new FakeParameter[] { new FakeParameter("orderno", item) }, Index = index });
                        } else
                        {
                            sortColls.Add(index, new SortCmdItem() { CmdText = " exec pr_wxsf_order_dish_proc_mid @orderno", Params = new FakeParameter[] { new FakeParameter("orderno", item) }, Index = index });
                        }
                        index++;
                    }
                }


                if (sortColls.Count > 0)
                {
                    // The transaction covers the queued commands, the address lookup and the
                    // OrderConfirm call; commit comes only after OrderConfirm returns, so a
                    // failing confirm rolls back every insert.
                    context.Session.BeginTransaction();
                    try
                    {
                        foreach (var item in sortColls)
                        {
                            context.Session.ExecuteNonQuery(item.Value.CmdText, CommandType.Text, item.Value.Params);
                        }

                        //调用机器人的API进行客户端更新
                        string robotaddress = "localhost";

                        //XSK开头的商户需要到数据库取对应门店的机器人地址信息
                        if (_context.MerchantNo.ToUpper().StartsWith("XSK"))
                        {
                            var ro = _dbInfo.Context(_context.Request).Session.ExecuteScalar("SELECT [saoMaAssistant_address] FROM  [t_hq_branch_info] where ch_branchno=@shopno", CommandType.Text,
                                new FakeParameter("shopno", _context.ShopNo));
                            if (ro != null)
                            {
                                robotaddress = ro.ToString();
                            }
                        }

                        // Only strOrderNo, the last order number from the master loop, is
                        // confirmed, even when several orders were inserted.
                        HttpClientHelper.OrderConfirm(_dbInfo.RemotePort, _context.ShopNo, strOrderNo, robotaddress);

                        context.Session.CommitTransaction();
                        return true;
                    }
                    catch (Exception e)
                    {
                        // This failure is rolled back and returns false without reaching the
                        // logger in the outer catch.
                        context.Session.RollbackTransaction();
                        return false;
                    }
                }
                // Reached when nothing was queued, for example when every order was already in
                // wxsf_order_dish; no confirm is sent.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds SMDC_, the date as yyyyMMdd, the fast-mode text ("_" when empty) and a 4-digit
        /// sequence; e.g. sequence 7 with no fast mode gives SMDC_yyyyMMdd_0007. The sequence table
        /// name includes the date, so numbering starts again each day.
        /// </summary>
        public string GetNewOrderNo(string fastMode)
        {
            if (string.IsNullOrEmpty(fastMode))
            {
                fastMode = "_";
            }
            var no = GetOrderNo("wxsf_order_dish_" + DateTime.Now.ToString("yyyyMMdd"), 4);
            return string.Format("SMDC_{0}{2}{1}", DateTime.Now.ToString("yyyyMMdd"), no, fastMode);
        }

        /// <summary>
        /// The format is yyyyMMdd, "_", then a 6-digit sequence taken from the U_EvmetorPayOrder
        /// rows.
        /// </summary>
        public string GetNewEvmetorPayFlowNo()
        {
            // The table name here has no date part, so the sequence keeps counting across days;
            // past six digits only the last six are kept, e.g. 1234567 gives 234567.
            var no = GetOrderNo("U_EvmetorPayOrder", 6);
            return string.Format("{0}_{1}", DateTime.Now.ToString("yyyyMMdd"), no);
        }

        /// <summary>
        /// Inserts a row tagged with a new GUID and the given name, then reads that row's position
        /// among all rows with the same name ordered by ID; the position is left-padded with zeros
        /// or cut to its last randomNumCount digits, e.g. 12 with 4 gives "0012" and 12345 gives
        /// "2345".
        /// </summary>
        private string GetOrderNo(string tableName, int randomNumCount)
        {
            var context = _dbInfo.Context(_context.Request);
            var guid = Guid.NewGuid().ToString();

            var sql = string.Format(@"insert into dbo.SYS_Identity (UUID,TableName) values('{0}','{1}')", guid, tableName);
            context.Session.ExecuteNonQuery(sql, CommandType.Text);

            string selectSql = string.Format(@"select [no] from(select *, ROW_NUMBER() OVER (ORDER BY ID) as [no] from SYS_Identity where TableName='{1}' ) a where a.UUID='{0}'", guid, tableName);
            object no = context.Session.ExecuteScalar(selectSql, CommandType.Text);

            string sNo = no.ToString();
            if (sNo.Length <= randomNumCount)
            {
                return sNo.PadLeft(randomNumCount, '0');
            }
            else
            {
                return sNo.Substring(sNo.Length - randomNumCount, randomNumCount);
            }
        }

        /// <summary>
        /// Turns null into an empty string so every parameter carries a value; numeric fields such
        /// as total_cost, card_remain and personnum get explicit defaults at their call sites
        /// instead.
        /// </summary>
        private static object DbValue(object value)
        {
            return value ?? string.Empty;
        }

        /// <summary>
        /// Parameter names must match the placeholders in OrderMasterInsertSql; is_proc is always
        /// "0" and a missing person count becomes 1.
        /// </summary>
        private static FakeParameter[] OrderMasterParameters(ScanCodeOrderMasterModel o)
        {
            return new FakeParameter[]
            {
                new FakeParameter("shopid", DbValue(o.shopid)), new FakeParameter("branchno", DbValue(o.branchno)),
                new FakeParameter("openid", DbValue(o.openid)), new FakeParameter("orderno", DbValue(o.orderno)),
                new FakeParameter("total_cost", o.total_cost == null ? 0 : o.total_cost), new FakeParameter("memo", DbValue(o.memo)),
                new FakeParameter("operdate", DbValue(o.operdate)), new FakeParameter("tableorderno", DbValue(o.tableorderno)),
                new FakeParameter("tableno", DbValue(o.tableno)), new FakeParameter("state", DbValue(o.state)),
                new FakeParameter("deliverdate", DbValue(o.deliverdate)), new FakeParameter("payflag", DbValue(o.payflag)),
                new FakeParameter("paymode", DbValue(o.paymode)), new FakeParameter("wxpayno", DbValue(o.wxpayno)),
                new FakeParameter("upflag", DbValue(o.upflag)), new FakeParameter("is_proc", "0"),
                new FakeParameter("card_id", DbValue(o.card_id)), new FakeParameter("card_remain", o.card_remain == null ? 0 : o.card_remain),
                new FakeParameter("personnum", o.personnum == null ? 1 : o.personnum)
            };
        }

        /// <summary>
        /// Quantity, price and special are passed separately from the detail so half-portion rows
        /// can override them; the same discount goes onto every row of the order.
        /// </summary>
        private static FakeParameter[] OrderDetailParameters(ScanCodeOrderDetailModel d, object ordernum, object saleprice, object special, decimal discount)
        {
            return new FakeParameter[]
            {
                new FakeParameter("shopid", DbValue(d.shopid)), new FakeParameter("openid", DbValue(d.openid)),
                new FakeParameter("orderno", DbValue(d.orderno)), new FakeParameter("itemno", DbValue(d.itemno)),
                new FakeParameter("item_name", DbValue(d.item_name)), new FakeParameter("ordernum", DbValue(ordernum)),
                new FakeParameter("item_unit", DbValue(d.item_unit)), new FakeParameter("item_spec", DbValue(d.item_spec)),
                new FakeParameter("saleprice", DbValue(saleprice)), new FakeParameter("saleprice_org", d.saleprice_org == null ? 0 : d.saleprice_org),
                new FakeParameter("type", DbValue(d.type)), new FakeParameter("add_suit", d.add_suit == null ? 0 : d.add_suit),
                new FakeParameter("suitflag", DbValue(d.suitflag)), new FakeParameter("suitno", DbValue(d.suitno)),
                new FakeParameter("special", DbValue(special)), new FakeParameter("operdate", DbValue(d.operdate)),
                new FakeParameter("vch_chktext", ""), new FakeParameter("vch_dish_memo", DbValue(d.behaviors)),
                new FakeParameter("behaviors", DbValue(d.behaviors)), new FakeParameter("num_disamt", discount)
            };
        }

        /// <summary>
        /// Records a pending payment (state "0") with the order serialized as JSON, then inserts it
        /// and adds it to EvmetorPayOrderUtility's cache. The caller's payinfo is changed too: its
        /// is_web is set to 1.
        /// </summary>
        public void SaveEvmetorPayOrder(EvmetorPayCore.EvmetorPayInfo payinfo, EvmetorPayCore.PayReturnToProduct result, ScanCodeOrderMasterModel order, string afterPay)
        {
            var obj = new EvmetorPayOrder();
            obj.interface_type = payinfo.interface_type;
            obj.is_web = payinfo.is_web = 1;

            obj.app_name = payinfo.app_name;
            obj.softdog_id = payinfo.softdog_id;
            obj.branch_no = payinfo.branch_no;
            obj.flow_no = payinfo.flow_no;
            obj.server_ip = payinfo.server_ip;
            obj.total_amount = payinfo.total_amount;
            obj.evmetor_pay_id = payinfo.evmetor_pay_id;
            obj.order_title = payinfo.order_title;
            obj.branch_name = payinfo.branch_name;
            obj.evmetor_posid = payinfo.evmetor_posid;
            obj.evmetor_oper_id = payinfo.evmetor_oper_id;
            obj.evmetor_oper_name = payinfo.evmetor_oper_name;

            obj.pay_way = result.mobile_pay_way;
            obj.merchant_no = _context.MerchantNo;
            obj.shop_no = _context.ShopNo;
            obj.table_no = _context.TableNo;

            obj.order_json = order.ToJson();
            obj.afterPay = afterPay;
            // pay_message holds the request UUID. FindEvmetorPayOrder uses it to ignore this same
            // requester's pending order.
            obj.pay_message = _context.UUID;
            // Orders whose JSON is longer than 65536 characters are stored with empty order_json,
            // so they can be rebuilt only from the order cache, not from this row.
            if (obj.order_json.Length > 65536)
            {
                obj.order_json = "";
            }

            obj.order_no = order.orderno;
            obj.out_trade_no = result.out_trade_no;
            obj.pay_create_date = DateTime.Now;
            obj.state = "0";

            var context = _dbInfo.Context(_context.Request);
            context.Insert<EvmetorPayOrder>(obj);
            EvmetorPayOrderUtility.AddCache(obj);
        }

        public EvmetorPayOrder FindEvmetorPayOrder(string tradeNo)
        {
            var context = _dbInfo.Context(_context.Request);
            // Returns the first row with this out_trade_no, or null when none exists.
            return context.Query<EvmetorPayOrder>().Where(a => a.out_trade_no == tradeNo).FirstOrDefault();
        }

        public EvmetorPayOrder FindEvmetorPayOrder(string merchantNo, string shopNo, string tableNo)
        {
            var context = _dbInfo.Context(_context.Request);
            // Matches a pending order for the same merchant, shop and table that a different
            // request UUID created within the last minute; e.g. a row created at 12:00:30 matches
            // until 12:01:30.
            return context.Query<EvmetorPayOrder>().Where(a => a.merchant_no == merchantNo && a.shop_no == shopNo && a.table_no == tableNo && a.state == "0" && a.pay_message != _context.UUID && a.pay_create_date.Value.AddMinutes(1) >= DateTime.Now).FirstOrDefault();
        }

        public EvmetorPayOrder FindEvmetorPayOrderByOrderNo(string orderNo)
        {
            var context = _dbInfo.Context(_context.Request);
            return context.Query<EvmetorPayOrder>().Where(a => a.order_no == orderNo).FirstOrDefault();
        }

        /// <summary>
        /// Invalid input is only logged: an empty trade number or a state that is empty or longer
        /// than one character returns without updating or throwing.
        /// </summary>
        public void UpdateEvmetorPayState(string outTradeNo, string state, string payway)
        {
            if (string.IsNullOrEmpty(outTradeNo))
            {
                Logger.Error("更新思迅Pay订单状态失败 outTradeNo：" + outTradeNo);
                return;
            }
            if (string.IsNullOrEmpty(state) || state.Length > 1)
            {
                Logger.Error("更新思迅Pay订单状态失败 state：" + state);
                return;
            }


            var context = _dbInfo.Context(_context.Request);
            context.Session.ExecuteNonQuery("update [U_EvmetorPayOrder] set state=@state ,pay_way=@payway where out_trade_no=@no", CommandType.Text,
                new FakeParameter("state", state), new FakeParameter("no", outTradeNo), new FakeParameter("payway", payway));
        }

        public void UpdateEvmetorPayOrderNo(string outTradeNo, string orderNo, string payway)
        {
            if (string.IsNullOrEmpty(outTradeNo))
            {
                Logger.Error("更新cyhq_u_tmp_orderdish_qu订单状态失败 outTradeNo：" + outTradeNo);
                return;
            }
            if (string.IsNullOrEmpty(orderNo))
            {
                Logger.Error("更新cyhq_u_tmp_orderdish_qu订单状态失败 orderNo：" + orderNo);
                return;
            }

            var context = _dbInfo.Context(_context.Request);
            // ch_wxpayno is stored as payway, a hyphen, then the trade number, the same form
            // PayCallback writes.
            context.Session.ExecuteNonQuery("update [cyhq_u_tmp_orderdish_qu] set ch_wxpayno=@wxpayno where orderno=@orderno", CommandType.Text,
                new FakeParameter("wxpayno", payway + "-" + outTradeNo), new FakeParameter("orderno", orderNo));
        }

        /// <summary>
        /// Handles a payment notification: marks the pay order paid, then either settles the open
        /// bill (afterPay "1") or inserts the cached order. This returns early for an order already
        /// in state "1", so a repeated callback does nothing. ssorder must exist. If the order
        /// cannot be placed, the state goes back and the error reaches the caller, so the
        /// notification is sent again.
        /// </summary>
        public void PayCallback(notify_body body)
        {
            var context = _dbInfo.Context(_context.Request);
            // Looked up through the current request's merchant database; the merchant, shop and
            // table used later all come from this row rather than the context.
            var ssorder = context.Query<EvmetorPayOrder>().Where(a => a.out_trade_no == body.out_trade_no).FirstOrDefault();
            if (ssorder.state == "1")
            {//已成功则不再处理
                return;
            }
            // Used for the XSK checks and RemotePort below; queries still go through the current
            // request's context.
            var dbinfo = DatabaseInfoMgr.Manager.Get(ssorder.merchant_no);

            Logger.Info("轮询交易成功:" + ssorder.out_trade_no);

            // The paid state is written before the order work and outside its transaction. Of two
            // notifications arriving together, only the one that changes the row goes on. If the
            // insert later fails, the catch below sets the state back.
            if (context.Session.ExecuteNonQuery("update [U_EvmetorPayOrder] set state=@state where out_trade_no=@no and state<>@state", CommandType.Text,
                new FakeParameter("state", "1"), new FakeParameter("no", ssorder.out_trade_no)) == 0)
            {
                return;
            }

            // The cache is tried first by the stored order number; the row's order_json is used
            // only when the cache has nothing.
            var order = OrderCacheMgr.Manager.GetCacheOrder(ssorder.order_no);
            if (order == null)
            {//缓存没有取到转成取数据库中的
                string json = ssorder.order_json;
                if (!string.IsNullOrEmpty(json))
                {
                    order = json.ConvertToObject<ScanCodeOrderMasterModel>();
                }
            }

            if (ssorder.afterPay == "1")
            {
                // Settlement marks every U_BarCodeOrderPay row of the stored table and branch as
                // paid, with no transaction around it.
                context.Session.ExecuteNonQuery("update U_BarCodeOrderPay set ch_payflag='1' where ch_tableno=@tableno and ch_branchno=@shopno", CommandType.Text,
                    new FakeParameter("tableno", ssorder.table_no), new FakeParameter("shopno", ssorder.branch_no));

                string robotaddress = "localhost";

                //XSK开头的商户需要到数据库取对应门店的机器人地址信息
                if (dbinfo.Key.ToUpper().StartsWith("XSK"))
                {
                    var ro = context.Session.ExecuteScalar("SELECT [saoMaAssistant_address] FROM  [t_hq_branch_info] where ch_branchno=@shopno", CommandType.Text,
                    new FakeParameter("shopno", ssorder.branch_no));
                    if (ro != null)
                    {
                        robotaddress = ro.ToString();
                    }
                }

                ssorder.pay_way = body.pay_way;

                // The bill is settled with payway-outTradeNo as the pay reference. Without the order
                // its bill number is unknown, so that is only logged.
                if (order != null)
                {
                    HttpClientHelper.OrderFinish(dbinfo.RemotePort, ssorder.branch_no, ssorder.table_no, order.billno, ssorder.pay_way + "-" + ssorder.out_trade_no, order.Details.Sum(a => a.saleprice).ToString(), robotaddress);
                    OrderCacheMgr.Manager.RemoveCacheOrder(order.orderno);
                }
                else
                {
                    Logger.Error("思迅Pay支付查询完成，订单已支付，但是无法获取对应订单信息:" + ssorder.out_trade_no + "," + ssorder.order_no);
                }
            }
            else
            {
                if (order != null)
                {
                    order.payflag = "1";
                    try
                    {
                        // Commands are keyed by their text; the leading spaces added with
                        // PadLeft(index) make each detail insert a distinct key, e.g. the second
                        // detail's key starts with one space, and SQL Server ignores them.
                        var dic = new Dictionary<string, DbParameter[]>();
                        var index = 0;
                        var cmdText = string.Empty;

                        order.paymode = "2";//手机自主点餐都是走微信收款，
                        var orderno = order.orderno;

                        // An order already in wxsf_order_dish is not inserted or confirmed again.
                        var orderData = context.Session.ExecuteScalar("select count(1) from wxsf_order_dish where orderno = @orderno", CommandType.Text, new FakeParameter("orderno", order.orderno));

                        // index is 0 here, so the master insert is used without padding.
                        cmdText = "".PadLeft(index) + OrderMasterInsertSql;
                        Logger.Info(cmdText);

                        dic.Add(cmdText, OrderMasterParameters(order));
                        index++;

                        index = 0;
                        decimal discount = 0;
                        // payflag was set to "1" just above, so the discount is taken from the
                        // Dis0005 line whenever one exists.
                        if (order.payflag == "1")
                        {
                            var dis = order.Details.FirstOrDefault(a => a.itemno == "Dis0005");
                            if (dis != null)
                            {
                                discount = Math.Abs(dis.saleprice.Value);
                            }
                        }
                        // Details are prepared as in UploadScanBarCodeOrders, but with no
                        // half-portion split and no price cache lookup; quantities and prices go
                        // in as stored.
                        foreach (var item in order.Details)
                        {
                            //转化behaviors
                            if (!string.IsNullOrEmpty(item.behaviors))
                            {
                                try
                                {
                                    var behavs = item.behaviors.ConvertToObject<List<DishBehavior>>();
                                    StringBuilder sb = new StringBuilder();
                                    foreach (var i in behavs)
                                    {
                                        if (sb.Length > 0)
                                        {
                                            sb.Append("|");
                                        }
                                        sb.AppendFormat("{0}^{1}^{2}^{3}^{4}", i.BehaviorNo, i.BehaviorName, i.Count, i.AddPrice, i.QtyFlag);
                                    }
                                    item.behaviors = sb.ToString();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("BehaviorJSON转化失败：" + item.behaviors);
                                }
                            }
                            if (item.operdate == null)
                            {
                                item.operdate = DateTime.Now;
                            }
                            if (string.IsNullOrEmpty(item.special))
                            {
                                item.special = "N";
                            }
                            if (item.itemno != "Dis0005")
                            {
                                item.orderno = orderno;
                                cmdText = "".PadLeft(index) + OrderDetailInsertSql;
                                dic.Add(cmdText, OrderDetailParameters(item, item.ordernum == null ? 0 : item.ordernum, item.saleprice == null ? 0 : item.saleprice, item.special, discount));
                                index++;
                            }
                        }

                        // The procedure call is added after all inserts so it runs once the master
                        // and detail rows exist.
                        if (dbinfo.Key.ToUpper().StartsWith("XSK"))//XSK商户用触发器处理，存储过程直接往cyhq_u_tmp_orderdish_qu更数据，触发器从表中取数
                        {
                            dic.Add(" exec pr_smdc_order_dish_proc_mid @orderno", new FakeParameter[] { new FakeParameter("orderno", order.orderno) });
                        }
                        else
                        {
                            dic.Add(" exec pr_wxsf_order_dish_proc_mid @orderno", new FakeParameter[] { new FakeParameter("orderno", order.orderno) });
                        }

                        // dic always holds at least the master insert, so the count from
                        // wxsf_order_dish alone decides; an order already present leaves the state
                        // at "1" with no insert, confirm or cache removal.
                        if (dic.Count > 0 && int.Parse(orderData.ToString()) == 0)
                        {
                            context.Session.BeginTransaction();
                            try
                            {
                                foreach (var item in dic)
                                {
                                    context.Session.ExecuteNonQuery(item.Key, CommandType.Text, item.Value);
                                }

                                #region 更新屏显编号

                                // The business mode is read from t_hq_branch_info for XSK
                                // merchants and from BD_Shop otherwise, matching on the branch
                                // number with trailing spaces trimmed.
                                object businessMode = "0";
                                if (dbinfo.Key.ToUpper().StartsWith("XSK"))
                                {
                                    businessMode = context.Session.ExecuteScalar("select vch_business_mode from t_hq_branch_info  where RTRIM([ch_branchno])=@shopno ", CommandType.Text,
                                    new FakeParameter("@shopno", ssorder.branch_no));
                                }
                                else
                                {
                                    businessMode = context.Session.ExecuteScalar("select vch_business_mode from BD_Shop where RTRIM([ch_branchno]) = @shopno", CommandType.Text, new FakeParameter("@shopno", ssorder.branch_no));
                                }
                                
                                ssorder.pay_way = body.pay_way;
                                if (string.IsNullOrEmpty(ssorder.pay_way))
                                {
                                    Logger.Error("思迅Pay返回pay_way为空：" + EVMETOR.Food.Mobile.Middleware.Utility.ToJson(body));
                                }
                                if (businessMode != null)
                                {
                                    // Example: order number SMDC_yyyyMMdd_0042 sets ch_getfoodno
                                    // to "0042"; every branch also writes payway-tradeNo into
                                    // ch_wxpayno.
                                    if (businessMode.ToString() == "0")
                                    {//仅当快餐才需要将showNo改为OrderNO的后4位，否则会导致屏显时与Z类系统显示的订单号不一样
                                        context.Session.ExecuteNonQuery("update [cyhq_u_tmp_orderdish_qu] set ch_getfoodno=@getfoodno , ch_wxpayno=@wxpayno where orderno=@orderno", CommandType.Text,
                                            new FakeParameter("getfoodno", orderno.Substring(orderno.Length - 4, 4)), new FakeParameter("wxpayno", ssorder.pay_way + "-" + ssorder.out_trade_no), new FakeParameter("orderno", orderno));
                                    }
                                    else
                                    {
                                        context.Session.ExecuteNonQuery("update [cyhq_u_tmp_orderdish_qu] set ch_wxpayno=@wxpayno where orderno=@orderno", CommandType.Text,
                                            new FakeParameter("wxpayno", ssorder.pay_way + "-" + ssorder.out_trade_no), new FakeParameter("orderno", orderno));
                                    }
                                }
                                else
                                {
                                    Logger.Warn("未能获取对应订单的营业模式，直接修改qu表状态");
                                    context.Session.ExecuteNonQuery("update [cyhq_u_tmp_orderdish_qu] set ch_wxpayno=@wxpayno where orderno=@orderno", CommandType.Text,
                                        new FakeParameter("wxpayno", ssorder.pay_way + "-" + ssorder.out_trade_no), new FakeParameter("orderno", orderno));
                                }
                                #endregion



                                // Commit happens before the address lookup and confirm call, so
                                // the inserts stay committed even if OrderConfirm then throws.
                                context.Session.CommitTransaction();

                                //调用API进行客户端更新
                                string robotaddress = "localhost";

                                //XSK开头的商户需要到数据库取对应门店的机器人地址信息
                                if (dbinfo.Key.ToUpper().StartsWith("XSK"))
                                {
                                    var ro = context.Session.ExecuteScalar("SELECT [saoMaAssistant_address] FROM  [t_hq_branch_info] where ch_branchno=@shopno", CommandType.Text,
                                    new FakeParameter("shopno", ssorder.branch_no));
                                    if (ro != null)
                                    {
                                        robotaddress = ro.ToString();
                                    }
                                }

                                // The confirm uses the pay row's shop_no, while the queries above
                                // used branch_no.
                                HttpClientHelper.OrderConfirm(dbinfo.RemotePort, ssorder.shop_no, orderno, robotaddress);
                                OrderCacheMgr.Manager.RemoveCacheOrder(order.orderno);
                            }
                            catch (Exception)
                            {
                                // The error is logged by the catch below and reaches the caller.
                                context.Session.RollbackTransaction();
                                throw;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // The state written back is the one read before the update, so a
                        // redelivered notification passes the state<>'1' check again.
                        Logger.Error("支付已完成，下单失败！" , ex);
                        //恢复支付状态，重发的通知再下单
                        context.Session.ExecuteNonQuery("update [U_EvmetorPayOrder] set state=@state where out_trade_no=@no", CommandType.Text,
                            new FakeParameter("state", ssorder.state), new FakeParameter("no", ssorder.out_trade_no));
                        throw;
                    }
                }
                else
                {
                    //这里可能由于缓存服务器的负载下降后可能会返回无数据
                    Logger.Error("思迅Pay支付查询完成，订单已支付，但是无法获取对应订单信息:" + ssorder.out_trade_no + "," + ssorder.order_no);
                }
            }
        }
    }
}
