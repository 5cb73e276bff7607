namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// Operation checked by PaymentOperationAuthorizationRequirement.
    /// </summary>
    public enum PaymentOperation
    {
        Create = 0
    }
}
