using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.Core.Models
{
    /// The outcome of an action on a document: whether it was done, the reason when not, the document and the key of what was posted.
    public class ReturnItem
    {
        public bool Result { get; set; }
        public string Message { get; set; }
        public BusinessItem Content { get; set; }
        public int DocEntry { get; set; }
    }
}
