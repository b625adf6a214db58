using Newtonsoft.Json.Linq;
using EVMETOR.ALBELIX.Application;
using EVMETOR.ALBELIX.Application.Bas;
using System;
using System.Web.Http;

namespace EVMETOR.ALBELIX.WebApi.Bas
{
    /// <summary>
    /// Exposes the POST actions for bom-replace sheets: list, save, confirm, detail, price update
    /// and delete. Each action reads its fields from the JSON body, calls YuanLiaoChangeAppService
    /// and returns that call's IResult. Any exception, including one from a missing field, becomes
    /// an IResult with State false and the exception message.
    /// </summary>
    public class YuanLiaoChangeController : BaseController
    {
        YuanLiaoChangeAppService yuanLiaoChangeAppService = new YuanLiaoChangeAppService();
        public YuanLiaoChangeController() : base(new YuanLiaoChangeAppService())
        { }

        /// <summary>
        /// 原料变化单列表
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult GetBomReplaceMasterInfo([FromBody]JObject data)
        {
            // Reached only on failure; success returns whatever the service built.
            var result = new IResult();
            try
            {
                // Sheet and date filters use string casts, so absent ones reach the service as
                // null. pagesize and pageindex use ToObject<int>, so leaving out either one throws
                // and the action fails. Two date pairs are passed: beginDate/endDate and
                // beginDate_sh/endDate_sh.
                return this.yuanLiaoChangeAppService.GetBomReplaceMasterInfo((string)data["sheet_no"], (string)data["beginDate"], (string)data["endDate"], (string)data["beginDate_sh"], (string)data["endDate_sh"], data["pagesize"].ToObject<int>(), data["pageindex"].ToObject<int>());
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 保存原料变化单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult Save([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // item_no and item_no_new go through ToObject, so a missing one throws, while memo
                // uses a cast and may be null. The operator and branch come from the login
                // context, not the body.
                return this.yuanLiaoChangeAppService.Save(data["item_no"].ToObject<string>(), data["item_no_new"].ToObject<string>(), this.CurrentOperId, (string)data["memo"], this.CurrentBranchNo);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 审核原料变化单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult Confirm([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // The body supplies only sheet_no; the confirming operator is always the logged-in
                // one.
                return this.yuanLiaoChangeAppService.Confirm(data["sheet_no"].ToObject<string>(), this.CurrentOperId);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 原料变化单明细
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult GetBomReplaceDetailInfo([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // sheet_no is required: without it data["sheet_no"] is null, ToObject throws, and
                // the service is never called.
                return this.yuanLiaoChangeAppService.GetBomReplaceDetailInfo(data["sheet_no"].ToObject<string>());
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 更新商品单价
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult UpdateItemPrice([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // Only the sheet number is passed, with no operator or branch, unlike Save and
                // Confirm.
                return this.yuanLiaoChangeAppService.UpdateItemPrice(data["sheet_no"].ToObject<string>());
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 删除原料变化单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult DeleteSheet([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // Also keyed by sheet_no alone; the service receives no operator.
                return this.yuanLiaoChangeAppService.DeleteSheet(data["sheet_no"].ToObject<string>());
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }
    }
}
