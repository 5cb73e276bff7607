/*
 * Default sort for item changes puts the latest first. With the prefix it reads
 * "SubscriptionItemChange.ChangedTime desc".
 */
namespace Zaltavan.EC.Subscriptions
{
    public static class SubscriptionItemChangeConsts
    {
        private const string DefaultSorting = "{0}ChangedTime desc";

        public static string GetDefaultSorting(bool withEntityName)
        {
            return string.Format(DefaultSorting, withEntityName ? "SubscriptionItemChange." : string.Empty);
        }
    }
}
