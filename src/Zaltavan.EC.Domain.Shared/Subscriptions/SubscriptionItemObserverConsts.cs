/*
 * Default observer sort puts the latest attendance first. With the prefix it reads
 * "SubscriptionItemObserver.AttendedDateTime desc".
 */
namespace Zaltavan.EC.Subscriptions
{
    public static class SubscriptionItemObserverConsts
    {
        private const string DefaultSorting = "{0}AttendedDateTime desc";

        public static string GetDefaultSorting(bool withEntityName)
        {
            return string.Format(DefaultSorting, withEntityName ? "SubscriptionItemObserver." : string.Empty);
        }
    }
}
