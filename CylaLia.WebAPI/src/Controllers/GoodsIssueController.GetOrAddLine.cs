/*
 * Finds the goods-issue line for an item code in a business item, adding one through addnewitem
 * when none matches, and reports through the out flag whether a line was added.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.BaseLayer;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : Base.BaseController
    {
        private SubBusinessItemContainer GetOrAddLine(BusinessItem value, string itemCode, string whsCode, out bool addedNewLine)
        {
            addedNewLine = false;
            SubBusinessItemContainer result = null;
            if (value.Childs != null && value.Childs.Count > 0)
            {
                // Only the first child collection is searched, and item codes match
                // case-insensitively under invariant culture, so "a100" finds "A100".
                result = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                if (result == null)
                {
                    value = addnewitem(value, itemCode, whsCode);
                    addedNewLine = true;
                }
            }
            else
            {
                value = addnewitem(value, itemCode, whsCode);
                addedNewLine = true;
            }
            // Runs in every path, so the returned line is read from the item that addnewitem
            // returned whenever it was called.
            result = value.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
            return result;
        }
    }
}
