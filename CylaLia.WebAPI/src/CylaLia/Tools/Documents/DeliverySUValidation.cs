using System.ComponentModel;

namespace CylaLia.Tools.Documents
{
    /// How a storage unit scanned on a delivery is checked against the document.
    public enum DeliverySUValidation
    {
        [Description("None")] None = 0,
        [Description("Only document items")] OnlyDocumentItems = 1,
        [Description("Not more than document")] NotMoreThanDocument = 2
    }
}
