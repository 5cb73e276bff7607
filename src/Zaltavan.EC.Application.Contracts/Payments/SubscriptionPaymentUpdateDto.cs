using System;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// Changes to a payment order's references and remarks; amounts, period and state are not edited here.
    /// </summary>
    public class SubscriptionPaymentUpdateDto
    {
        public Guid SubscriptionId { get; set; }

        public Guid AppUserId { get; set; }

        public Guid? ResourceId { get; set; }

        public string? Description { get; set; }

        public string? TransactionNumber { get; set; }

        public string? BillNumber { get; set; }

        public string? Currency { get; set; }

        public string? CancellationReason { get; set; }

        public bool Refundable { get; set; }

        public string? RefundableReason { get; set; }

        public string? CustomerRemark { get; set; }

        public string? StaffRemark { get; set; }
    }
}
