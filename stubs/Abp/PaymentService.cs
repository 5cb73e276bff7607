// Stand-in for EasyAbp PaymentService (EasyAbp.PaymentService.Payments / .Refunds): a payment with its items and their
// extra properties, and the repository members the program calls (stored in the program's DbContext). A new payment is
// in progress and unpaid; only CompletePayment, called by the program's own code, completes it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace EasyAbp.PaymentService.Payments
{
    public class Payment : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual string PaymentMethod { get; protected set; } = null!;
        public virtual string? Currency { get; protected set; }
        public virtual decimal OriginalPaymentAmount { get; protected set; }
        public virtual decimal ActualPaymentAmount { get; protected set; }
        public virtual DateTime? CompletionTime { get; protected set; }
        public virtual DateTime? CanceledTime { get; protected set; }
        public virtual List<PaymentItem> PaymentItems { get; protected set; } = new();

        protected Payment() { }

        public Payment(Guid id, Guid? tenantId, Guid userId, string paymentMethod, string? currency, List<PaymentItem> paymentItems) : base(id)
        {
            TenantId = tenantId;
            UserId = userId;
            PaymentMethod = paymentMethod;
            Currency = currency;
            PaymentItems = paymentItems;
            OriginalPaymentAmount = ActualPaymentAmount = paymentItems.Sum(x => x.ActualPaymentAmount);
        }

        public virtual bool IsInProgress() => !CompletionTime.HasValue && !CanceledTime.HasValue;

        public virtual void CompletePayment(DateTime completionTime)
        {
            if (!IsInProgress())
            {
                throw new PaymentIsInUnexpectedStageException(Id);
            }
            CompletionTime = completionTime;
        }
    }

    public class PaymentItem : FullAuditedEntity<Guid>, IHasExtraProperties
    {
        public virtual string ItemType { get; protected set; } = null!;
        public virtual string ItemKey { get; protected set; } = null!;
        public virtual decimal OriginalPaymentAmount { get; protected set; }
        public virtual decimal ActualPaymentAmount { get; protected set; }
        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();

        protected PaymentItem() { }

        public PaymentItem(Guid id, string itemType, string itemKey, decimal originalPaymentAmount) : base(id)
        {
            ItemType = itemType;
            ItemKey = itemKey;
            OriginalPaymentAmount = ActualPaymentAmount = originalPaymentAmount;
        }
    }

    public class PaymentIsInUnexpectedStageException : UserFriendlyException
    {
        public PaymentIsInUnexpectedStageException(Guid id) : base($"The payment {id} is not in progress.") { }
    }

    public interface IPaymentRepository : IRepository<Payment, Guid>
    {
        Task<Payment> FindPaymentInProgressByPaymentItem(string paymentItemType, string paymentItemKey);
    }
}

namespace EasyAbp.PaymentService.Refunds
{
    /// <summary>
    /// This stub's Refund has no members, unlike EasyAbp PaymentService's refund entity, which
    /// records the payment it refunds and the refunded amount.
    /// </summary>
    public class Refund { }
}
