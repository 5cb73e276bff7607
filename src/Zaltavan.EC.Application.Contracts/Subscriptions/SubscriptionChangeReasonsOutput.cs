using System.Collections.Generic;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// The change reasons that may be chosen for a subscription state.
    /// </summary>
    public class SubscriptionChangeReasonsOutput
    {
        public List<ComboboxItemDto> ChangeReasons { get; set; } = new();
    }
}
