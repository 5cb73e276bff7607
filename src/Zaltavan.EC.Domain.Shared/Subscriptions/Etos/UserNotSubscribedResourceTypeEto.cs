using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Published by the daily check for an active student who has no subscription of a resource type that must be subscribed.
    /// </summary>
    [Serializable]
    public class UserNotSubscribedResourceTypeEto
    {
        public Guid? TenantId { get; set; }

        public Guid? StudentId { get; set; }

        public Guid UserId { get; set; }

        public string? StudentName { get; set; }

        public string? StudentNumber { get; set; }

        public string? UserName { get; set; }

        public string? ResourceTypeName { get; set; }
    }
}
