/*
 * Thin wrapper over MemoryCache.Default, which the whole process shares, so keys here share one
 * namespace with any other user of the default cache.
 */
using System;
using System.Runtime.Caching;

namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 进程内缓存，按秒设置绝对过期时间
    /// </summary>
    public static class WebCache
    {
        private static readonly MemoryCache cache = MemoryCache.Default;

        /// <summary>
        /// 不存在或已过期时返回 null
        /// </summary>
        public static object GetCache(string key)
        {
            return cache.Get(key);
        }

        /// <summary>
        /// 添加或替换缓存，seconds 秒后过期
        /// </summary>
        public static void SetCache(string key, object value, int seconds)
        {
            cache.Set(key, value, DateTimeOffset.Now.AddSeconds(seconds));
        }
    }
}
