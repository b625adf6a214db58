/*
 * Serves item-class and item lookups for a store app. QueryItemClasses returns one level of the
 * class tree. With an empty pid it returns the roots, otherwise the children of pid. When price
 * data authorization is enabled, the operator's data rights can narrow that level, and Convert
 * then shapes each class into a Key/Value node. LoadSelectItems returns one page of items, or all
 * of them, filtered by the predicates CreateQueryItemDTOWhereExpression builds from the page
 * conditions. Both public methods replace the shared ir field first. They report failure by
 * logging and setting State false with the exception message, instead of throwing.
 */
using Newtonsoft.Json.Linq;
using EVMETOR.ESHOP5.Application.Core;
using EVMETOR.ESHOP5.Common;
using EVMETOR.ESHOP5.Entity;
using EVMETOR.ESHOP5.Infrastructure.Repositories;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using EVMETOR.ESHOP5.Domain.Admin.Contract;

namespace EVMETOR.ALBELIX.Application.Bas
{
    /// <summary>
    /// 门店App基础
    /// </summary>
    public class BakCommonAppService : BaseAppService
    {
        /// <summary>
        /// Concrete services created in the constructor: _sysSet decides whether price data
        /// authorization applies, and _operGrant supplies the operator's data rights.
        /// </summary>
        private ISysSettingService _sysSet;
        private IOperGrantService _operGrant;
        /// <summary>
        /// Each public method assigns a new IResult here before doing any work and returns that
        /// same object, so a result starts as State true, Code 200 unless the catch block changes
        /// it.
        /// </summary>
        IResult ir = new IResult();
        public BakCommonAppService()
        {
            _operGrant = new EVMETOR.ESHOP5.Domain.Admin.Implement.OperGrantService();
            _sysSet = new EVMETOR.ESHOP5.Domain.Admin.Implement.SysSettingService();
        }
        /// <summary>
        /// 获取商品类型
        /// </summary>
        /// <returns></returns>
        public IResult QueryItemClasses(string pid, string curOperId)
        {
            ir = new IResult();
            try
            {
                //查询商品类别
                var Query = Repository.Query<t_bd_item_cls, string>(e => true, e => e.item_clsno, true);
                // The stored parent of a root class may be null, blank or the literal text "NULL",
                // so all three forms are accepted here; Convert tests the same three forms.
                if (string.IsNullOrEmpty(pid))
                    Query = Query.Where(e => e.cls_parent == null || e.cls_parent.Trim() == "" || e.cls_parent.Trim() == "NULL");
                else
                    Query = Query.Where(e => e.cls_parent == pid);

                // Three cases when authorization is on: an operator with no rights at all sees no
                // classes; one with rights but none of type Price_BasicData_Item is not filtered;
                // one with such a right sees only the class numbers in its typeList.
                if (_sysSet.UsePriceDataAuthorization())
                {
                    var rights = _operGrant.GetDataRights(curOperId);
                    if (rights.Count > 0)
                    {
                        var dRight = rights.Where(e => e.dataRightType == DataRightType.Price_BasicData_Item).FirstOrDefault();
                        if (dRight != null)
                        {
                            // Contains on the captured typeList is translated by Entity Framework
                            // into an IN test on item_clsno.
                            Query = Query.Where(e => dRight.typeList.Contains(e.item_clsno));
                        }
                    }
                    else
                    {
                        Query = Query.Where(e => false);
                    }
                }
                // The query runs here, and the Convert projection follows in memory, because
                // Entity Framework cannot translate a call to a private method into SQL.
                List<t_bd_item_cls> classes = Query.ToList();
                //结果集
                List<object> data = classes.Select(b => Convert(b)).ToList();
                // The result object is renewed at the start of each call, so no earlier State or
                // Msg is kept.
                ir.Data = data;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                // Code stays 200 on failure, so callers must test State rather than Code.
                ir.State = false;
                ir.Msg = ex.Message;
            }
            return ir;
        }

        /// <summary>
        /// Builds a display label from the trimmed class number in brackets followed by the name,
        /// e.g. item_clsno "01 " and item_clsname "Fruit" give "[01]Fruit", while Key keeps the
        /// untrimmed number; non-root nodes carry no Children or isLeaf.
        /// </summary>
        private object Convert(t_bd_item_cls c)
        {
            // Root classes (parent null, blank after trimming, or the text "NULL", as in the
            // query) get an empty Children list and isLeaf false, which marks them as expandable
            // tree roots.
            if (string.IsNullOrEmpty(c.cls_parent) || c.cls_parent.Trim() == "" || c.cls_parent.Trim() == "NULL")
            {
                return new
                {
                    Key = c.item_clsno,
                    Value = "[" + c.item_clsno.Trim() + "]" + c.item_clsname,
                    cls_parent = c.cls_parent,
                    Children = new Array[0],
                    isLeaf = false
                };
            }
            else
            {
                return new
                {
                    Key = c.item_clsno,
                    Value = "[" + c.item_clsno.Trim() + "]" + c.item_clsname,
                    cls_parent = c.cls_parent
                };
            }
        }

        /// <summary>
        /// 分页查询商品数据
        /// </summary>
        /// <param name="conditions">条件类</param>
        /// <param name="currentOperId">当前操作员ID</param>
        /// <param name="currentBranchNo">当前门店</param>
        /// <param name="pageIndex">当前页面</param>
        /// <param name="pageSize">每页要显示记录数</param>
        /// <returns>分页数据包装类</returns>
        public IResult LoadSelectItems(Dictionary<string, JToken> conditions,
            string currentOperId,
            string currentBranchNo, int? pageIndex, int? pageSize)
        {
            ir = new IResult();
            try
            {
                int totalRecords = 0;
                List<t_bd_item_info> dataList = new List<t_bd_item_info>();
                // Each returned predicate is applied with its own Where, so all of them must hold
                // for an item to match.
                List<Expression<Func<t_bd_item_info, bool>>> exList = CreateQueryItemDTOWhereExpression(conditions);
                var query = Repository.Set<t_bd_item_info>().AsQueryable();
                foreach (Expression<Func<t_bd_item_info, bool>> ex in exList)
                {
                    query = query.Where(ex);
                }
                // The count is taken before paging, so totalRecords is the full number of matches,
                // not the size of the page.
                totalRecords = query.Count();
                //排序表达式条件
                Expression<Func<t_bd_item_info, dynamic>> sortExpression = t => t.item_no;
                // isAsc is always true, so items are always ordered ascending by item_no.
                var isAsc = true;
                // Paging applies only when both values are given, with pageIndex counted from 1:
                // pageIndex 3 and pageSize 20 skip 40 rows and take rows 41 to 60; if either is
                // missing, every match is returned.
                if (pageIndex.HasValue && pageSize.HasValue)
                {
                    var temp = (isAsc ? query.OrderBy(sortExpression) : query.OrderByDescending(sortExpression)).Skip(pageSize.Value * (pageIndex.Value - 1)).Take(pageSize.Value);
                    // When the page is empty, dataList stays the empty list created above, so data
                    // is never null.
                    if (temp.Any())
                    {
                        dataList = temp.ToList();
                    }
                }
                else
                {
                    var temp = isAsc ? query.OrderBy(sortExpression) : query.OrderByDescending(sortExpression);
                    if (temp.Any())
                    {
                        dataList = temp.ToList();
                    }
                }

                ir.Data = new
                {
                    totalRecords = totalRecords,
                    data = dataList
                };
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex.Message, ex);
                ir.State = false;
                ir.Msg = ex.Message;
            }
            return ir;
        }

        /// <summary>
        /// 创建查询条件表达式
        /// </summary>
        /// <param name="conditions">页面查询条件</param>
        /// <returns></returns>
        protected virtual List<Expression<Func<t_bd_item_info, bool>>> CreateQueryItemDTOWhereExpression(Dictionary<string, JToken> conditions)
        {
            List<Expression<Func<t_bd_item_info, bool>>> exList = new List<Expression<Func<t_bd_item_info, bool>>>();
            if (conditions != null)
            {
                if (conditions.ContainsKey("itemInfo"))
                {
                    //商品代码
                    var itemNo = conditions["itemInfo"].ToObject<string>().Trim();
                    if (!string.IsNullOrEmpty(itemNo))
                    {
                        // The search text matches an item whose code, remark, name or sub number
                        // contains it anywhere.
                        exList.Add(t => t.item_no.Contains(itemNo) || t.item_rem.Contains(itemNo) || t.item_name.Contains(itemNo) || t.item_subno.Contains(itemNo));
                    }
                }
            }
            //商品类别判断是否根节点
            var cTreeId = conditions != null && conditions.ContainsKey("id") ? conditions["id"].ToObject<string>().Trim() : "all";
            if (cTreeId != "all")
            {
                // StartsWith selects the class and all classes whose numbers extend it, e.g. id
                // "01" matches items in "01" and "0102".
                exList.Add(t => t.item_clsno.StartsWith(cTreeId));
            }
            return exList;
        }
    }
}
