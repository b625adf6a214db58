/*
 * Exposes two POST actions, one for item classes and one for item lookup. Each reads fields from
 * the JSON body and passes them, with the logged-in operator (and the branch for lookups), to
 * BakCommonAppService. On any exception it returns an IResult with State false and the exception
 * message instead of throwing.
 */
using Newtonsoft.Json.Linq;
using EVMETOR.ALBELIX.Application;
using EVMETOR.ALBELIX.Application.Bas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace EVMETOR.ALBELIX.WebApi.Bas
{
    public class BakCommonController : BaseController
    {
        BakCommonAppService bakCommonAppService = new BakCommonAppService();
        public BakCommonController() : base(new BakCommonAppService())
        { }

        /// <summary>
        /// 请求体的各属性转为条件字典
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<string, JToken> CreateDic(JObject data)
        {
            // Every top-level property becomes an entry, paging keys and loadAll included. Values
            // stay JTokens, so the service decides how to read each one; a null body throws here.
            return data.Properties().ToDictionary(p => p.Name, p => p.Value);
        }

        /// <summary>
        /// 获取商品类别
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult QueryItemClasses([FromBody]JObject data)
        {
            // Used only on the failure path; a successful call returns the service's own IResult.
            var result = new IResult();
            try
            {
                // A missing pid casts to null rather than throwing.
                return this.bakCommonAppService.QueryItemClasses((string)data["pid"], this.CurrentOperId);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 分页查询商品
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult LoadSelectItems([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                // An absent loadAll counts as false. For example, {"loadAll":true} gives null
                // pageIndex and pageSize, while {"pagesize":20,"pageindex":1} gives 1 and 20.
                var loadAll = data["loadAll"] != null ? data["loadAll"].ToObject<bool>() : false;
                // With loadAll false, a missing pagesize makes data["pagesize"] null, and calling
                // ToObject on it throws; the catch turns that into a failed result.
                int? pageSize = loadAll ? null : data["pagesize"].ToObject<int?>();
                int? pageIndex = loadAll ? null : data["pageindex"].ToObject<int?>();
                var paramDic = CreateDic(data);
                return this.bakCommonAppService.LoadSelectItems(paramDic, this.CurrentOperId, this.CurrentBranchNo, pageIndex, pageSize);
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
