namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Why a subscription changed state. The reasons of a state S take the values S .. S + 8
    /// (<see cref="SubscriptionStatus"/>); Subscribe equals Subscribed. No aliases here:
    /// GetChangeReasons lists every value.
    /// </summary>
    public enum SubscriptionChangeReason
    {
        // Subscribed (10)
        Subscribe = 10,
        AssignToAnotherResource = 11,

        // Suspended (20)
        Suspend = 20,
        Leave = 21,
        Sickness = 22,

        // Expired (30)
        Expire = 30,

        // Canceled (40)
        Cancel = 40,
        Refund = 41,
        CheckOut = 42,
        Graduate = 43
    }
}
