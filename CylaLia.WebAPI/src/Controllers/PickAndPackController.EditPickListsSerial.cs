/*
 * Prepares one pick-list line for editing serial or batch quantities, using a single bin data row
 * chosen by its WMS line number. If the row's storage unit code leads to a master license plate
 * marked as existing, the request goes to the existing-SU workflow and nothing below is edited.
 * Otherwise the storage unit is updated, then open, stock and entry quantities are derived from
 * the row's released and in-SU quantities plus optional overpicking. The edited line is returned
 * as JSON.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        /// <summary>
        /// First business item is the pick list with its loading units, second is the edited line with its bin data.
        /// </summary>
        /// <param name="items">Pick list and the edited line.</param>
        /// <param name="wmsLineNum">Line number of the bin data row to use.</param>
        [HttpPut]
        [Route("api/pickandpack/EditPickListsSerial")]
        public HttpResponseMessage EditPickListsSerial(BusinessItemPlaceholder items, int wmsLineNum = -1)
        {
            var targetPickList = items.BusinessItems[0];
            var plScrWithoutSUs = items.BusinessItems[1];

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The row is matched by WMSLineNum, so the default of -1 only matches a row that
            // carries that value.
            var binData = plScrWithoutSUs.Childs.FirstOrDefault(c => c.Id.Equals("BinData", StringComparison.InvariantCultureIgnoreCase))
                                             .Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);
            // Overpicking adds the base document's ordered quantity to the open quantity, but only
            // when the configuration flag is on.
            double overpick = CustomConfiguration.ReadBoolValue("PickAndPackEnableOverPickingToBaseDocumentOpenQuantity") ? plScrWithoutSUs["OrderedBaseDoc"] : 0;

            // A row without an SUCode property is treated like one with an empty code and skips
            // the license plate lookup.
            string suCode = binData.Properties.Exists(x => x.Name.EqualsICIC("SUCode")) ? binData["SUCode"] : string.Empty;

            if (!string.IsNullOrEmpty(suCode))
            {
                var masterSU = DocumentsTools.GetMasterLicensePlate(targetPickList.LicensePlates, suCode);

                if (masterSU != null)
                {
                    var existingSU = masterSU.Header.GetValue<bool>("ExistingSU");

                    // This early return leaves the line unedited and sends back whatever the
                    // existing-SU workflow produces.
                    if (existingSU)
                        return StartExistingSUWorkflow(targetPickList, masterSU["SUCode"], null, "PickAndPack");
                }
            }


            // UpdateSUItem runs before the quantities are read from binData below.
            UpdateSUItem(targetPickList, plScrWithoutSUs, binData);
            // QuantityInSu defaults to 0 when absent; for example RelQtty 10, overpick 2 and
            // QuantityInSu 3 give 9.
            var openQty = binData.GetValue<double>("RelQtty") + overpick - binData.GetValue<double>("QuantityInSu", 0d);
            plScrWithoutSUs["OpenQuantity"] = openQty;
            // Rows without BinAbsEntry fall back to their BinAbs value.
            int BinAbsEntry = binData.Properties.Exists(k => k.Name.EqualsICIC("BinAbsEntry")) ? binData.GetValue<int>("BinAbsEntry") : binData.GetValue<int>("BinAbs");
            string DistNumber = binData["DistNumber"];
            #region dunno what

            // Automatic issue applies when the management method is "R" and the issue priority is
            // 1.
            dynamic AutoIQ = (plScrWithoutSUs.Header.Exists(k => k.Name.EqualsICIC("MngMethod")) &&
                            plScrWithoutSUs.Header.Exists(k => k.Name.EqualsICIC("MngMethod")) &&
                            plScrWithoutSUs.Header["MngMethod"].Equals("R")) &&
                            plScrWithoutSUs.Header["IssuePriBy"] == 1;

            var tmpQty = binData.GetValue<double>("RelQtty") - binData.GetValue<double>("QuantityInSu", 0d);

            if (AutoIQ)
            {
                // Only the automatic case adds overpick to the stock quantity, so the example
                // above gives 9 here but 7 otherwise; Convert.ToInt32 rounds to the nearest whole
                // number.
                tmpQty = Convert.ToInt32(binData.GetValue<double>("RelQtty") + overpick - binData.GetValue<double>("QuantityInSu", 0d));
            }
            string itemCode = plScrWithoutSUs["ItemCode"];
            string whsCode = plScrWithoutSUs["WhsCode"];

            if (binData.Properties.Exists(k => k.Name.EqualsICIC("SysNumber")))
                plScrWithoutSUs["SysNumber"] = binData["SysNumber"];
            if (binData.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")))
                plScrWithoutSUs["AbsEntry"] = binData["AbsEntry"];

            plScrWithoutSUs["StockQuantity"] = tmpQty;
            plScrWithoutSUs["DistNumber"] = binData["DistNumber"];
            plScrWithoutSUs["BinAbsEntry"] = BinAbsEntry;
            plScrWithoutSUs["PreviousQuantity"] = binData["Quantity"];
            plScrWithoutSUs["PickQtty"] = binData["PickQtty"];

            // This second check reads the values through the item's indexer and also requires
            // IssuePriBy to exist.
            AutoIQ = (plScrWithoutSUs.Header.Exists(k => k.Name.EqualsICIC("MngMethod")) &&
                plScrWithoutSUs.Header.Exists(k => k.Name.EqualsICIC("IssuePriBy")) &&
                plScrWithoutSUs["MngMethod"] == "R") &&
                plScrWithoutSUs["IssuePriBy"] == 1;
            if (AutoIQ)
            {
                plScrWithoutSUs["Quantity"] = plScrWithoutSUs["OpenQuantity"];
            }
            else
                plScrWithoutSUs["Quantity"] = plScrWithoutSUs["OpenQuantity"] == 1 || binData["PickQtty"] == 1 ? 1 : 0;
            plScrWithoutSUs["EditSerQty"] = true;
            plScrWithoutSUs["DisplayQty"] = binData["DisplayQty"];

            // Unlike the other property checks, this name match is case-sensitive; -1 marks a row
            // without a second line number.
            if (binData.Properties.Count(pr => pr.Name == "Pkl2LinNum") > 0)
                plScrWithoutSUs["Pkl2LinNum"] = binData.GetValue<double>("Pkl2LinNum");
            else
                plScrWithoutSUs["Pkl2LinNum"] = -1;

            #endregion dunno what

            response.Content = new ObjectContent<BusinessItem>(plScrWithoutSUs, new System.Net.Http.Formatting.JsonMediaTypeFormatter());


            return response;
        }
    }
}
