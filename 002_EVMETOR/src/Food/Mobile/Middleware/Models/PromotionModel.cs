/*
 * Describes a whole-order promotion: its number, a Begintime–Endtime window, string weekday flags,
 * the categories it excludes and its detail rows. PromotionProModel and PromotionTypeModel are
 * flat rows keyed by Promotionno that match Details and ExcludeTypes, but nothing here joins them.
 */
using System;
using System.Collections.Generic;

namespace EVMETOR.Food.Mobile.Middleware.Models
{
    /// <summary>
    /// 整单促销
    /// </summary>
    public class PromotionModel
    {
        public string Promotionno { get; set; }
        public DateTime Begintime { get; set; }
        public DateTime Endtime { get; set; }
        public string Sun { get; set; }
        public string Mon { get; set; }
        public string Tue { get; set; }
        public string Wed { get; set; }
        public string Thu { get; set; }
        public string Fri { get; set; }
        public string Sat { get; set; }
        /// <summary>
        /// 不参与促销的菜品类别
        /// </summary>
        public List<string> ExcludeTypes { get; set; }
        public List<PromotionProModel> Details { get; set; }
    }

    /// <summary>
    /// 整单促销明细
    /// </summary>
    public class PromotionProModel
    {
        public int Id { get; set; }
        public string Promotionno { get; set; }
    }

    /// <summary>
    /// 整单促销排除的类别
    /// </summary>
    public class PromotionTypeModel
    {
        public string Promotionno { get; set; }
        public string Typeno { get; set; }
    }
}
