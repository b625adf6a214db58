/*
 * Exposes POST endpoints that read cake order sheets and their flow records, and that change a
 * flow's state. Each action unpacks the JSON body and adds the current operator, branch and stock
 * from the base controller. It then hands the call to the app service field. Any exception becomes
 * an IResult with State false and the exception message, so callers always get an IResult back
 * rather than an error status.
 */
using Newtonsoft.Json.Linq;
using EVMETOR.ALBELIX.Application;
using EVMETOR.ALBELIX.Application.Bas;
using EVMETOR.ESHOP5.Common;
using System;
using System.Web;
using System.Web.Http;

namespace EVMETOR.ALBELIX.WebApi.Bas
{
    public class CakeOrderController : BaseController
    {

        /// <summary>
        /// The actions call this instance, while the constructor passes a separate new instance to
        /// the base controller.
        /// </summary>
        CakeOrderAppService cakeOrderAppService = new CakeOrderAppService();
        public CakeOrderController() : base(new CakeOrderAppService())
        { }

        /// <summary>
        /// 获取蛋糕单据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult GetCakeOrder([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // An absent loadAll counts as false, and a true loadAll sets both page values to
                // null. For example, {"loadAll":true} gives null and null, while
                // {"pagesize":20,"pageindex":1} gives 20 and 1. When loadAll is false, a missing
                // pagesize or pageindex key makes the indexer return null and the call throw,
                // which the catch reports as the message.
                var loadAll = data["loadAll"] != null ? data["loadAll"].ToObject<bool>() : false;
                int? pageSize = loadAll ? null : data["pagesize"].ToObject<int?>();
                int? pageIndex = loadAll ? null : data["pageindex"].ToObject<int?>();
                var paramDic = BakCommonController.CreateDic(data);
                return this.cakeOrderAppService.GetCakeOrder(paramDic, this.CurrentOperId, this.CurrentBranchNo, this.CurrentBranchTradeType, pageIndex, pageSize);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }


        [HttpPost]
        public IResult GetCakeFlows([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // The same paging rule as GetCakeOrder applies to the flow query.
                var loadAll = data["loadAll"] != null ? data["loadAll"].ToObject<bool>() : false;
                int? pageSize = loadAll ? null : data["pagesize"].ToObject<int?>();
                int? pageIndex = loadAll ? null : data["pageindex"].ToObject<int?>();
                var paramDic = BakCommonController.CreateDic(data);
                return this.cakeOrderAppService.GetCakeFlows(paramDic, this.CurrentOperId, this.CurrentBranchNo, this.CurrentBranchTradeType, pageIndex, pageSize);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 修改蛋糕流程状态
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult UpdateCakeFlowsState([FromBody]JObject data)
        {
            var result = new IResult();

            try
            {
                // The ?. makes a missing key and an empty value both fail this check, so the
                // service is reached only when sheet_no and state are both present.
                if (string.IsNullOrEmpty(data["sheet_no"]?.ToObject<string>()))
                {
                    result.State = false;
                    result.Msg = "参数缺失：sheet_no";
                    return result;
                }

                if (string.IsNullOrEmpty(data["state"]?.ToObject<string>()))
                {
                    result.State = false;
                    result.Msg = "参数缺失：state";
                    return result;
                }

                var paramDic = BakCommonController.CreateDic(data);
                return this.cakeOrderAppService.UpdateCakeFlowsState(paramDic, this.CurrentBranchNo, this.CurrentOperId, this.CurrentOperName, this.CurrentBranchName, this.CurrentStockNo, this.CurrentStockName); 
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
