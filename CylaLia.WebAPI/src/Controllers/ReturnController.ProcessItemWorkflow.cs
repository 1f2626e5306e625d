/*
 * Adds one scanned return item to a return document that the request carries and sends the updated
 * document back. The request holds two business items: the document and the scanned item, which
 * has its type, quantity, bin and distribution numbers. The handler first checks the quantity and
 * catch-weight input and finds or creates the document line. For some batch items it returns a
 * serialization workflow instead of picking. Otherwise it adds or updates one sub-line and one bin
 * allocation per distribution number, runs the UDF and checkpoint validation, and returns the
 * document as JSON.
 */
#pragma warning disable 1591

using CylaLia.Base.CatchWeight;
using System;
using static CylaLia.Base.UDF.UDFConfigReader;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.UDF;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Session;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base.Extensions;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using System.Data;
using Newtonsoft.Json.Linq;
using CylaLia.WebAPI.Model.UI.Workflows;
using SAPbobsCOM;

#pragma warning restore 1591

using CylaLia.Base.Serialization;
namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    /// ReturnController class
    /// </summary>
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// The document is expected in BusinessItems[0] and the scanned item in BusinessItems[1],
        /// so both entries must be present.
        /// </summary>
        [HttpPut]
        [Route("api/Return/ProcessWorkflow")]
        public HttpResponseMessage ProcessItemWorkflow([FromBody]BusinessItemPlaceholder items, string printerName = "")
        {
            var wmsConnection = Request.GetWMSConnection();
            var parameters = items.BusinessItems[0];
            var BinItem = items.BusinessItems[1];
            int wmsLineNum = BinItem["WMSLineNum"];
            string itmCode = BinItem["ItemCode"];
            string whsCode = BinItem["WhsCode"];
            string bittype = BinItem["Type"];
            // DistNumber may hold several numbers joined by ';', so "S1;S2" yields two entries; a
            // value without ';' yields a one-element list, which makes batch and plain items loop
            // once.
            var distNumbersList = BinItem.Header.GetValue<string>("DistNumber").Split(';').ToList();
            // A serial scan always counts as 1 per number, whatever Quantity was sent.
            double fQty = bittype.Equals("SN") ? 1 : BinItem["Quantity"];
            double qtyInStock = BinItem["StockQuantity"];
            bool isBin = BinItem["BinEnabled"];

            var isCatchWeightItem = ItemsExtensions.IsCatchWeightItem(wmsConnection, itmCode);
            // Only batch scans are checked against StockQuantity here; for example, asking for 5
            // with 3 in stock throws.
            if (fQty > qtyInStock && bittype.Equals("BN"))
                throw new Exception(Translator.Translate("Not enough stock quantity"));
            // A serial scan needs at least one number, and any other type needs a positive
            // quantity; both failures return an error response instead of throwing.
            if ((bittype.Equals("SN", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(BinItem.Header.GetValue<string>("DistNumber"))) || (!bittype.Equals("SN", StringComparison.InvariantCultureIgnoreCase) && fQty <= 0))
                return ResponseTools.GetErrorResponse("Quantity must be greater than zero");
            // For catch-weight items the catch-weight quantity must be a whole number, and the
            // error message names the UoMCatchWeight unit.
            if(isCatchWeightItem && !CommonTools.Manager.IsInteger(BinItem.Header.GetValue<double>("QuantityCatchWeight")))
                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Partial Inventory Unit invalid. Please enter a whole-number in the {0} field"), BinItem["UoMCatchWeight"]));
            // Check for the existing wmsLineNum OR/AND DistNumber
            SubBusinessItemContainer subPickLine = null;

            // A WMSLineNum above -1 selects the target line by number; otherwise the line is
            // matched by DistNumber, ignoring case.
            if (wmsLineNum > -1)
            {
                // Check if there is LineId

                if (parameters.Childs.Count == 0)
                    parameters.Childs.Add(new SubBusinessItem());

                // The document lines live in the Properties of the first child, and the empty
                // child added above makes sure index 0 exists.
                subPickLine = parameters.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);

                if (subPickLine == null)
                {
                    // When no line has this number, AddNewItem creates one, returns the updated
                    // document and passes the new line's WMSLineNum back through the out
                    // parameter, so the search is run again.
                    parameters = Return.Manager.AddNewItem(Request, parameters, BinItem.Header["ItemCode"], BinItem.Header["WhsCode"], wmsConnection, out wmsLineNum, Session);
                    subPickLine = parameters.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);
                }
            }
            else
                subPickLine = parameters.Childs[0].Properties.FirstOrDefault(p => p.Properties.GetValue<string>("DistNumber").Equals(BinItem.Header.GetValue<string>("DistNumber"), StringComparison.InvariantCultureIgnoreCase));

            // A batch scan of a serialization-enabled item with no serialization data chosen yet
            // returns the standard serialization workflow and changes nothing. If building that
            // workflow throws, the flag is cleared and the scan continues as an ordinary batch
            // pick.
            if (fQty > 0 && bittype.Equals("BN", StringComparison.InvariantCultureIgnoreCase) && BinItem.Header.GetValue<bool>("SerializationEnabled") && !BinItem.Header.GetValue<bool>("SerializationDataSelected"))
            { 
                try
                {
                    // Check if there is Serialization workflow to execute
                    var sloService = CylaLia.Base.ServiceLayer.ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
                    BinItem["Revision"] = subPickLine.GetValue<string>("Revision", "");
                    BinItem["TransactionWMS"] = parameters["TransactionWMS"];
                    var stdSerializationWorkflow = SerializationTool.GetStandardSerializationWorkflow(this, BinItem, null);
                    return ResponseTools.GetWorkflowResponse(stdSerializationWorkflow);
                }
                catch
                {
                    // Only the scanned item's flag is cleared; the document itself is not touched.
                    BinItem.Header["SerializationEnabled"] = false;
                }

            }


            // When no line was found, the document is returned without any change.
            if (subPickLine != null)
            {
                // For this line the UDF auto-selection, the required-field check and the data
                // validation run in that order, all with the bin-picking transaction
                // configuration.
                UDFAutoSelectManager.Manager.Execute(Request, wmsConnection, parameters, ConfigTransactionType.ttgBinPicking, subPickLine, null);
                HelperUDF.Manager.CheckRequiredUDF(wmsConnection, ConfigTransactionType.ttgBinPicking, subPickLine, null);
                UDFChecking.Manager.ValidatingUDFData(wmsConnection, ConfigTransactionType.ttgBinPicking, subPickLine.UserFields);

                // Check Base DocNumber
                var baseDocEntry = subPickLine.GetValue<int>("BaseDocEntry");
                var baseDocLineNumber = subPickLine.GetValue<int>("BaseDocLineNum");
                // A line copied from a base document cannot exceed what is still open. For
                // example, OpenQuantity 10 with Quantity 7 already picked leaves a target of 3, so
                // scanning 4 throws. Serial scans compare their count of numbers, and the values
                // are cast to decimal before comparing.
                if (baseDocEntry > 0 && baseDocLineNumber > -1)
                {
                    var targetQty = subPickLine.GetValue<double>("OpenQuantity") - subPickLine.GetValue<double>("Quantity");
                    if ((decimal)(bittype.Equals("SN") ? distNumbersList.Count : fQty) > (decimal)targetQty)
                        throw new Exception(string.Format(Translator.Translate("Cannot pick more than {0}"), targetQty));
                }

                // One bin is used for every number in this scan.
                int binAbsEntry = BinItem["BinAbsEntry"];

                // Holds the id of the sub-line touched in each pass, so the bin allocation below
                // links to it.
                var lineId = 0;

                foreach (string distNumber in distNumbersList)
                {
                    SubBusinessItemContainer subPickBin = null;


                    #region find bin
                    // For bin items, a sub-line with the same number and no Location yet is
                    // preferred; otherwise the sub-line is matched by number and bin.
                    if (isBin)
                    {
                        subPickBin = subPickLine.SubLines.FirstOrDefault(prp => prp.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase) &&
                        string.IsNullOrEmpty(prp["Location"]));
                        if (subPickBin == null)
                            subPickBin = BusinessItemTools.GetExistingSubLine(subPickLine, distNumber, BinItem["BinAbsEntry"]);
                    }
                    else
                        subPickBin = BusinessItemTools.GetExistingSubLine(subPickLine, distNumber, BinItem["BinAbsEntry"]);
                    #endregion
                    var isSerial = bittype.Equals("SN");

                    

                    // Existing sub-lines of non-catch-weight items are increased in place;
                    // catch-weight scans always go on to append a new sub-line.
                    if (subPickBin != null && isCatchWeightItem == false)
                    {
                        subPickBin["Quantity"] += fQty;
                        lineId = subPickBin["LineId"];
                        // Sub-lines flagged InDb show "picked/open", while new ones show only the
                        // picked quantity.
                        if (subPickBin.GetValue<bool>("InDb", false))
                        {
                            subPickBin["DisplayQty"] = String.Format("{0}/{1}", subPickBin["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), subPickBin["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                            if (String.IsNullOrEmpty(subPickBin["Location"]))
                                subPickBin["Location"] = isBin ? WarehouseExtensions.BinCode(wmsConnection, binAbsEntry) : whsCode;
                        }
                        else
                        {
                            subPickBin["DisplayQty"] = subPickBin["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                        }

                        // A serial sub-line whose quantity goes above 1 means the same serial was
                        // scanned again, so it throws.
                        if (isSerial && (subPickBin["Quantity"] > 1))
                            throw new Exception(Translator.Translate(string.Format("This serial already picked")));
                        if (bittype.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Serialization data is copied onto the sub-line only after
                            // verification succeeds.
                            if (SerializationTool.VerifySerializationData(subPickBin, BinItem))
                                SerializationTool.CopySerializationData(subPickBin, BinItem);

                        }
                    }
                    else
                    {
                        // For catch-weight items, the existing sub-line's open quantity is reduced
                        // by the scan and never goes below zero: open 5 with a scan of 8 gives -3,
                        // which is stored as 0.
                        if (subPickBin != null && isCatchWeightItem && subPickBin["OpenQuantity"] > 0)
                        {
                            double openQty = (double)((decimal)subPickBin["OpenQuantity"] - (decimal)fQty);
                            subPickBin["OpenQuantity"] = openQty >= 0 ? openQty : 0;
                            if (subPickBin.GetValue<bool>("InDb", false))
                                subPickBin["DisplayQty"] = String.Format("{0}/{1}", subPickBin["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), subPickBin["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                            else
                                subPickBin["DisplayQty"] = subPickBin["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                        }

                        // A new sub-line is always appended in this branch, even after an existing
                        // catch-weight sub-line was adjusted.
                        subPickBin = new SubBusinessItemContainer();
                        subPickBin["Quantity"] = (double)fQty;
                        subPickBin["QuantityCatchWeight"] = BinItem.GetValue<double>("QuantityCatchWeight", 0);
                        subPickBin["OpenQuantity"] = 0;
                        subPickBin["DisplayQty"] = subPickBin["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                        subPickBin["DistNumber"] = distNumber;

                        subPickBin["BinAbs"] = binAbsEntry;
                        subPickBin["Location"] = isBin ? WarehouseExtensions.BinCode(wmsConnection, binAbsEntry) : whsCode;
                        // The id is the sub-line count before adding, so ids follow position: with
                        // 3 sub-lines the new one gets 3.
                        subPickBin["LineId"] = lineId = subPickLine.SubLines.Count;
                        subPickBin["InDb"] = false;

                        if (bittype.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                            SerializationTool.CopySerializationData(subPickBin, BinItem);

                        subPickLine.SubLines.Add(subPickBin);

                    }

                    //call for checkpoint validation
                    CheckPointValidationManager.Manager.ExecuteValidation(wmsConnection, Request, TransactionWMS.gtWMSInventoryDocument, CheckPointValidationManager.Manager.GetCheckPointPickedType(bittype),
                      parameters, BinItem, subPickLine, subPickLine.UserFields);

                    // Called once for each number; it passes the scanned item's own Quantity and
                    // DistNumber fields, not the current loop number.
                    CatchWeightManager.Manager.PrintingCatchWeightLabel(wmsConnection ,"16_CatchWeight", printerName, itmCode, BinItem["Quantity"], BinItem.GetValue<double>("QuantityCatchWeight", 0) , BinItem["DistNumber"], parameters["CardCode"]);

                    #region update SubLine
                    // Bin allocations are keyed by bin and sub-line id. A matching allocation is
                    // increased; otherwise a new one is created with its BinCode looked up.
                    if (isBin)
                    {
                        var binSubLine = BusinessItemTools.GetBinFromLine(subPickLine, binAbsEntry, lineId);
                        if (binSubLine != null)
                        {
                            binSubLine["Quantity"] += fQty;
                        }

                        else
                        {
                            binSubLine = new SubBusinessItemContainer();
                            binSubLine["BinAbsEntry"] = binAbsEntry;
                            binSubLine["BinCode"] = WarehouseExtensions.BinCode(wmsConnection, binAbsEntry);
                            binSubLine["Quantity"] = (double)fQty;
                            binSubLine["LineId"] = lineId;

                            subPickLine.BinAllocations.Add(binSubLine);
                        }
                    }
                    #endregion
                }
                #region update pick line
                {
                    // The line grows by the quantity for each number; fQty is fixed at 1 for
                    // serial scans, so they add the number of serials scanned.
                    subPickLine.Properties["Quantity"] += distNumbersList.Count * fQty;

                    // Copies every scanned-item field whose name starts with "OcrCode" onto the
                    // line.
                    BusinessItemTools.CopyDimensions(subPickLine, BinItem.Header.Where(pr => pr.Name.StartsWith("OcrCode")));
                    // Recalculates the line's quantity properties from the new Quantity, so it has
                    // to run after the increase above.
                    HelperQty helperQty = new HelperQty(parameters, subPickLine.Properties, Connection, subPickLine["ItemCode"], subPickLine["WMSLineNum"]);
                    helperQty.SetQuantityProperty();
                }
                #endregion
            }

            #region return        
            // Sends back the whole modified document with status 200, serialized by the JSON
            // formatter.
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ObjectContent<BusinessItem>(parameters, new System.Net.Http.Formatting.JsonMediaTypeFormatter())
            };
            return response;

            #endregion

        }

       
    }
}
