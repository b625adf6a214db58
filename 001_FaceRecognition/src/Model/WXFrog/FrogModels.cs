using System.Collections.Generic;

namespace FaceRecognition.Model.WXFrog
{
    /// <summary>
    /// 发往设备的请求
    /// </summary>
    public class FrogModelMain<T>
    {
        public T Data { get; set; }
    }

    /// <summary>
    /// 初始化参数项
    /// </summary>
    public class FrogInitModelSub
    {
        public string id { get; set; }

        public string setValue { get; set; }
    }

    /// <summary>
    /// 销售明细
    /// </summary>
    public class FrogItemData
    {
        public List<FrogItem> items { get; set; }
    }

    /// <summary>
    /// 销售商品
    /// </summary>
    public class FrogItem
    {
        public string item_no { get; set; }
        public string item_name { get; set; }
        public decimal qty { get; set; }
        public decimal price { get; set; }
        public decimal amt { get; set; }
    }

    /// <summary>
    /// 会员识别参数
    /// </summary>
    public class FaceVipData
    {
        /// <summary>
        /// 支付渠道
        /// </summary>
        public string spay_channel { get; set; }
    }

    /// <summary>
    /// 刷脸支付参数
    /// </summary>
    public class FacePayData
    {
        /// <summary>
        /// 支付方式（1刷脸）
        /// </summary>
        public int face_enable { get; set; }

        public string spay_channel { get; set; }
    }

    /// <summary>
    /// 会员信息（显示在设备上）
    /// </summary>
    public class VipCommitModel
    {
        public string vip_no { get; set; }
        public string vip_name { get; set; }
        public string vip_level { get; set; }
        public decimal points { get; set; }
        public decimal balance { get; set; }
    }

    /// <summary>
    /// 优惠券
    /// </summary>
    public class CouponsCommitModel
    {
        public string coupon_no { get; set; }
        public string coupon_name { get; set; }
        public decimal coupon_amt { get; set; }
    }

    /// <summary>
    /// 充值明细
    /// </summary>
    public class FrogChargeInfo
    {
        /// <summary>
        /// 充值金额
        /// </summary>
        public decimal recharge_amt { get; set; }

        /// <summary>
        /// 赠送金额
        /// </summary>
        public decimal give_amt { get; set; }
    }

    /// <summary>
    /// 会员充值
    /// </summary>
    public class FrogVipCharge
    {
        /// <summary>
        /// 实付金额
        /// </summary>
        public decimal real_amt { get; set; }

        public List<FrogChargeInfo> recharges { get; set; }
    }
}
