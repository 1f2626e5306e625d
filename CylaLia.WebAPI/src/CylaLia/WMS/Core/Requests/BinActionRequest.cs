using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.Core.Requests
{
    /// A bin action on a document's lines: their stock moved into the bin of the document's header (BinAbsEntry), or, with Release, out of it
    /// back to the lines' own bins. IsPartial: only the lines marked (Marked); DisableCheckingWhetherChildIsAssignableToParent: a line is moved
    /// even when the bin is not in its warehouse.
    public class BinActionRequest
    {
        public bool Release { get; set; }
        public BusinessItem Content { get; set; }
        public bool IsPartial { get; set; }
        public bool DisableCheckingWhetherChildIsAssignableToParent { get; set; }
    }
}
