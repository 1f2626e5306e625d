/*
 * Identifies one pick list line by its pick absolute entry and line number.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using SAPbobsCOM;

namespace CylaLia.WebAPI.Tools
{
    public class PickLineInfo
    {
        public int PickAbsEntry { get; set; }
        public int PickLineNum { get; set; }
    }
}
