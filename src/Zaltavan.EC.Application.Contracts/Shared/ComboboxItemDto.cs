/*
 * The null! initializers only silence nullable warnings. The parameterless constructor leaves
 * Value and DisplayText null until they are set, and the two-argument constructor fills both.
 */
namespace Zaltavan.EC.Shared
{
    /// <summary>
    /// An option of a dropdown.
    /// </summary>
    public class ComboboxItemDto
    {
        public string Value { get; set; } = null!;

        public string DisplayText { get; set; } = null!;

        public bool IsSelected { get; set; }

        public ComboboxItemDto()
        {
        }

        public ComboboxItemDto(string value, string displayText)
        {
            Value = value;
            DisplayText = displayText;
        }
    }
}
