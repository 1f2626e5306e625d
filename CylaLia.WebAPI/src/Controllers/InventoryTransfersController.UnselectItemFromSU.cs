/*
 * Resets the selected quantity of every line with a given item code across a license plate and any
 * nested storage units it holds. Lines of type SU are followed by looking up their plate in the
 * header document and recursing into it.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web.Http;
using CylaLia.Core2;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : CylaLia.Base.BaseController
    {

        private void UnselectItemFromSU(BusinessItem header, LicensePlate rootLp, string ItemCodeToUnselect)
        {
            // Only the first child's lines are scanned, so the plate must have at least one child.
            foreach (var item in rootLp.Childs[0].Properties)
            {
                string itemType = item["ItemType"];
                string itemCode = item["ItemCode"];
                if (!itemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Item codes are compared case-insensitively.
                    if (itemCode.EqualsICIC(ItemCodeToUnselect))
                    {
                        item["SelectedQty"] = 0;

                        if (item.SubLines != null)
                        {

                            // Only the first sub-line is reset; any further sub-lines keep their
                            // quantity.
                            var subRow = item.SubLines.First();
                            subRow["SelectedQty"] = 0;

                        }
                    }
                }
                else
                {
                    // For an SU line, the item code serves as the license plate code to look up.
                    var newLp=DocumentsTools.FindLicencePlate(header, itemCode);
                    //wywołanie rekurencyjne
                    UnselectItemFromSU(header, newLp, ItemCodeToUnselect);

                }
            }
        }
    }
}
