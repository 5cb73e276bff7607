namespace Zaltavan.School.Settings
{
    /// <summary>The School module's setting group (its namespace is imported by the item SMS sender).</summary>
    public static class SchoolSettings
    {
        /// <summary>
        /// Only the group name is declared in this class; it holds no setting names.
        /// </summary>
        public const string GroupName = "School";
    }
}
