/*
 * Stores generated files as byte arrays in the distributed cache, keyed by their token.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;

namespace Zaltavan.EC.Storage
{
    public interface ITempFileCacheManager
    {
        Task SetFileAsync(string token, byte[] content);
    }

    /// <summary>Keeps generated files for a minute in the cache that TempFileAppService reads, under their token.</summary>
    public class TempFileCacheManager : ITempFileCacheManager, ITransientDependency
    {
        private readonly IDistributedCache<byte[]> _cache;

        public TempFileCacheManager(IDistributedCache<byte[]> cache)
        {
            _cache = cache;
        }

        public Task SetFileAsync(string token, byte[] content)
        {
            // The entry expires one minute after it is written, whether it was read or not. A
            // download has to follow soon after the export.
            return _cache.SetAsync(token, content, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(1) });
        }
    }
}
