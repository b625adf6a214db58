/*
 * Exposes POST actions over SortGoodsAppService for store requisition sheets and distribution
 * sheets. They cover sheet detail, the sheet list for a time range, requisition data, saving
 * distribution rows and listing the current branch's distribution sheets. Every action turns an
 * exception into an IResult with State false and the exception's message.
 */
using Newtonsoft.Json.Linq;
using EVMETOR.ALBELIX.Application;
using EVMETOR.ALBELIX.Application.DCM;
using EVMETOR.ESHOP5.Entity;
using System.Collections.Generic;
using System;
using System.Web.Http;

namespace EVMETOR.ALBELIX.WebApi.DCM
{
    public class SortGoodsController : BaseController
    {
        SortGoodsAppService sortGoodsAppService = new SortGoodsAppService();
        public SortGoodsController() : base(new SortGoodsAppService())
        { }

        /// <summary>
        /// 门店要货单详情
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult GetPmDetailInfo([FromBody]JObject data)
        {
            // Returned only when the service call throws.
            var result = new IResult();
            try
            {
                // A missing sheet_no makes ToObject throw, so the caller gets a failed result
                // rather than an empty sheet.
                return this.sortGoodsAppService.GetPmDetailInfo(data["sheet_no"].ToObject<string>());
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 要货单列表
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult GetPmMaster([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // Time bounds use string casts, so missing ones are passed as null; the service
                // decides what null means.
                return this.sortGoodsAppService.GetPmMaster((string)data["beginTime"], (string)data["endTime"]);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 要货数据（生成分货单用）
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult GetYhInfo([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // sheet_no is required here too; without it the service is not called.
                return this.sortGoodsAppService.GetYhInfo(data["sheet_no"].ToObject<string>());
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 生成分货单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult SaveFhSheet([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // The body's data array becomes t_bak_fenhuo rows: an empty array passes an empty
                // list, and a missing key throws. The branch comes from the login, not the body.
                return this.sortGoodsAppService.SaveFhSheet(data["data"].ToObject<List<t_bak_fenhuo>>(), this.CurrentBranchNo);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 门店中央分货单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult GetFhInfo([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // The body is ignored; only the logged-in branch chooses the sheets, and with no
                // login context that branch is null.
                return this.sortGoodsAppService.GetFhInfo(this.CurrentBranchNo);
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
