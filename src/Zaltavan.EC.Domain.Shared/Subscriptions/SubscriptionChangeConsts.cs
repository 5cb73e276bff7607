/*
 * Default sort for subscription changes puts the latest first. With the prefix it reads
 * "SubscriptionChange.ChangedTime desc".
 */
namespace Zaltavan.EC.Subscriptions
{
    public static class SubscriptionChangeConsts
    {
        private const string DefaultSorting = "{0}ChangedTime desc";

        public static string GetDefaultSorting(bool withEntityName)
        {
            return string.Format(DefaultSorting, withEntityName ? "SubscriptionChange." : string.Empty);
        }
    }
}
