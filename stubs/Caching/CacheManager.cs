// Stand-in for Enterprise Library Caching (Microsoft.Practices.EnterpriseLibrary.Caching), which no
// package registry serves: named in-memory caches with sliding expiration, only the members the
// security server calls.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;

namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
    public enum CacheItemPriority
    {
        Normal
    }

    /// <summary>
    /// Action run when an item is refreshed; the callers pass null.
    /// </summary>
    public interface ICacheItemRefreshAction
    {
    }

    public interface ICacheItemExpiration
    {
        bool HasExpired(CacheItem item);
    }

    /// <summary>
    /// Hands out one CacheManager per name.
    /// </summary>
    public static class CacheFactory
    {
        private static readonly Dictionary<string, CacheManager> mManagers = new Dictionary<string, CacheManager>();

        public static CacheManager GetCacheManager(string name)
        {
            lock (mManagers)
            {
                CacheManager manager;
                if (!mManagers.TryGetValue(name, out manager))
                {
                    manager = new CacheManager();
                    mManagers.Add(name, manager);
                }
                return manager;
            }
        }
    }

    public class CacheItem
    {
        private readonly ICacheItemExpiration[] mExpirations;

        internal CacheItem(string key, object value, ICacheItemExpiration[] expirations)
        {
            Key = key;
            Value = value;
            mExpirations = expirations ?? new ICacheItemExpiration[0];
            LastAccessedTime = DateTime.Now;
        }

        public string Key { get; private set; }

        public object Value { get; private set; }

        public DateTime LastAccessedTime { get; private set; }

        public void SetLastAccessedTime(DateTime time)
        {
            LastAccessedTime = time;
        }

        internal bool HasExpired()
        {
            return Array.Exists(mExpirations, e => e.HasExpired(this));
        }
    }

    /// <summary>
    /// The store behind a CacheManager; an expired item is dropped when it is looked up or the
    /// state is read.
    /// </summary>
    public class Cache
    {
        private readonly Hashtable mItems = new Hashtable();

        /// <summary>
        /// A copy of key to CacheItem, so callers may remove items while they loop over it.
        /// </summary>
        public Hashtable CurrentCacheState
        {
            get
            {
                lock (mItems)
                {
                    RemoveExpired();
                    return (Hashtable)mItems.Clone();
                }
            }
        }

        internal CacheItem Get(string key)
        {
            lock (mItems)
            {
                CacheItem item = (CacheItem)mItems[key];
                if (item == null || !item.HasExpired())
                    return item;
                mItems.Remove(key);
                return null;
            }
        }

        internal void Add(CacheItem item)
        {
            lock (mItems)
                mItems[item.Key] = item;
        }

        internal void Remove(string key)
        {
            lock (mItems)
                mItems.Remove(key);
        }

        internal void Flush()
        {
            lock (mItems)
                mItems.Clear();
        }

        private void RemoveExpired()
        {
            foreach (CacheItem item in new ArrayList(mItems.Values))
            {
                if (item.HasExpired())
                    mItems.Remove(item.Key);
            }
        }
    }

    public class CacheManager
    {
        private readonly Cache realCache = new Cache();

        /// <summary>
        /// Returns the value, or null when the key is absent or expired; a hit counts as an access.
        /// </summary>
        public object GetData(string key)
        {
            CacheItem item = realCache.Get(key);
            if (item == null)
                return null;
            item.SetLastAccessedTime(DateTime.Now);
            return item.Value;
        }

        public void Add(string key, object value)
        {
            Add(key, value, CacheItemPriority.Normal, null);
        }

        public void Add(string key, object value, CacheItemPriority scavengingPriority, ICacheItemRefreshAction refreshAction, params ICacheItemExpiration[] expirations)
        {
            realCache.Add(new CacheItem(key, value, expirations));
        }

        public void Remove(string key)
        {
            realCache.Remove(key);
        }

        public bool Contains(string key)
        {
            return realCache.Get(key) != null;
        }

        public void Flush()
        {
            realCache.Flush();
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Expirations
{
    /// <summary>
    /// Expires an item that has not been accessed for the given time.
    /// </summary>
    public class SlidingTime : ICacheItemExpiration
    {
        private readonly TimeSpan mItemSlidingExpiration;

        public SlidingTime(TimeSpan slidingExpiration)
        {
            mItemSlidingExpiration = slidingExpiration;
        }

        public bool HasExpired(CacheItem item)
        {
            return DateTime.Now - item.LastAccessedTime >= mItemSlidingExpiration;
        }
    }
}
