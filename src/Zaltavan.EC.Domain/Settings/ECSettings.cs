namespace Zaltavan.EC.Settings
{
    /// <summary>EC's setting group; the SMS senders read their settings ("EC.SmsSender.*") by literal name.</summary>
    public static class ECSettings
    {
        public const string GroupName = "EC";
    }
}
