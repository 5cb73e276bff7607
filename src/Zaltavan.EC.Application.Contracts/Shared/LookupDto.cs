/*
 * One picker entry: an id of type TKey and its display name.
 */
namespace Zaltavan.EC.Shared
{
    public class LookupDto<TKey>
    {
        public TKey Id { get; set; } = default!;

        public string DisplayName { get; set; } = null!;
    }
}
