using System.ComponentModel;

namespace CylaLia.Tools.Documents
{
    /// Whether the quantities on the item list include what is in storage units.
    public enum OptionSUQtyShowOnTheList
    {
        [Description("With storage units")] WithSU,
        [Description("Without storage units")] WithoutSU
    }
}
