/*
 * Concrete service with no members of its own: its constructor receives the change repository, the
 * change manager, the download-token cache and the subscription item repository and hands each
 * straight to the base class. Every list, read, write, delete and export operation therefore comes
 * from the base, whose virtual methods can be overridden here.
 */
using System;
using System.Linq.Dynamic.Core;
using Zaltavan.EC;
using Zaltavan.Schools;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Microsoft.AspNetCore.Authorization;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemChangesAppService : SubscriptionItemChangesAppServiceBase, ISubscriptionItemChangesAppService
    {
        public SubscriptionItemChangesAppService(ISubscriptionItemChangeRepository subscriptionItemChangeRepository, SubscriptionItemChangeManager subscriptionItemChangeManager, IDistributedCache<SubscriptionItemChangeDownloadTokenCacheItem, string> downloadTokenCache, IRepository<SubscriptionItem, Guid> subscriptionItemRepository) : base(subscriptionItemChangeRepository, subscriptionItemChangeManager, downloadTokenCache, subscriptionItemRepository)
        {
        }
    }
}
