using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.ProcessForce.API.Tools.ItemUtils
{
    /// The manufacturing add-on's item details (@CT_PF_OIDT with its revisions @CT_PF_IDT1).
    public static class ItemDetails
    {
        /// The item's default revision (U_Default = 'Y'), else its first; an empty code when the item has none.
        public static CodeDescriptionContainer GetDefaultRevision(string token, string itemCode)
        {
            var row = ConnectionManager.Manager.GetConnection(token).ExecuteList(
                "SELECT T1.\"U_Code\", T1.\"U_Description\" FROM \"@CT_PF_IDT1\" T1 WHERE T1.\"U_ParentItemCode\" = @item ORDER BY CASE WHEN T1.\"U_Default\" = 'Y' THEN 0 ELSE 1 END, T1.\"LineId\"",
                new Dictionary<string, object> { ["item"] = itemCode }, out _).FirstOrDefault();
            return new CodeDescriptionContainer { Code = row?.GetValue<string>("U_Code") ?? "", Description = row?.GetValue<string>("U_Description") ?? "" };
        }
    }
}
