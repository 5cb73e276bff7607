using System;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// The payment request kept in the session while a subscription payment is placed and confirmed.
    /// </summary>
    [Serializable]
    public class ProcessPaymentRequest
    {
        public Guid? TenantId { get; set; }

        public Guid? UserId { get; set; }

        public string? PaymentMethodSystemName { get; set; }

        public Guid PaymentGuid { get; set; }

        public DateTime? PaymentGuidGeneratedOnUtc { get; set; }
    }
}
