using System.Collections.Generic;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// The consume input applied to every item whose id (a Guid string) is in Ids.
    /// </summary>
    public class SubscriptionItemBulkConsumeDto : SubscriptionItemConsumeDto
    {
        public List<string> Ids { get; set; } = new List<string>();
    }
}
