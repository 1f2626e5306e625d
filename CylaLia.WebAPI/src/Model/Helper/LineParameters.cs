using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.Helper
{
    /// What a new document line is made of: the base document line's row, the document's transaction and the item's manage type (BN, SN, N).
    public class LineParameters
    {
        public SimpleBusinessItem Row { get; set; }
        public TransactionWMS Transaction { get; set; }
        public string ManageType { get; set; }
    }
}
