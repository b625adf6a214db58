/*
 * Exposes the mobile ordering and payment endpoints for one merchant, shop and table, which each
 * action reads from the request headers through GetHeaderContext. Each action builds its own
 * OrderDataAccess or ShopDataAccess from that context, so no state is kept on the controller
 * between calls. A per-table cache entry, managed by CanSubmit, lets only one device submit at a
 * time. A paid order goes CachePayOrder, then CallEvmetorPay, which saves the gateway trade and
 * returns a QR link. The gateway's PayCallback, or client polling of the state actions, then
 * reports whether payment succeeded.
 */
using Newtonsoft.Json;
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Middleware.Models.Pos;
using EVMETOR.Food.Mobile.Middleware;
using EVMETOR.Food.Mobile.Middleware.Entities;
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Food.Mobile.Service.DataAccess;
using EvmetorPayCore;
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
namespace EVMETOR.Food.Mobile.Service.Controller
{
    /// <summary>
    /// 订单支付数据服务
    /// </summary>
    public class OrderController : BaseBusiController
    {

        /// <summary>
        /// Submits a scanned table order to the shop: claims the table lock, stamps header identity
        /// and time onto master and details, resolves the shop's POS helper address, and uploads
        /// only if the shop answers as online.
        /// </summary>
        public APIResult Confirm(ScanCodeOrderMasterModel order)
        {
            var context = GetHeaderContext(Request);
            // Fails fast when another device's UUID holds the table lock; on success this call
            // also claims or extends the lock for 30.
            if (!CanSubmit(context.TableNo, context.UUID))
            {
                return new APIResult() { Success = false, Message = "当前桌台已有数据提交中！" };
            }

            var orderDataAccess = new OrderDataAccess(context);

            order.shopid = context.MerchantNo;
            order.branchno = context.ShopNo;
            order.tableno = context.TableNo;
            order.operdate = DateTime.Now;
            // Memo is capped at 128 characters; a 200-character memo keeps only its first 128.
            if (order.memo != null && order.memo.Length > 128)
            {
                order.memo = order.memo.Substring(0, 128);
            }

            // Details get item ids "1", "2", "3"… in list order, so the upload sees a fresh
            // sequence whatever ids the client sent.
            int i = 1;
            foreach (var detail in order.Details)
            {
                detail.itemid = i.ToString();
                detail.shopid = context.MerchantNo;
                detail.branch_no = context.ShopNo;
                detail.operdate = order.operdate;
                // A missing or zero original price falls back to the sale price, e.g. saleprice 12
                // with saleprice_org 0 stores 12 for both.
                if (detail.saleprice_org == null || detail.saleprice_org == 0)
                {
                    detail.saleprice_org = detail.saleprice;
                }
                i++;
            }
            // Default target is the local host; only merchants whose number starts with "XSK" (any
            // case) look up a per-branch address.
            var POSControllerUrl = "localhost";
            if (context.MerchantNo.ToUpper().StartsWith("XSK"))
            {
                var dbInfo = DatabaseInfoMgr.Manager.Get(context.MerchantNo);
                // Reads the branch's configured address by shop number; a null result keeps
                // "localhost".
                var fbAddress = dbInfo.Context(context.Request).Session.ExecuteScalar("SELECT [saoMaAssistant_address] FROM  [t_hq_branch_info] where ch_branchno=@shopno", System.Data.CommandType.Text,
                                    new Core.Data.Flying.FakeParameter("shopno", context.ShopNo));
                if (fbAddress != null)
                {
                    POSControllerUrl = fbAddress.ToString();
                }
            }
            // The online check decides between uploading and the "shop offline, retry later"
            // message; upload failure gives a generic order-failed message.
            if (HttpClientHelper.CheckShop(orderDataAccess.GetRemotePort(), context.ShopNo, POSControllerUrl))
            {
                var re = orderDataAccess.UploadScanBarCodeOrders(order);
                var apiresult = new APIResult() { Success = re };
                if (!re)
                {
                    apiresult.Message = "下单失败！";
                }
                return apiresult;
            }
            else
            {
                return new APIResult() { Success = false, Message = "下单失败：门店不在线，请稍候重试！" };
            }

        }

        /// <summary>
        /// Stores a pay-first order in the cache with pay mode "2" and returns the number
        /// CacheOrder assigns, which SaveCacheOrder and CallEvmetorPay later take as orderNo.
        /// </summary>
        public APIResult CachePayOrder(ScanCodeOrderMasterModel order)
        {
            var context = GetHeaderContext(Request);

            var orderDataAccess = new OrderDataAccess(context);

            order.operdate = DateTime.Now;
            order.paymode = "2";
            if (order.memo != null && order.memo.Length > 128)
            {
                order.memo = order.memo.Substring(0, 128);
            }
            var orderNo = orderDataAccess.CacheOrder(order);

            return new APIResult() { Success = true, Data = orderNo };
        }

        /// <summary>
        /// Reports whether this device may submit; since it goes through CanSubmit, asking also
        /// claims a free table or refreshes this device's hold.
        /// </summary>
        [HttpGet]
        /// <summary>
        ///是否允许提交
        /// </summary>
        /// <returns></returns>
        public APIResult HasMemberPaying()
        {
            var context = GetHeaderContext(Request);
            var can = CanSubmit(context.TableNo, context.UUID);
            return new APIResult() { Success = true, Data = can };
        }
        /// <summary>
        /// Keeps a cache lock keyed merchant_shop_table holding the UUID that owns it. Free key:
        /// the caller claims it for 30. Same UUID: the hold is renewed for another 30. Different
        /// UUID: refused until the entry expires. Example: device A claims "M1_S2_T3"; device B is
        /// refused until A stops asking for 30.
        /// </summary>
        public bool CanSubmit(string tableno, string currentUUID)
        {
            //检查是否能提交数据，防止多人扫码提交（按商户、门店、桌台区分）
            var context = GetHeaderContext(Request);
            // The table part comes from the parameter, while merchant and shop come from the
            // header context.
            var keyMemberPaying = context.MerchantNo + "_" + context.ShopNo + "_" + tableno;

            var uuidPaying = WebCache.GetCache(keyMemberPaying);
            if (uuidPaying != null)
            {
                var isCurrent = uuidPaying.ToString() == currentUUID;
                if (isCurrent)
                {
                    WebCache.SetCache(keyMemberPaying, uuidPaying.ToString(), 30);//每次询问都延期30
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                //当前没有，更新为当前，有效期30s
                WebCache.SetCache(keyMemberPaying, currentUUID, 30);
                return true;
            }
        }

        [HttpGet]
        [Route("Order/SaveCacheOrder/{orderNo}")]
        public APIResult SaveCacheOrder(string orderNo)
        {
            var context = GetHeaderContext(Request);

            var orderDataAccess = new OrderDataAccess(context);

            // Uploads the cached order by number and returns only the success flag.
            var re = orderDataAccess.UploadCacheOrder(orderNo);
            return new APIResult() { Success = re };
        }

        [HttpGet]
        [Route("Order/CallPay")]
        public APIResult CallPay()
        {
            var context = GetHeaderContext(Request);

            var orderDataAccess = new OrderDataAccess(context);

            // The result of CallPay is not inspected; the action always reports success.
            orderDataAccess.CallPay();
            return new APIResult() { Success = true };
        }

        [Route("Order/GetOrder")]
        [HttpGet]
        public APIResult GetOrder()
        {
            var context = GetHeaderContext(Request);

            var orderDataAccess = new OrderDataAccess(context);
            // Data starts as 0, and any exception is logged and turned into a failed result
            // instead of reaching the client.
            object data = 0;
            var msg = "";
            try
            {
                data = orderDataAccess.GetOrder(ref msg, 60);
                Logger.Info(data.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                return new APIResult() { Success = false, Message = "查询订单失败！" };
            }
            return new APIResult() { Success = true, Message = msg, Data = data };
        }
        [HttpGet]
        [Route("Order/SetOrderPay/{orderNo}")]
        public APIResult SetOrderPay(String orderNo)
        {
            var context = GetHeaderContext(Request);
            var orderDataAccess = new OrderDataAccess(context);
            orderDataAccess.SetOrderPay(orderNo);
            return new APIResult() { Success = true };
        }


        [Route("Order/HistoryOrder")]
        [HttpGet]
        public APIResult HistoryOrder()
        {
            var context = GetHeaderContext(Request);
            var orderDataAccess = new OrderDataAccess(context);
            object data = 0;
            var msg = "";
            try
            {
                // Runs the same GetOrder call, with the same arguments, as GetOrder.
                data = orderDataAccess.GetOrder(ref msg, 60);
                Logger.Info(data.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                return new APIResult() { Success = false, Message = "查询订单失败！" };
            }
            return new APIResult() { Success = true, Message = msg, Data = data };
        }

        [HttpGet]
        [Route("Order/CallEvmetorPay/{orderNo}/{afterPay}")]
        public APIResult CallEvmetorPay(string orderNo, string afterPay)
        {
            var response = new APIResult();

            var context = GetHeaderContext(Request);

            var shopDataAccess = new ShopDataAccess(context);
            var shop = shopDataAccess.GetConfig();
            // Without a configured gateway merchant code nothing is charged.
            if (string.IsNullOrEmpty(shop.EvmetorPayMerchantCode))
            {
                response.Success = false;
                response.Message = "当前门店没有配置易付Pay商户号，无法进行支付！";
                return response;
            }

            var orderDataAccess = new OrderDataAccess(context);
            //如果是pos扫码的，一桌台只能有一个未支付的订单
            if (shop.ShopMode == "1" && shop.ScanCodePayWay == "2")
            {
                var evmetorOrder = orderDataAccess.FindEvmetorPayOrder(context.MerchantNo, context.ShopNo, context.TableNo);
                if (evmetorOrder != null)
                {
                    response.Success = false;
                    response.Message = "当前桌台有正在支付的订单，无法重复支付！";
                    return response;
                }
            }

            var order = orderDataAccess.GetCacheOrder(orderNo);
            if (order == null)
            {
                response.Success = false;
                response.Message = "没有找到需要支付的订单，无法进行支付！";
                return response;
            }

            // A new flow number is taken before the amount is checked, so it is consumed even when
            // the request later fails.
            var flowNo = orderDataAccess.GetNewEvmetorPayFlowNo();

            var evmetorPayInfo = new EvmetorPayInfo();
            evmetorPayInfo.interface_type = 10;
            evmetorPayInfo.is_web = 1;
            evmetorPayInfo.app_name = "美食家 美食通+";
            evmetorPayInfo.softdog_id = "00000000";
            evmetorPayInfo.branch_no = context.ShopNo;
            evmetorPayInfo.flow_no = flowNo;
            evmetorPayInfo.server_ip = "payapi.example";

            decimal? totalamount = 0;
            // Example: (10 + 2) × 3 + (5 + 0) × 1 = 41. A null price or quantity in this loop
            // makes the whole total null, which the HasValue check turns into an amount error.
            if (afterPay == "0")
            {
                foreach (var m in order.Details)
                {
                    totalamount += (m.saleprice + (m.add_suit ?? 0)) * m.ordernum;
                }
            }
            else
            {
                // LINQ Sum over nullable decimals skips nulls and gives 0 for an empty list.
                totalamount = order.Details.Sum(a => a.saleprice);
            }
           
            if (!totalamount.HasValue)
            {
                response.Success = false;
                response.Message = "订单金额计算失败！";
                return response;
            }
            evmetorPayInfo.total_amount = totalamount.Value.ToString();
            evmetorPayInfo.evmetor_pay_id = shop.EvmetorPayMerchantCode;
            evmetorPayInfo.order_title = $"支付订单:{orderNo}";

            var branchName = shopDataAccess.GetName(context.ShopNo);
            if (branchName == null)
            {
                branchName = "";
            }
            evmetorPayInfo.branch_name = branchName;
            evmetorPayInfo.evmetor_posid = "0000";
            evmetorPayInfo.evmetor_oper_id = "0000";
            evmetorPayInfo.evmetor_oper_name = "扫码支付";

            // The lower-cased request URL is cut at "order/callevmetorpay/", and everything before
            // it serves as the base for the notify and return links, so that base is lower case
            // too.
            var urls = context.NavigatorUrl.ToLower().Split(new string[] { "order/callevmetorpay/" }, StringSplitOptions.RemoveEmptyEntries);
            // The callback URL carries merchant, shop, table and UUID as query values, because the
            // gateway request has no header context.
            evmetorPayInfo.notify_url = urls[0] + $"order/PayCallback?evmetor_mno={context.MerchantNo}&evmetor_sno={context.ShopNo}&evmetor_tno={context.TableNo}&evmetor_uuid={context.UUID}";

            var pm = new PayMain();
            var re = pm.Main(evmetorPayInfo);

            // Only tradeflag 1 saves the pay order; that saved record is what FindEvmetorPayOrder
            // and the state actions later read.
            if (re.tradeflag == 1)
            {
                var redurl = urls[0] + $"View/EvmetorPayFinish.html?v=3_5_10_1&after={afterPay}&tradeno={re.out_trade_no}&orderno={orderNo}&mno={context.MerchantNo}&sno={context.ShopNo}&tno={context.TableNo}&shopmode={shop.ShopMode}&fastmode={shop.ScanCodeFastFoodMode}";
                Logger.Info("tradeno:" + re.out_trade_no + ",orderno:" + orderNo);
                orderDataAccess.SaveEvmetorPayOrder(evmetorPayInfo, re, order, afterPay);

                response.Success = true;

                var data = re.qr_code;
                // The client receives the QR code string with the return page added as a
                // URL-encoded "suri" parameter.
                data += "&suri=" + System.Web.HttpUtility.UrlEncode(redurl);

                response.Data = data;
                response.Success = true;
            }
            else
            {
                response.Success = false;
                response.Message = "易付Pay请求失败！";
            }
            return response;
        }

        [Route("Order/EvmetorPayState/{tradeNo}")]
        [HttpGet]
        public APIResult EvmetorPayState(string tradeNo)
        {
            var response = new APIResult();

            if (string.IsNullOrEmpty(tradeNo))
            {
                response.Success = false;
                response.Message = "传入的交易号为空！";
                return response;
            }

            var context = GetHeaderContext(Request);

            var orderDataAccess = new OrderDataAccess(context);
            var orderInDb = orderDataAccess.FindEvmetorPayOrder(tradeNo);
            if (orderInDb == null)
            {
                response.Success = false;
                response.Message = "没有找到对应的支付订单！";
                return response;
            }

            var evmetorPayInfo = new EvmetorPayInfo();
            evmetorPayInfo.interface_type = 3;
            evmetorPayInfo.is_web = 1;
            evmetorPayInfo.pay_way = "ALI";
            evmetorPayInfo.out_trade_no = tradeNo;
            // The stored creation time must be set; it is sent as the original trade time in
            // "yyyyMMdd HH:mm:ss" form.
            evmetorPayInfo.OrgTradeTime = orderInDb.pay_create_date.Value.ToString("yyyyMMdd HH:mm:ss");
            evmetorPayInfo.app_name = orderInDb.app_name;
            evmetorPayInfo.softdog_id = orderInDb.softdog_id;
            evmetorPayInfo.branch_no = orderInDb.branch_no;
            evmetorPayInfo.flow_no = orderInDb.flow_no;
            evmetorPayInfo.server_ip = orderInDb.server_ip;
            evmetorPayInfo.total_amount = orderInDb.total_amount;
            evmetorPayInfo.evmetor_pay_id = orderInDb.evmetor_pay_id;
            evmetorPayInfo.order_title = orderInDb.order_title;
            evmetorPayInfo.branch_name = orderInDb.branch_name;
            evmetorPayInfo.evmetor_posid = orderInDb.evmetor_posid;
            evmetorPayInfo.evmetor_oper_id = orderInDb.evmetor_oper_id;
            evmetorPayInfo.evmetor_oper_name = orderInDb.evmetor_oper_name;
            var pm = new PayMain();
            var re = pm.Main(evmetorPayInfo);

            if (re.tradeflag == 1)
            {
                response.Success = true;
                Logger.Info($"交易成功:{tradeNo}");
                response.Data = 1;
            }
            else if (re.tradeflag == 0)
            {
                response.Success = true;
                response.Data = 0;
            }
            else
            {
                response.Success = false;
            }
            return response;
        }

        [Route("Order/OrderState/{tradeNo}")]
        [HttpGet]
        public APIResult OrderState(string tradeNo)
        {
            var response = new APIResult();

            response.Success = true;

            var context = GetHeaderContext(Request);

            var orderDataAccess = new OrderDataAccess(context);
            var orderInDb = orderDataAccess.FindEvmetorPayOrder(tradeNo);

            if (orderInDb != null && orderInDb.state == "1")
            {
                response.Data = "1";
            }
            else
            {
                response.Data = "0";
            }
            return response;
        }

        [Route("Order/OrderStateByOrderNo/{orderNo}")]
        [HttpGet]
        public APIResult OrderStateByOrderNo(string orderNo)
        {
            var response = new APIResult();

            response.Success = true;

            var context = GetHeaderContext(Request);

            var orderDataAccess = new OrderDataAccess(context);
            // Same as OrderState but finds the record by order number instead of trade number.
            var orderInDb = orderDataAccess.FindEvmetorPayOrderByOrderNo(orderNo);

            if (orderInDb != null && orderInDb.state == "1")
            {
                response.Data = "1";
            }
            else
            {
                response.Data = "0";
            }
            return response;
        }

        [Route("Order/ClearTableSocketCache/{tableSessionId}")]
        [HttpGet]
        public APIResult ClearTableSocketCache(string tableSessionId)
        {
            // Drops the socket host's cached data for one table session; the result is always
            // success.
            OrderWebSocketHost.ClearTableCache(tableSessionId);

            var response = new APIResult
            {
                Success = true,
            };

            return response;
        }

        [Route("Order/PayCallback")]
        public string PayCallback(notify_main notify)
        {
            var body = JsonConvert.DeserializeObject<notify_body>(notify.body);
            //只处理易付Pay查询确认已支付的交易
            if (body.pay_result == "TRADE_SUCCESS" && 1.Equals(EvmetorPayState(body.out_trade_no).Data))
            {
                var context = GetHeaderContext(Request);

                var orderDataAccess = new OrderDataAccess(context);
                orderDataAccess.PayCallback(body);
            }
            return "success";
        }
    }
}
