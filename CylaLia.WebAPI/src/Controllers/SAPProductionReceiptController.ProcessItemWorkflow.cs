/*
 * Handles a PUT that adds one scanned production-receipt entry to a document carried in the
 * request body, then returns the updated document as JSON. The first business item is the document
 * header and the second holds the scanned values. The target line sits in the header's first child
 * and is found by WMS line number, or by item code when that number is negative. After
 * configuration limits and UDF checks, the entry is merged into a matching sub-line or added
 * through AddNewSubLine, and bin allocations follow; catch-weight items go to CatchWeightManager
 * instead.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.UDF;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionReceiptController : BaseController
    {
        /// <summary>
        /// printerName is only forwarded to the catch-weight path.
        /// </summary>
        [HttpPut]
        [Route("api/SAPProductionReceipt/ProcessWorkflow")]
        public HttpResponseMessage ProcessItemWorkflow(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            WMSConnection connection = this.Request.GetWMSConnection(true);
            BusinessItem header = items.BusinessItems[0];
            BusinessItem placeholder = items.BusinessItems[1];
            // A zero or negative scanned quantity returns an error response before anything is
            // read or changed.
            if ((placeholder.Header["Quantity"] <= 0))
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be greater than zero"));
            }

            int wmsLineNum = placeholder["WMSLineNum"];
            string itmCode = placeholder["ItemCode"];
            string whs = placeholder["WhsCode"];
            string type = placeholder["Type"];

            // A serial number (Type "SN") always counts as one unit whatever Quantity says; any
            // other type adds the placeholder Quantity, so a batch scan of 5 adds 5.
            double noOfCreate = (type.Equals("SN")) ? 1 : placeholder["Quantity"];
            bool binEnabled = placeholder["BinEnabled"];
            // NoOfCreate of 0 becomes 1, and the value is used only as a multiplier in the
            // over-receipt check below.
            double noTimes = (placeholder["NoOfCreate"] == 0) ? 1 : placeholder["NoOfCreate"];
            bool isCatchWeightItem = ItemsExtensions.IsCatchWeightItem(connection, itmCode);

            SubBusinessItemContainer subLine = null;
            // A negative WMSLineNum matches the line whose DistNumber equals the item code,
            // ignoring case. That branch adds no empty child, so the header must already have one.
            if (wmsLineNum > -1)
            {
                // Guarantees Childs[0] exists so the lookup below can index it.
                if (header.Childs.Count == 0)
                    header.Childs.Add(new SubBusinessItem());

                subLine = header.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);
            }
            else
                subLine = header.Childs[0].Properties.FirstOrDefault(p => p.Properties.GetValue<string>("DistNumber").Equals(itmCode, StringComparison.InvariantCultureIgnoreCase));

            // When no line matches, an error response is returned and nothing is changed.
            if (subLine == null)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Line not found"));
            }
            if (subLine != null)
            {
                // With NoOfCreate 3, scan quantity 2 and line Quantity 4, the total is 3*2+4=10,
                // which must not exceed OpenQuantity. This throws instead of returning an error
                // response.
                if (CustomConfiguration.ReadBoolValue("ProductionReceiptDoNotAllowQtyMoreThanOnOrder") &&
                    (decimal)((noTimes * noOfCreate) + subLine["Quantity"]) > (decimal)subLine["OpenQuantity"])
                {
                    throw new Exception(Translator.Translate("Cannot receipt more than planned"));
                }
                // UDF selection, required check and validation all run on the matched line before
                // any quantity is changed.
                UDFAutoSelectManager.Manager.Execute(this.Request, connection, header, UDFConfigReader.ConfigTransactionType.SAPProductionReceipt, subLine);
                HelperUDF.Manager.CheckRequiredUDF(connection, UDFConfigReader.ConfigTransactionType.SAPProductionReceipt, subLine);
                UDFChecking.Manager.ValidatingUDFData(connection, UDFConfigReader.ConfigTransactionType.SAPProductionReceipt, subLine.UserFields);

                int binAbsEntry = 0;
                // A result of zero or less means no bin was resolved.
                binAbsEntry = WarehouseExtensions.BinAbsEntry(connection, placeholder.Header.GetValue<string>("BinCode"), placeholder.Header.GetValue<string>("WhsCode"));

                string distNumber = placeholder.Header["DistNumber"];

                if (string.IsNullOrEmpty(distNumber))
                {
                    // The inner exception text "Required_Filled" tags the kind of failure.
                    throw new Exception(Translator.Translate(($"DistNumber cannot be empty")), new Exception("Required_Filled"));
                }
                // A bin-enabled item with no resolved bin is rejected unless the configuration
                // allows an empty bin code.
                if (binEnabled && binAbsEntry <= 0 && !CustomConfiguration.ReadBoolValue("SAPProductionReceiptEnableAddingItemWithEmptyBinCode"))
                {
                    throw new Exception(Translator.Translate(($"BinCode cannot be empty")), new Exception("Required_Filled"));
                }

                if (type.Equals("BN"))
                {
                    CheckBatchConditions(header, distNumber);
                }

                // Looks for a sub-line already holding this distribution number in this bin.
                SubBusinessItemContainer subSubLine = CylaLia.Base.Tools.BusinessItemTools.GetExistingSubLine(subLine, distNumber, binAbsEntry, -1);

                if (isCatchWeightItem)
                {
                    // Catch-weight items skip the merge and bin allocation below. AddNewSubLine is
                    // passed as the way to create sub-lines.
                    CatchWeightManager.Manager.AddSubLineReceiptTransaction(connection, header, placeholder, subLine, AddNewSubLine, printerName, Translator);
                }
                else
                {
                    if (subSubLine != null)
                    {
                        // DisplayQty is rebuilt with the configured quantity format after each
                        // increment.
                        subSubLine["Quantity"] += noOfCreate;
                        subSubLine["DisplayQty"] = subSubLine["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo);
                        // wmsLineNum now holds the sub-line's LineId, which keys the bin
                        // allocation below.
                        wmsLineNum = subSubLine["LineId"];
                        // A quantity above 1 after the increment means the same serial was scanned
                        // twice.
                        if (type.Equals("SN") && subSubLine["Quantity"] > 1)
                        {
                            throw new Exception(Translator.Translate(string.Format("This serial already picked")));
                        }
                        if (type.Equals("BN"))
                        {
                            // For batches, required custom fields are checked and copied onto the
                            // existing sub-line.
                            CustomFieldWorkflowReader cfw = new CustomFieldWorkflowReader(connection, TransactionWMS.ProductionReceipt,
                                CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.Item);
                            cfw.CheckRequiredFields(placeholder);
                            cfw.UpdateSubLine(connection, subSubLine, placeholder);
                        }
                    }
                    else
                    {
                        subSubLine = AddNewSubLine(connection, header, placeholder, subLine);
                        subLine.SubLines.Add(subSubLine);
                        wmsLineNum = subSubLine["LineId"];
                    }

                    if (binEnabled)
                    {
                        // An allocation is matched by bin and sub-line LineId. With no match and
                        // bin 0, nothing is added.
                        var binalloc = CylaLia.Base.Tools.BusinessItemTools.GetBinFromLine(subLine, binAbsEntry, wmsLineNum);

                        if (binalloc != null)
                        {
                            binalloc["Quantity"] += noOfCreate;
                        }
                        else if (binAbsEntry != 0)
                        {
                            binalloc = new SubBusinessItemContainer
                            {
                                ["BinAbsEntry"] = binAbsEntry,
                                ["BinCode"] = placeholder["BinCode"],
                                ["Quantity"] = noOfCreate,
                                ["LineId"] = wmsLineNum,
                            };
                            subLine.BinAllocations.Add(binalloc);
                        }
                    }
                }
            }

            // Checkpoint validation runs after the sub-line changes but before the line total is
            // raised.
            CheckPointValidationManager.Manager.ExecuteValidation(connection, this.Request, TransactionWMS.ProductionReceipt,
                CheckPointValidationManager.Manager.GetCheckPointPickedType(type), header, placeholder, subLine, subLine.UserFields);

            // The line total grows by noOfCreate on every path, catch-weight included. A line at 4
            // with a batch scan of 2 becomes 6, and NoOfCreate is not applied here.
            subLine.Properties["Quantity"] += noOfCreate;

            // Recomputes the line's quantity properties for its item and the scanned WMS line
            // number.
            HelperQty quantityHelper = new HelperQty(typeof(HelperQty), header, subLine.Properties,
                                                                    this.Connection, subLine["ItemCode"], placeholder.Header["WMSLineNum"]);

            quantityHelper.SetQuantityProperty();

            // The whole header document is returned so the client can replace its copy.
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new ObjectContent<BusinessItem>(header, new JsonMediaTypeFormatter());
            return result;
        }
    }
}
