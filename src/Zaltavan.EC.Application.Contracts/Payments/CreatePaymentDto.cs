using System;
using System.Collections.Generic;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// Pays payment orders: one payment of the payment service with an item per order.
    /// </summary>
    public class CreatePaymentDto
    {
        public List<Guid> SubscriptionPaymentIds { get; set; } = new();

        /// <summary>The payment service's method (e.g. FaceToFacePay); by default the first order's gateway.</summary>
        public string? PaymentMethod { get; set; }

        /// <summary>For a face-to-face payment, the finance module's payment method (cash, card, ...).</summary>
        public Guid? PaymentMethodId { get; set; }
    }
}
