using CylaLia.Core2;
using CylaLia.Core2.DI;
using CylaLia.Core2.DI.Inventory;
using CylaLia.WebAPI.Model.BusinessItem;
using SAPbobsCOM;
using CylaLia.WebAPI.Actions;

namespace CylaLia.WebAPI.Tools
{
    /// <summary>
    /// Identifies a pick list line by the pick list's AbsEntry and line number.
    /// </summary>
    public class PickLineInfo
    {
        public int PickAbsEntry { get; set; }
        public int PickLineNum { get; set; }
    }
}
