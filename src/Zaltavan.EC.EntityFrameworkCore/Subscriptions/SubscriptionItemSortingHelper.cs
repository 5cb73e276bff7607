using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Sorting for the "with navigation properties" queries: a sort field without a dot ("name desc") names a member
    /// of the main entity, so it gets the entity's prefix ("SubscriptionItem.name desc"); "Subscription.Name" stays as it is.
    /// </summary>
    internal static class SubscriptionItemSortingHelper
    {
        public static string Normalize(string? sorting, string entityName, string defaultSorting)
        {
            if (string.IsNullOrWhiteSpace(sorting))
            {
                return defaultSorting;
            }

            var parts = sorting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                return defaultSorting;
            }

            for (var i = 0; i < parts.Length; i++)
            {
                if (!parts[i].Contains('.'))
                {
                    parts[i] = entityName + "." + parts[i];
                }
            }

            return string.Join(", ", parts);
        }
    }
}
