/*
 * Maps four tables of a whole-bill promotion, all joined on the promotion number in
 * ch_promotionno. They are a header with validity bounds, weekday flags and status columns, the
 * branches it applies to, dish types, and numbered detail rows. Property names shorten the column
 * names, so raw SQL must use the Column values.
 */
using EVMETOR.Core.Data.Mapping;
using System;

namespace EVMETOR.Food.Mobile.Middleware.Entities
{
    /// <summary>
    /// 美食通 整单促销主表
    /// </summary>
    [Table("OM_Promotion")]
    public class Promotion
    {
        [Column("ch_promotionno")]
        public string Promotionno { get; set; }
        [Column("ch_mflag")]
        public string Mflag { get; set; }
        [Column("ch_stopflag")]
        public string Stopflag { get; set; }
        [Column("ch_state")]
        public string State { get; set; }
        /// <summary>
        /// Date and time bounds sit in separate non-nullable DateTime columns: Begindate/Enddate
        /// and Begintime/Endtime.
        /// </summary>
        [Column("dt_begindate")]
        public DateTime Begindate { get; set; }
        [Column("dt_enddate")]
        public DateTime Enddate { get; set; }
        [Column("dt_operatedate")]
        public DateTime Operatedate { get; set; }
        [Column("dt_begintime")]
        public DateTime Begintime { get; set; }
        [Column("dt_endtime")]
        public DateTime Endtime { get; set; }
        /// <summary>
        /// There is one string flag per weekday. Tue, Thu and Fri differ from their columns
        /// ch_tues, ch_thurs and ch_friday.
        /// </summary>
        [Column("ch_sun")]
        public string Sun { get; set; }
        [Column("ch_mon")]
        public string Mon { get; set; }
        [Column("ch_tues")]
        public string Tue { get; set; }
        [Column("ch_wed")]
        public string Wed { get; set; }
        [Column("ch_thurs")]
        public string Thu { get; set; }
        [Column("ch_friday")]
        public string Fri { get; set; }
        [Column("ch_sat")]
        public string Sat { get; set; }
    }

    /// <summary>
    /// 美食通 整单促销适用门店
    /// </summary>
    [Table("OM_PromotionShop")]
    public class PromotionShop
    {
        [Column("ch_promotionno")]
        public string Promotionno { get; set; }
        /// <summary>
        /// Each row pairs one promotion with one branch, so a promotion covering several stores has
        /// several rows.
        /// </summary>
        [Column("ch_branchno")]
        public string Branchno { get; set; }
    }

    /// <summary>
    /// 美食通 整单促销排除的菜品类别
    /// </summary>
    [Table("OM_PromotionType")]
    public class PromotionType
    {
        [Column("ch_promotionno")]
        public string Promotionno { get; set; }
        [Column("ch_typeno")]
        public string Typeno { get; set; }
    }

    /// <summary>
    /// 美食通 整单促销明细
    /// </summary>
    [Table("OM_PromotionPro")]
    public class PromotionPro
    {
        /// <summary>
        /// int_id numbers the detail rows, so one promotion can have several.
        /// </summary>
        [Column("int_id")]
        public int Id { get; set; }
        [Column("ch_promotionno")]
        public string Promotionno { get; set; }
    }
}
