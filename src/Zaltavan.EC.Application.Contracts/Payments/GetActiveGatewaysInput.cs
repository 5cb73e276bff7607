namespace Zaltavan.EC.Payments
{
    public class GetActiveGatewaysInput
    {
        /// <summary>When set, only the gateways that do (true) or do not (false) support recurring payments.</summary>
        public bool? RecurringPaymentsEnabled { get; set; }
    }
}
