using System.Collections.Concurrent;

namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 线程安全的字符串键字典（序列化为 JSON 对象）
    /// </summary>
    public class LockDictionary<T> : ConcurrentDictionary<string, T>
    {
        /// <summary>
        /// 添加或替换指定键的值
        /// </summary>
        public void Change(string key, T value)
        {
            this[key] = value;
        }
    }
}
