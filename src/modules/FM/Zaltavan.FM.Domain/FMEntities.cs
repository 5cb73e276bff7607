using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.FM.Charges
{
    /// <summary>
    /// A charge item of the finance module (FM), only what the EC code needs: its TransactionNumber is the number
    /// of the subscription payment it reconciles. Rows are put in with SQL.
    /// </summary>
    public class ChargeItem : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual string SerialNumber { get; set; }

        public virtual string? Description { get; set; }

        public virtual string? TransactionNumber { get; set; }

        public virtual decimal Amount { get; set; }
    }
}

namespace Zaltavan.FM.Payments
{
    /// <summary>A way money is received (cash, card, ...) in the finance module. Rows are put in with SQL.</summary>
    public class PaymentMethod : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual string Name { get; set; }

        public virtual string? DisplayName { get; set; }
    }
}
