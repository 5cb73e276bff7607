/*
 * Gives the default payment sort, newest first. With the entity prefix it reads
 * "SubscriptionPayment.CreationTime desc".
 */
namespace Zaltavan.EC.Payments
{
    public static class SubscriptionPaymentConsts
    {
        private const string DefaultSorting = "{0}CreationTime desc";

        public static string GetDefaultSorting(bool withEntityName)
        {
            return string.Format(DefaultSorting, withEntityName ? "SubscriptionPayment." : string.Empty);
        }
    }
}
