namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Why a subscription item changed state.
    /// </summary>
    public enum SubscriptionItemChangeReason
    {
        UndoConsumed = 0
    }
}
