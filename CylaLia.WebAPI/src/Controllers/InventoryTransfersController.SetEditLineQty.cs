/*
 * Puts one sub-line of an inventory transfer line into edit mode. The body carries two business
 * items: the header document, which is swapped for its cached copy, and the line, whose sub-line
 * is picked by `subLineNum`. If that sub-line has an existing SU code whose master license plate
 * is not saved, the method returns the existing-SU workflow instead. Otherwise it copies the
 * sub-line's values onto the line, hides the selection options and passes bin and batch to
 * `SetStockQuantity`. It then adjusts `StockQuantity` for catch-weight items and returns the line
 * as JSON.
 */
using CylaLia.Base.Extensions.SU;
#region

using System;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Xml;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;

#endregion

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/inventorytransfers/SetEditLineQty")]
        public HttpResponseMessage SetEditLineQty([FromBody] BusinessItemPlaceholder value, int subLineNum)
        {
            var connection = Request.GetWMSConnection();


            // Index 0 must be the header and index 1 the line; only the header is replaced by the
            // cached business object.
            var businessItem = value.BusinessItems[0];
            var service = RootWorkItem.Services.Get<IBOCacheService>();
            businessItem = service.GetCachedBO(businessItem);
            var businessItemLines = value.BusinessItems[1];
            // The sub-line comes from the line's first child collection, matched on `LineId`, so
            // `subLineNum` 3 selects the entry whose `LineId` is 3.
            var child = businessItemLines
                .Childs.FirstOrDefault()
                .Properties.FirstOrDefault(prp => prp.Properties["LineId"] == subLineNum);
            var itemCode = (string) businessItemLines["ItemCode"];
            var distNumber = (string) child["DistNumber"];
            var whsCode = (string) businessItemLines["WhsCode"];
            var type = (string) businessItemLines["Type"];
            // The property must exist and be non-empty, so the `SUExistsSUCode` lookup only runs
            // for a real code.
            var sUValidate = child.Properties.Exists(k => k.Name.EqualsICIC("SUCode"))
                             && !string.IsNullOrEmpty((string) child.Properties["SUCode"]);
            if (sUValidate && connection.SUExistsSUCode((string) child.Properties["SUCode"]))
            {
                LicensePlate masterLicensePlate = DocumentsTools.GetMasterLicensePlate(businessItem.LicensePlates,
                    child.Properties["SUCode"]);

                // A plate with no `Save` header field, or with `Save` false, sends the client into
                // the workflow; a saved plate, or no master plate, falls through to the normal
                // edit.
                if (masterLicensePlate != null
                    && (!masterLicensePlate.Header.Exists(k => k.Name.EqualsICIC("Save"))
                        || !masterLicensePlate.Header.GetValue<bool>("Save")))
                {
                    //return start workflow
                    return StartExistingSUWorkflow(businessItem, (string) masterLicensePlate["SUCode"], whsCode,
                        "INVENTORYTRANSFER");
                }
            }

            // Each `Show*` flag is copied to its `*Before` field before being cleared, so the
            // state from before the edit stays on the line.
            businessItemLines["ShowSUOptionsBefore"] = businessItemLines["ShowSUOptions"];
            businessItemLines["ShowSUOptions"] = false;
            businessItemLines["ShowBinEntryBefore"] = businessItemLines["ShowBinEntry"];
            businessItemLines["ShowBinEntry"] = false;
            businessItemLines["ShowBinSelection"] = false;
            businessItemLines["ShowDistNumberSelectionBefore"] = businessItemLines["ShowDistNumberSelection"];
            businessItemLines["ShowDistNumberSelection"] = false;
            var binAbsEntry = (int) child["BinAbsEntry"];
            // A `BinAbsEntry` of -1 or below means no bin: the bin code is emptied and `BinAbs`
            // keeps its earlier value.
            if (binAbsEntry > -1)
            {
                businessItemLines["BinCode"] = child["Location"];
                businessItemLines["BinAbs"] = binAbsEntry;
            }
            else
            {
                businessItemLines["BinCode"] = string.Empty;
            }

            businessItemLines["DistNumber"] = distNumber;
            businessItemLines["Quantity"] = child["Quantity"];
            // Both quantities are stored twice, once as the editable value and once as a
            // `BeforeEdit` snapshot of the sub-line.
            businessItemLines["QuantityBeforeEdit"] = child["Quantity"];
            businessItemLines["QuantityBaseUnits"] = child["QuantityBaseUnits"];
            businessItemLines["QuantityBaseUnitsBeforeEdit"] = child["QuantityBaseUnits"];
            businessItemLines["EditMode"] = true;
            // The comparison ignores case; for any other type `ShowSerialEdit` is left unchanged.
            if (businessItemLines["Type"].ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                businessItemLines["ShowSerialEdit"] = true;
            if (child.Properties.Exists(k => k.Name.EqualsICIC("SUCode")))
                businessItemLines["SUCode"] = child["SUCode"];


            if (child.Properties.Exists(k => k.Name.EqualsICIC("QuantityCatchWeight")))
                businessItemLines["QuantityCatchWeight"] = child["QuantityCatchWeight"];

            businessItemLines["SubLineNum"] = subLineNum;
            SetStockQuantity(connection, businessItem, businessItemLines, itemCode, distNumber, whsCode, binAbsEntry);
            // For catch-weight items whose header holds a sub-line with the same `WMSLineNum`, the
            // quantities of all this line's sub-lines with the same batch and bin are subtracted
            // and this sub-line's quantity is added back. Example: `StockQuantity` 10 and matching
            // quantities 2 and 3, editing the 3, gives 10 − 5 + 3 = 8.
            if (connection.IsCatchWeightItem(itemCode))
            {
                var subLineAsSerial = businessItem.Childs.FirstOrDefault().Properties.FirstOrDefault(k =>
                    k["WMSLineNum"] == businessItemLines["WMSLineNum"]);
                if (subLineAsSerial != null)
                {
                    var sumOfChecked = businessItemLines.Childs.FirstOrDefault().Properties
                        .Where(prp => ((string) prp.Properties["DistNumber"]).EqualsICIC(distNumber) &&
                                      prp.Properties["BinAbsEntry"] == binAbsEntry)
                        .Sum(w => (double) w["Quantity"]);
                    ((BusinessItemBase) businessItemLines).Header["StockQuantity"] =
                        ((BusinessItemBase) businessItemLines).Header["StockQuantity"] -
                        sumOfChecked +
                        child["Quantity"];
                }
            }

            // Only the modified line goes back to the client, with status 200; the header is not
            // returned.
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(businessItemLines,
                new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
