/*
 * Holds the School module's database table prefix as a compile-time constant.
 */
namespace Zaltavan.Schools
{
    public static class SchoolDbProperties
    {
        public const string DbTablePrefix = "School";
    }
}
