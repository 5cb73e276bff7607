/*
 * Queries payments in the program's own database through ECDbContext, adding one lookup to ABP's
 * generic EF Core repository.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EasyAbp.PaymentService.Payments;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Zaltavan.EC.EntityFrameworkCore.Payments;

/// <summary>Storage of the billing stand-in's payments (EasyAbp PaymentService is not rebuilt) in the program's DbContext.</summary>
public class EfCorePaymentRepository : EfCoreRepository<ECDbContext, Payment, Guid>, IPaymentRepository
{
    public EfCorePaymentRepository(IDbContextProvider<ECDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public virtual async Task<Payment> FindPaymentInProgressByPaymentItem(string paymentItemType, string paymentItemKey)
    {
        // Open means neither completed nor canceled. Among open payments with an item of the given
        // type and key, the earliest created one is returned, its items already loaded by the
        // AutoInclude in ECDbContext, or null when none match.
        return await (await GetQueryableAsync())
            .Where(x => x.CompletionTime == null && x.CanceledTime == null &&
                        x.PaymentItems.Any(i => i.ItemType == paymentItemType && i.ItemKey == paymentItemKey))
            .OrderBy(x => x.CreationTime).FirstOrDefaultAsync();
    }
}
