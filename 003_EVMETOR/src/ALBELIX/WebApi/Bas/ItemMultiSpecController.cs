/*
 * Thin POST wrappers for item specifications. Each action turns the JSON body into a parameter
 * dictionary and passes it to ItemMultiSpecAppService to save, read the master list, read details
 * or delete. Only the save also passes the current operator id. Exceptions come back as an IResult
 * with State false and the exception message.
 */
using Newtonsoft.Json.Linq;
using EVMETOR.ALBELIX.Application;
using EVMETOR.ALBELIX.Application.Bas;
using System;
using System.Web.Http;

namespace EVMETOR.ALBELIX.WebApi.Bas
{
    public class ItemMultiSpecController : BaseController
    {
        /// <summary>
        /// All four actions use this instance, not the one given to the base constructor.
        /// </summary>
        ItemMultiSpecAppService itemMultiSpecAppService = new ItemMultiSpecAppService();
        public ItemMultiSpecController() : base(new ItemMultiSpecAppService())
        { }

        /// <summary>
        /// 保存规格
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost]
        public IResult AddSpec([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                var paramDic = BakCommonController.CreateDic(data);
                // AddSpec maps to SaveSpec, and the operator id is the only value added beyond the
                // body.
                return this.itemMultiSpecAppService.SaveSpec(paramDic, this.CurrentOperId);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        [HttpPost]
        public IResult GetSpec([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                var paramDic = BakCommonController.CreateDic(data);
                // GetSpec returns the master records; details are fetched separately through
                // GetSpecDetail.
                return this.itemMultiSpecAppService.GetSpecMaster(paramDic);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }


        [HttpPost]
        public IResult GetSpecDetail([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                var paramDic = BakCommonController.CreateDic(data);
                return this.itemMultiSpecAppService.GetSpecDetail(paramDic);
            }
            catch (Exception ex)
            {
                result.State = false;
                result.Msg = ex.Message;
            }
            return result;
        }


        [HttpPost]
        public IResult Delete([FromBody]JObject data)
        {
            var result = new IResult();
            try
            {
                var paramDic = BakCommonController.CreateDic(data);
                // No key is checked here before deleting; the dictionary built from the body goes
                // straight to the service.
                return this.itemMultiSpecAppService.Delete(paramDic);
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
