using System.Linq;
using CylaLia.Core;
using CylaLia.WMS.Core.Models;

namespace CylaLia.WebAPI.Model.BusinessActionProvider
{
    /// Arranges a document's content for a bin action: only the lines that can be marked for it stay (something still open, or a storage
    /// unit's line, shown as STU), in WMSLineNum order, each selectable.
    public class ContentArranger
    {
        public ContentArranger(BusinessItem.BusinessItem content)
        {
            Content = content;
        }

        public BusinessItem.BusinessItem Content { get; }

        /// Not done when no line can be marked (the reason in CoreBaseClass.LastError).
        public ReturnItem Perform()
        {
            var lines = Content.Lines.Where(l => l.GetValue("OpenQuantity", 0d) > 0 || l.GetValue("DisplayQty", "") == "STU")
                .OrderBy(l => l.GetValue("WMSLineNum", 0)).ToList();
            if (lines.Count == 0)
            {
                CoreBaseClass.LastError.DiString = "No line of the document can be marked for the action";
                return new ReturnItem { Result = false, Message = CoreBaseClass.LastError.DiString, Content = Content };
            }
            lines.ForEach(l => l["Selectable"] = true);
            Content.Childs[0].Properties = lines;
            return new ReturnItem { Result = true, Content = Content };
        }
    }
}
