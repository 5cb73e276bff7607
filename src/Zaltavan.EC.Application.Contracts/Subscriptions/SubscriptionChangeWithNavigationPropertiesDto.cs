using Volo.Abp.Identity;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A subscription change with its subscription and the user who made it.
    /// </summary>
    public class SubscriptionChangeWithNavigationPropertiesDto
    {
        public SubscriptionChangeDto SubscriptionChange { get; set; } = null!;

        public SubscriptionDto? Subscription { get; set; }

        public IdentityUserDto? Creator { get; set; }
    }
}
