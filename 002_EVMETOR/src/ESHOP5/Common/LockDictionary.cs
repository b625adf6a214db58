using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EVMETOR.ESHOP5.Common
{
    /// <summary>
    /// 线程安全的字符串键字典；枚举时返回当时的快照
    /// </summary>
    public class LockDictionary<T> : IEnumerable<KeyValuePair<string, T>>
    {
        private readonly Dictionary<string, T> _dict = new Dictionary<string, T>();

        private readonly object _locker = new object();

        public T this[string key]
        {
            get
            {
                lock (_locker)
                {
                    return _dict[key];
                }
            }
            set
            {
                lock (_locker)
                {
                    _dict[key] = value;
                }
            }
        }

        public bool ContainsKey(string key)
        {
            lock (_locker)
            {
                return _dict.ContainsKey(key);
            }
        }

        /// <summary>
        /// 添加或替换指定键的值
        /// </summary>
        public void Change(string key, T value)
        {
            lock (_locker)
            {
                _dict[key] = value;
            }
        }

        public void Clear()
        {
            lock (_locker)
            {
                _dict.Clear();
            }
        }

        public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
        {
            List<KeyValuePair<string, T>> snapshot;
            lock (_locker)
            {
                snapshot = _dict.ToList();
            }
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
