/*
 * Prepares a storage-unit line for picking by filling in missing release and pick quantities. For
 * a linked line, it copies the release quantity and quantity-in-unit from the matching subline of
 * the target item, and puts the line's SU code on the business item.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        private static void UpdateSUItem(BusinessItem to, BusinessItem bi, SubBusinessItemContainer line)
        {
            // The name check ignores case, so a line that already has RelQtty keeps its existing
            // RelQtty and PickQtty.
            if (!line.Properties.Exists(k => k.Name.EqualsICIC("RelQtty")))
            {
                var relQty = 0;
                line["RelQtty"] = relQty;
                line["PickQtty"] = line["Quantity"];
            }

            var isLinkedRow = line.Properties.Exists(k => k.Name.Equals("LineIdLinked"));
            // This is cleared on every call, so it only holds an SU code when the current line is
            // linked and has SUCode.
            bi["EnableAreaCodeLine"] = string.Empty;
            if (isLinkedRow)
            {
                var _linkedLineId = (int)line["LineIdLinked"];
                int _linkedWmsLineNum = (int)bi["WMSLineNum"];
                // The lookup goes to the "Items" child of to, then to its row whose WMSLineNum
                // equals bi's, then to that row's subline whose LineId equals LineIdLinked.
                var _linkedLine = to.Childs.FirstOrDefault(c => c.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase))
                    .Properties.FirstOrDefault(k => k.GetValue<int>("WMSLineNum") == _linkedWmsLineNum).
                    SubLines.FirstOrDefault(z => z.GetValue<int>("LineId") == _linkedLineId);

                line["PickQtty"] = line["Quantity"];

                if (_linkedLine != null)
                {
                    if (line.Properties.Exists(k => k.Name.EqualsICIC("RelQtty")))
                        line["RelQtty"] = _linkedLine["RelQtty"];

                    // This falls back to 0 when the linked line has no QuantityInSu.
                    line["QuantityInSu"] = _linkedLine.GetValue("QuantityInSu", 0);
                }

                if (line.Properties.Exists(k => k.Name.EqualsICIC("SUCode")))
                {
                    bi["EnableAreaCodeLine"] = line["SUCode"];
                }

            }
        }
    }
}
