/*
 * Permission name constants of the EC group, joined by string concatenation into dotted names.
 * Each nested class covers one entity with a Default name plus Edit, Create and Delete names
 * prefixed by it. Subscriptions adds a fifth name, ModifySubscriptionDate. Because these are
 * const, code in other assemblies that uses them embeds the string values when it is compiled.
 */
namespace Zaltavan.EC.Permissions
{
    public static class ECPermissions
    {
        /// <summary>
        /// Root prefix of every name below; changing it renames them all.
        /// </summary>
        public const string GroupName = "EC";

        public static class Resources
        {
            /// <summary>
            /// Parent name, "EC.Resources"; each action appends to it, so Edit becomes
            /// "EC.Resources.Edit".
            /// </summary>
            public const string Default = GroupName + ".Resources";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
        }

        public static class ResourceTypes
        {
            /// <summary>
            /// Resolves to "EC.ResourceTypes", with Edit as "EC.ResourceTypes.Edit".
            /// </summary>
            public const string Default = GroupName + ".ResourceTypes";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
        }

        public static class ResourceCategories
        {
            public const string Default = GroupName + ".ResourceCategories";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
        }

        public static class MeasureUnits
        {
            public const string Default = GroupName + ".MeasureUnits";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
        }

        public static class Subscriptions
        {
            /// <summary>
            /// Resolves to "EC.Subscriptions", the prefix of the four names below.
            /// </summary>
            public const string Default = GroupName + ".Subscriptions";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
            /// <summary>
            /// The one action beyond edit, create and delete; it resolves to
            /// "EC.Subscriptions.ModifySubscriptionDate".
            /// </summary>
            public const string ModifySubscriptionDate = Default + ".ModifySubscriptionDate";
        }

        public static class SubscriptionChanges
        {
            public const string Default = GroupName + ".SubscriptionChanges";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
        }

        public static class SubscriptionPayments
        {
            /// <summary>
            /// Resolves to "EC.SubscriptionPayments"; Delete becomes
            /// "EC.SubscriptionPayments.Delete".
            /// </summary>
            public const string Default = GroupName + ".SubscriptionPayments";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
        }

        public static class SubscriptionItems
        {
            /// <summary>
            /// Resolves to "EC.SubscriptionItems"; the item change and observer groups below follow
            /// the same pattern with their own prefixes.
            /// </summary>
            public const string Default = GroupName + ".SubscriptionItems";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
        }

        public static class SubscriptionItemChanges
        {
            public const string Default = GroupName + ".SubscriptionItemChanges";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
        }

        public static class SubscriptionItemObservers
        {
            public const string Default = GroupName + ".SubscriptionItemObservers";
            public const string Edit = Default + ".Edit";
            public const string Create = Default + ".Create";
            public const string Delete = Default + ".Delete";
        }
    }
}
