using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// A payment order for a subscription (new, buy now, extend, upgrade, or a rollback with a negative amount):
    /// the period it buys (UTC), its amounts and its state.
    /// A new payment is NotPaid; SetAsPaid makes it Succeeded, SetAsCompleted then Completed once it is applied.
    /// </summary>
    public class SubscriptionPayment : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual string? Number { get; set; }

        public virtual string? Description { get; set; }

        public virtual SubscriptionPaymentGatewayType GatewayType { get; set; }

        public virtual SubscriptionPaymentStatus PaymentState { get; set; }

        public virtual PaymentPeriodType PaymentPeriodType { get; set; }

        public virtual decimal Amount { get; set; }

        public virtual DateTime? ResourceBeginDateUtc { get; set; }

        public virtual DateTime? ResourceEndDateUtc { get; set; }

        public virtual int? HourCount { get; set; }

        public virtual int? DayCount { get; set; }

        public virtual string? TransactionNumber { get; set; }

        public virtual string? BillNumber { get; set; }

        public virtual bool IsRecurring { get; set; }

        /// <summary>The payment service's payment that paid this order.</summary>
        public virtual Guid? PaymentId { get; set; }

        public virtual DateTime? PaidTime { get; set; }

        public virtual DateTime? CompletionTime { get; set; }

        public virtual DateTime? CanceledTime { get; set; }

        public virtual string? CancellationReason { get; set; }

        public virtual string? Currency { get; set; }

        /// <summary>Discount rate: 0.1 is 10 % off.</summary>
        public virtual decimal Discount { get; set; }

        public virtual decimal ActualAmount { get; set; }

        public virtual decimal? RefundAmount { get; set; }

        public virtual string? CustomerRemark { get; set; }

        public virtual string? StaffRemark { get; set; }

        public virtual ResourcePaymentType ResourcePaymentType { get; set; }

        public virtual double? HourlyCount { get; set; }

        public virtual double? DailyCount { get; set; }

        public virtual double? WeeklyCount { get; set; }

        public virtual double? MonthlyCount { get; set; }

        public virtual double? YearlyCount { get; set; }

        public virtual bool Refundable { get; set; }

        public virtual string? RefundableReason { get; set; }

        /// <summary>Start (UTC) of the days given up for this payment's days (a postponement).</summary>
        public virtual DateTime? NegativeResourceBeginDateUtc { get; set; }

        public virtual DateTime? NegativeResourceEndDateUtc { get; set; }

        /// <summary>Sessions bought (count-based subscriptions).</summary>
        public virtual int? SubscriptionCount { get; set; }

        public virtual Guid SubscriptionId { get; set; }

        public virtual Guid? ResourceId { get; set; }

        public virtual Guid AppUserId { get; set; }

        public SubscriptionPayment()
        {
            PaymentState = SubscriptionPaymentStatus.NotPaid;
        }

        public SubscriptionPayment(Guid id) : base(id)
        {
            PaymentState = SubscriptionPaymentStatus.NotPaid;
        }

        /// <summary>A pending (not paid or failed) payment becomes Succeeded.</summary>
        public virtual void SetAsPaid(DateTime? paidTime = null)
        {
            if (PaymentState == SubscriptionPaymentStatus.NotPaid || PaymentState == SubscriptionPaymentStatus.Failed)
            {
                PaymentState = SubscriptionPaymentStatus.Succeeded;
                PaidTime = paidTime ?? PaidTime ?? DateTime.Now;
            }
        }

        /// <summary>A succeeded payment that has been applied to its subscription becomes Completed.</summary>
        public virtual void SetAsCompleted(DateTime? completionTime = null)
        {
            if (PaymentState == SubscriptionPaymentStatus.Succeeded)
            {
                PaymentState = SubscriptionPaymentStatus.Completed;
                CompletionTime ??= completionTime ?? DateTime.Now;
            }
        }

        /// <summary>A payment that is not yet paid becomes Failed.</summary>
        public virtual void SetAsFailed()
        {
            if (PaymentState == SubscriptionPaymentStatus.NotPaid)
            {
                PaymentState = SubscriptionPaymentStatus.Failed;
            }
        }

        /// <summary>A pending (not paid or failed) payment becomes Cancelled, with its cancellation time.</summary>
        public virtual void SetAsCancelled(DateTime? canceledTime = null)
        {
            if (PaymentState == SubscriptionPaymentStatus.NotPaid || PaymentState == SubscriptionPaymentStatus.Failed)
            {
                PaymentState = SubscriptionPaymentStatus.Cancelled;
                CanceledTime = canceledTime ?? DateTime.Now;
            }
        }

        public virtual void SetCompletionTime(DateTime completionTime)
        {
            CompletionTime = completionTime;
        }

        /// <summary>True once the payment's money has been received (its completion time is set).</summary>
        public virtual bool IsCompleted()
        {
            return CompletionTime.HasValue;
        }
    }
}
