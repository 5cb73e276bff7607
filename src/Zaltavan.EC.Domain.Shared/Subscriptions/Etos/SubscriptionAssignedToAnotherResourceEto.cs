using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Published by the daily check when an expired subscription moved on to another resource.
    /// </summary>
    [Serializable]
    public class SubscriptionAssignedToAnotherResourceEto
    {
        public Guid? TenantId { get; set; }

        public Guid? StudentId { get; set; }

        public Guid UserId { get; set; }

        public string? StudentName { get; set; }

        public string? StudentNumber { get; set; }

        public string? UserName { get; set; }

        public string? ResourceName { get; set; }

        public bool IsSendSms { get; set; }
    }
}
