/*
 * Handles one scanned pick for a production issue through a PUT endpoint that expects two business
 * items: the navigation document first and the scanned data item second. It finds the document
 * line matching the scan's base DocEntry and LineNum, then checks the quantity against open and
 * stock amounts and runs the UDF steps. It records the pick as an allocation sub-line, plus a bin
 * allocation in bin-enabled warehouses, and updates the line total. It then runs checkpoint
 * validation, prints a catch weight label, recalculates quantities and re-sorts the lines. The
 * whole navigation document is returned as JSON.
 */
using CylaLia.Base.CatchWeight;
using CylaLia.SAP;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Tools;
using CylaLia.Base.UDF;
using Newtonsoft.Json;
using CylaLia.Base;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : BaseController
    {

        #region ProcessWorkflow

        [Route("api/productionorders/processworkflow")]
        [HttpPut]
        public HttpResponseMessage ProcessItemWorkflow([FromBody] BusinessItemPlaceholder items,
            string printerName = "")

        {
            var connection = Connection;
            var navigationItem = items.BusinessItems[0];
            var dataItem = items.BusinessItems[1];
            // ItemCode on the navigation header is cleared on every call, including when no line
            // matches.
            navigationItem.Header["ItemCode"] = "";

            // The scanned quantity is the amount added to the line for None and BN items; SN items
            // ignore it when adding to the line.
            double catchWeight = dataItem.Header["Quantity"];

            // If no line matches, every step below is skipped and the document is returned with
            // status OK.
            var nav = navigationItem.Childs[0].Properties.FirstOrDefault(p =>
                p.Properties["DocEntry"] == dataItem.Header["BaseDocEntry"] &&
                p.Properties["LineNum"] == dataItem.Header["LineNum"]);



            if (nav != null)
            {


                double dOpenQuantity = dataItem.GetValue("OpenQuantity", 0d);
                // With this setting on, the line total after the pick must not exceed the open
                // quantity. For example, open 10, already picked 8, scanned 3 gives 11 > 10, so
                // the pick is rejected. The decimal casts make the comparison in decimal.
                if (CustomConfiguration.ReadBoolValue("SAPProductionIssueBlockIssueMoreThanOnOrder"))
                {
                    var dCurrentQTY = nav.GetValue<double>("Quantity");
                    if ((decimal)(catchWeight + dCurrentQTY) > (decimal)dOpenQuantity)
                        return ResponseTools.GetErrorResponse(String.Format(Translator.Translate("Cannot pick more than {0}"), dOpenQuantity));

                    // SN items repeat the same limit check using plain double arithmetic.
                    if ((dataItem.Header["Type"]).ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (dCurrentQTY + catchWeight > dOpenQuantity)
                            return ResponseTools.GetErrorResponse(String.Format(Translator.Translate("Cannot pick more than {0}"), dOpenQuantity));
                    }
                }

                double dStockQuantity = dataItem.GetValue("StockQuantity", 0d);
                // The stock check applies whatever the setting; with stock 5 and a scan of 6 the
                // pick is rejected.
                if ((decimal)dStockQuantity < (decimal)catchWeight)
                    return ResponseTools.GetErrorResponse(String.Format(Translator.Translate("Cannot pick more than {0}"), dStockQuantity));

                #region UDFs

                //recalculate UDFs
                UDFAutoSelectManager.Manager.Execute(Request, connection, items.BusinessItems[0],
                    UDFConfigReader.ConfigTransactionType.SAP_PRODUCTION_ISSUE_LINE, nav);

                //check if all UDFs have value if the are required
                Model.Helper.HelperUDF.Manager.CheckRequiredUDF(connection, UDFConfigReader.ConfigTransactionType.SAP_PRODUCTION_ISSUE_LINE, nav);
                // The UDF steps run on the line before any quantity on it changes.
                UDFChecking.Manager.ValidatingUDFData(connection, UDFConfigReader.ConfigTransactionType.SAP_PRODUCTION_ISSUE_LINE, nav.UserFields);


                #endregion

                // Starts from the line's current total, which each branch below increases.
                double quantity = nav.Properties["Quantity"];
                var navAlloc = new SubBusinessItemContainer();

                // Whether the data item's warehouse uses bins decides both merging and the bin
                // allocation further down.
                bool hasValue = WarehouseExtensions.BinEnabled(Connection, dataItem.Header.GetValue<string>("WhsCode"));
                bool isExists = false;
                if ((dataItem.Header["Type"]).ToString().Equals("None", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only the first sub-line is inspected for an SUCode property.
                    bool hasSUCode = nav.SubLines != null && nav.SubLines.Count > 0 && nav.SubLines.FirstOrDefault().Properties.Exists(k => k.Name.EqualsICIC("SUCode"));
                    // For untracked items outside bin warehouses and without SU codes, the pick is
                    // added onto the first existing sub-line instead of a new one. For example, 4
                    // plus a scan of 2.5 gives 6.5. isExists stops the later append.
                    if ((nav.SubLines == null || nav.SubLines.Count > 0) && !hasValue && !hasSUCode)
                    {
                        navAlloc = nav.SubLines.FirstOrDefault();
                        isExists = true;
                        var subLine = navAlloc;
                        subLine["Quantity"] += catchWeight;
                    }
                    else
                    {
                        // Otherwise a new allocation is built with an empty DistNumber.
                        navAlloc["Quantity"] = catchWeight;
                        navAlloc["DistNumber"] = "";
                    }
                    quantity += catchWeight;
                }
                else if ((dataItem.Header["Type"]).ToString().Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                {
                    quantity += catchWeight;
                    string DistNumber = dataItem.Header["DistNumber"];

                    navAlloc["Quantity"] = catchWeight;
                    navAlloc["DistNumber"] = DistNumber;
                    navAlloc["QuantityCatchWeight"] = (double)dataItem["QuantityCatchWeight"];
                    var isCatchWeight = dataItem.Header.Exists(k => k.Name.EqualsICIC("CatchWeightItem"));
                    var isCW = isCatchWeight && dataItem["CatchWeightItem"];
                    // Catch weight items accept only whole catch weight quantities, so 3 passes
                    // and 2.5 is rejected. The message names the item's catch weight unit.
                    if (isCW && !CommonTools.Manager.IsInteger(dataItem.GetValue("QuantityCatchWeight", 0d)))
                        //For Catch Weight Item only entire number is allowable
                        return ResponseTools.GetErrorResponse(
                        String.Format(
                            Translator.Translate(
                                "Partial Inventory Unit invalid. Please enter a whole-number in the {0} field"),
                            dataItem["UoMCatchWeight"]));
                }
                else if ((dataItem.Header["Type"]).ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Serial picks always add exactly one unit to the line, however large the
                    // scanned quantity is.
                    quantity++;
                    string DistNumber = dataItem.Header["DistNumber"];
                    string ItemCode = dataItem.Header["ItemCode"];
                    navAlloc["Quantity"] = 1;
                    navAlloc["DistNumber"] = DistNumber;
                }
                if (!isExists)
                {
                    nav.SubLines.Add(navAlloc);
                    // LineId is the new sub-line's zero-based index, so the third sub-line gets 2.
                    navAlloc["LineId"] = nav.SubLines.Count - 1;
                }
                if (hasValue)
                {
                    // The bin allocation carries the scanned quantity and is tied to the sub-line
                    // through the same LineId.
                    var subAlloc = new SubBusinessItemContainer();
                    subAlloc["BinAbsEntry"] = dataItem.Header["BinAbs"];
                    subAlloc["Quantity"] = catchWeight;
                    subAlloc["LineId"] = navAlloc["LineId"];
                    nav.BinAllocations.Add(subAlloc);
                }
                nav.Properties["Quantity"] = quantity;
                nav.Properties["WhsCode"] = dataItem.Header["WhsCode"];

                // Checkpoint validation sees the line after its quantity, warehouse and
                // allocations have been updated.
                CheckPointValidationManager.Manager.ExecuteValidation(connection, Request, TransactionWMS.SAPProductionIssue, CheckPointValidationManager.Manager.GetCheckPointPickedType(dataItem["Type"]), navigationItem, dataItem, lineProperties: nav, udf: nav.UserFields);


                // The label is printed from the scanned item's code, quantities and distribution
                // number.
                CylaLia.Base.CatchWeight.CatchWeightManager.Manager.PrintingCatchWeightLabel(connection, "CT_WMS_SAPPRODUCTIONISSUE_CatchWeight", printerName, dataItem["ItemCode"], dataItem["Quantity"], dataItem["QuantityCatchWeight"], dataItem["DistNumber"], "");

                // Quantity properties are recalculated for the line that WMSLineNum identifies in
                // the navigation document.
                var helper = new HelperQty(navigationItem, nav.Properties, connection, nav["ItemCode"], dataItem.Header["WMSLineNum"]);
                helper.SetQuantityProperty();
                var st = navigationItem.Childs[0];
                // Lines are ordered by their Completed value, then by FirstLocation. Clear and
                // AddRange refill the same list object rather than replacing it.
                var sortedLines = st.Properties.OrderBy(prp => prp.Properties["Completed"]).ThenBy(prp => prp.Properties["FirstLocation"]).ToList();
                st.Properties.Clear();
                st.Properties.AddRange(sortedLines);
            }

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The whole navigation document is serialized, not just the changed line.
            response.Content = new ObjectContent(navigationItem.GetType(), navigationItem, new JsonMediaTypeFormatter());
            return response;
        }
        #endregion ProcessWorkflow
    }
}
