// Stand-in for the payment SDK's entry PayMain (a billing gateway, so nothing is ever charged here).
// Interface 10 creates a pre-order: a new trade number and a QR text made from the order.
// Interface 3 answers "not paid" unless a test in this process has called MarkPaid for that trade.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace EvmetorPayCore
{
    public class PayMain
    {
        /// <summary>
        /// Trades marked paid by tests: trade number -> pay channel
        /// </summary>
        private static readonly Dictionary<string, string> paidTrades = new Dictionary<string, string>();
        private static readonly object locker = new object();
        private static int sequence;

        public PayReturnToProduct Main(EvmetorPayInfo info)
        {
            switch (info.interface_type)
            {
                case 10:
                    return PreOrder(info);
                case 3:
                    return Query(info);
                default:
                    return new PayReturnToProduct { tradeflag = -1, message = "unsupported interface_type " + info.interface_type };
            }
        }

        /// <summary>
        /// For tests only: from now on a query (interface 3) of outTradeNo answers paid through payWay.
        /// </summary>
        public static void MarkPaid(string outTradeNo, string payWay)
        {
            lock (locker)
            {
                paidTrades[outTradeNo] = payWay;
            }
        }

        private static PayReturnToProduct PreOrder(EvmetorPayInfo info)
        {
            decimal amount;
            if (string.IsNullOrEmpty(info.evmetor_pay_id) || !decimal.TryParse(info.total_amount, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount < 0)
            {
                return new PayReturnToProduct { tradeflag = -1, message = "merchant id and amount are required" };
            }
            var no = string.Format("EP{0:yyyyMMddHHmmss}{1:D4}", DateTime.Now, Interlocked.Increment(ref sequence) % 10000);
            var qr = string.Format("evmetorpay://qr?out_trade_no={0}&mch={1}&amount={2}&flow_no={3}&title={4}",
                no, Uri.EscapeDataString(info.evmetor_pay_id), Uri.EscapeDataString(info.total_amount),
                Uri.EscapeDataString(info.flow_no ?? ""), Uri.EscapeDataString(info.order_title ?? ""));
            return new PayReturnToProduct { tradeflag = 1, out_trade_no = no, qr_code = qr };
        }

        private static PayReturnToProduct Query(EvmetorPayInfo info)
        {
            lock (locker)
            {
                string payWay;
                if (info.out_trade_no != null && paidTrades.TryGetValue(info.out_trade_no, out payWay))
                {
                    return new PayReturnToProduct { tradeflag = 1, out_trade_no = info.out_trade_no, mobile_pay_way = payWay };
                }
            }
            return new PayReturnToProduct { tradeflag = 0, out_trade_no = info.out_trade_no };
        }
    }
}
