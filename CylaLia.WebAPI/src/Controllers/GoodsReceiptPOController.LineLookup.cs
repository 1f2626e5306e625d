/*
 * Finds lines in the first child collection of a business item: one helper picks a line with no
 * sublines for an item code, and the other marks an SU line as highlighted. Both read Childs[0],
 * so the item needs at least one child.
 */
using CylaLia.Base;
using System.Web.Mvc;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web.Http;
using System.Web.SessionState;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        private static SubBusinessItemContainer GetLineToChangeWhs(BusinessItem value, string itemCode, string uomGroup)
        {
            // Codes are compared ignoring case, and an empty uomGroup accepts a line with any UoM.
            var lineToChange = value.Childs[0].Properties.FirstOrDefault(pr => !pr.SubLines.Any() && pr.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && (string.IsNullOrEmpty(uomGroup) || pr.Properties.GetValue<string>("UoM").Equals(uomGroup, StringComparison.InvariantCultureIgnoreCase)));
            // When no line matches both code and UoM, the first line matching the item code alone
            // is taken, or null if there is none.
            if (lineToChange == null)
                lineToChange = value.Childs[0].Properties.FirstOrDefault(pr => !pr.SubLines.Any() && pr.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

            return lineToChange;
        }

        private static void HighlightExistingSU(BusinessItem value, string lplCode)
        {
            // A null or empty code leaves every line unchanged.
            if (!string.IsNullOrEmpty(lplCode))
            {
                // Only the first line with this SU code is highlighted.
                var suLine = value.Childs[0].Properties.Where(k => k["ItemType"] == "SU" && k["SUCode"] == lplCode).FirstOrDefault();
                if (suLine != null)
                    suLine.Properties["Highlighted"] = true;
            }
        }
    }
}
