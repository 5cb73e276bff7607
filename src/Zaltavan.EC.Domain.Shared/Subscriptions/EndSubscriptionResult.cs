namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Outcome of ending an expired subscription.
    /// </summary>
    public enum EndSubscriptionResult
    {
        /// <summary>Nothing was changed (e.g. not expired, or already ended).</summary>
        NotEnded = 0,

        /// <summary>The subscription was ended.</summary>
        Success = 1,

        /// <summary>The subscription moved on to the resource's expiring (follow-up) resource.</summary>
        AssignedToAnotherResource = 2
    }
}
