/*
 * Default subscription sort is alphabetical by Name. With withEntityName true it reads
 * "Subscription.Name asc".
 */
namespace Zaltavan.EC.Subscriptions
{
    public static class SubscriptionConsts
    {
        private const string DefaultSorting = "{0}Name asc";

        public static string GetDefaultSorting(bool withEntityName)
        {
            return string.Format(DefaultSorting, withEntityName ? "Subscription." : string.Empty);
        }
    }
}
