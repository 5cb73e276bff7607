// Stand-in for ABP's typed distributed cache (Volo.Abp.Caching) over ASP.NET Core's IDistributedCache
// (memory): items are stored as JSON under "t:<current tenant>,<item type>:<key>", so that each tenant has its own items.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        Task<TCacheItem?> GetAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        Task RemoveAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
    }

    public interface IDistributedCache<TCacheItem> : IDistributedCache<TCacheItem, string> where TCacheItem : class
    {
    }

    public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        private readonly IDistributedCache _cache;
        private readonly ICurrentTenant _currentTenant;

        public DistributedCache(IDistributedCache cache, ICurrentTenant currentTenant)
        {
            _cache = cache;
            _currentTenant = currentTenant;
        }

        private string Key(TCacheKey key) => $"t:{_currentTenant.Id},{typeof(TCacheItem).FullName}:{key}";

        /// <summary>
        /// hideErrors and considerUow are ignored in this stub, so cache errors reach the caller;
        /// ABP by default catches and logs them.
        /// </summary>
        public async Task<TCacheItem?> GetAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            var json = await _cache.GetStringAsync(Key(key), token);
            return json == null ? null : JsonConvert.DeserializeObject<TCacheItem>(json);
        }

        public Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            // Without options the entry never expires in this stub; ABP applies its global default
            // entry options instead.
            return _cache.SetStringAsync(Key(key), JsonConvert.SerializeObject(value), options ?? new DistributedCacheEntryOptions(), token);
        }

        public Task RemoveAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            return _cache.RemoveAsync(Key(key), token);
        }
    }

    public class DistributedCache<TCacheItem> : DistributedCache<TCacheItem, string>, IDistributedCache<TCacheItem> where TCacheItem : class
    {
        public DistributedCache(IDistributedCache cache, ICurrentTenant currentTenant) : base(cache, currentTenant) { }
    }
}
