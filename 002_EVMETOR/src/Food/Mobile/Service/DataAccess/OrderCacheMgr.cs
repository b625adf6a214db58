/*
 * Holds scan-code orders in one in-memory dictionary, reached through a single lazily created
 * shared instance. One lock object guards the instance's creation and every read, write and
 * removal on the dictionary. A lookup of an absent key returns null, and removing an absent key
 * does nothing.
 */
using EVMETOR.Food.Middleware.Models.Pos;
using System.Collections.Generic;

namespace EVMETOR.Food.Mobile.Service.DataAccess
{
    public class OrderCacheMgr
    {
        private OrderCacheMgr()
        {

        }

        private static OrderCacheMgr _instance = null;

        private static object LOCK_ITEM = new object();

        public static OrderCacheMgr Manager
        {
            get
            {
                // The outer null test skips locking once the instance exists. The inner test stops
                // two threads that both saw null from each creating an instance.
                if (_instance == null)
                {
                    lock (LOCK_ITEM)
                    {
                        if (_instance == null)
                        {
                            _instance = new OrderCacheMgr();
                        }
                    }
                }

                return _instance;
            }
        }

        private Dictionary<string, ScanCodeOrderMasterModel> dictOrder = new Dictionary<string, ScanCodeOrderMasterModel>();

        public ScanCodeOrderMasterModel GetCacheOrder(string key)
        {
            lock (LOCK_ITEM)
            {
                if (dictOrder.ContainsKey(key))
                {
                    return dictOrder[key];
                }
            }

            return null;
        }


        public void SetCacheOrder(string key, ScanCodeOrderMasterModel order)
        {
            lock (LOCK_ITEM)
            {
                // Adds or overwrites, so setting the same key twice keeps only the later order.
                if (!dictOrder.ContainsKey(key))
                {
                    dictOrder.Add(key, order);
                }
                else
                {
                    dictOrder[key] = order;
                }
            }
        }

        public void RemoveCacheOrder(string key)
        {
            lock (LOCK_ITEM)
            {
                if (dictOrder.ContainsKey(key))
                {
                    dictOrder.Remove(key);
                }
            }
        }

    }
}
