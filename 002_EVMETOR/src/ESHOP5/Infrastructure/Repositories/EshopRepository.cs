/*
 * Entity Framework 6 context over the ESHOP5 tables, with thin helpers on top. Query builds
 * filtered, optionally ordered and paged IQueryable results. Add, Update and Remove only change
 * tracked state; Save writes all pending changes in one SaveChanges call. The domain classes
 * create one instance per unit of work in a using block, stage their changes and save once.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;
using System.Linq.Expressions;
using EVMETOR.ESHOP5.Entity;

namespace EVMETOR.ESHOP5.Infrastructure.Repositories
{
    /// <summary>
    /// ESHOP5 数据仓储：SQL Server 上的 EF6 上下文，连接串取 Web.config 中的 ALBELIX
    /// </summary>
    public class EshopRepository : DbContext
    {
        /// <summary>
        /// Runs once per process before the first context is built. With a null initializer, EF
        /// neither creates the database nor checks it against the model.
        /// </summary>
        static EshopRepository()
        {
            //库结构由脚本建立，不使用数据库初始化器
            Database.SetInitializer<EshopRepository>(null);
        }

        public EshopRepository() : base("name=ALBELIX")
        {
        }

        public DbSet<t_bd_item_info> t_bd_item_info { get; set; }

        public DbSet<t_bd_item_cls> t_bd_item_cls { get; set; }

        public DbSet<t_bd_branch_info> t_bd_branch_info { get; set; }

        public DbSet<t_CustomMake_flow> t_CustomMake_flow { get; set; }

        public DbSet<t_CustomMake_flow_log> t_CustomMake_flow_log { get; set; }

        public DbSet<t_rm_order_saleflow> t_rm_order_saleflow { get; set; }

        public DbSet<t_im_sheet_master> t_im_sheet_master { get; set; }

        public DbSet<t_im_sheet_detail> t_im_sheet_detail { get; set; }

        public DbSet<t_bak_multiSpec> t_bak_multiSpec { get; set; }

        public DbSet<t_bd_item_replace_master> t_bd_item_replace_master { get; set; }

        public DbSet<t_bd_item_replace_detail> t_bd_item_replace_detail { get; set; }

        public DbSet<t_bd_item_bom_master> t_bd_item_bom_master { get; set; }

        public DbSet<t_bd_item_bom_detail> t_bd_item_bom_detail { get; set; }

        public DbSet<t_bak_fenhuo> t_bak_fenhuo { get; set; }

        public DbSet<t_sys_system> t_sys_system { get; set; }

        public DbSet<t_sys_oper_data_right> t_sys_oper_data_right { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            //表名与类名一致
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // Every decimal property maps as decimal(18,4), so written values keep at most four
            // decimal places.
            modelBuilder.Properties<decimal>().Configure(c => c.HasPrecision(18, 4));
        }

        /// <summary>
        /// 条件查询并排序
        /// </summary>
        public IQueryable<T> Query<T, TKey>(Expression<Func<T, bool>> where, Expression<Func<T, TKey>> orderBy, bool isAsc) where T : class
        {
            // Nothing runs yet: the result is a deferred query that executes when enumerated, so
            // it must be consumed before the context is disposed.
            var query = Set<T>().Where(where);
            // With a null orderBy, rows come back in whatever order the database returns them.
            if (orderBy != null)
            {
                query = isAsc ? query.OrderBy(orderBy) : query.OrderByDescending(orderBy);
            }
            return query;
        }

        /// <summary>
        /// 多条件查询、排序并分页（页码从 1 开始），total 为分页前的记录数
        /// </summary>
        public IQueryable<T> Query<T, TKey>(List<Expression<Func<T, bool>>> wheres, Expression<Func<T, TKey>> orderBy, bool isAsc, int? pageIndex, int? pageSize, out int total) where T : class
        {
            IQueryable<T> query = Set<T>();
            foreach (var where in wheres)
            {
                query = query.Where(where);
            }
            // Count executes here, after all filters but before ordering and paging. An empty
            // wheres list counts the whole table.
            total = query.Count();
            if (orderBy != null)
            {
                query = isAsc ? query.OrderBy(orderBy) : query.OrderByDescending(orderBy);
            }
            if (pageIndex.HasValue && pageSize.HasValue)
            {
                // Page 1 skips nothing; pageIndex 3 with pageSize 20 skips 40 rows and takes the
                // next 20. LINQ to Entities accepts Skip only on ordered input, so paging needs an
                // orderBy.
                query = query.Skip(pageSize.Value * (pageIndex.Value - 1)).Take(pageSize.Value);
            }
            return query;
        }

        public void Add<T>(T entity) where T : class
        {
            // Marks the entity as Added; no SQL runs until Save.
            Set<T>().Add(entity);
        }

        public void Update<T>(T entity) where T : class
        {
            // Attaches the entity if it is not tracked and marks every property modified, so Save
            // writes all columns, not only the changed ones.
            Entry(entity).State = EntityState.Modified;
        }

        public void Remove<T>(T entity) where T : class
        {
            // A detached entity is attached and marked for deletion; the delete itself happens on
            // Save.
            Entry(entity).State = EntityState.Deleted;
        }

        public int Save()
        {
            // Returns the number of entries written to the database.
            return SaveChanges();
        }
    }
}
