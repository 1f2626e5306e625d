/*
 * Handles one selected or scanned line of a purchase-order return: it works out a quantity, and
 * sometimes a unit of measure, then either posts the line at once or returns a workflow for the
 * user to finish. The quantity comes from the decoder first, and for ManageType B lines without
 * one it is looked up from the item's UoM barcodes. When automatic quantity is allowed, the
 * ReturnItem workflow is built in-process and its bound item is filled. If a distribution number
 * and any needed bin are already known, the item is validated, processed and answered with the
 * updated parent as JSON; otherwise the ReturnItem workflow itself is returned.
 */
using CylaLia.Base.Serialization;
namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.Barcode.Decoder;
    using CylaLia.Base.CustomQuery;
    using CylaLia.Base;
    using CylaLia.Connection;
    using CylaLia.Tools.CustomQuery.Configuration;
    using CylaLia.WebAPI.Model;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.Helper;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using CylaLia.WebAPI.Tools;
    using CylaLia.WebAPI.Tools.Extensions;
    using System.Linq;
    using System.Web.Http;
    using System;
    using CylaLia.Tools.CustomQuery;
    using CylaLia.WebAPI.Model.BusinessItem.Base;
    using System.Net.Http;
    using System.Net;
    using System.Net.Http.Formatting;
    using CylaLia.Tools.Documents;
    using CylaLia.WebAPI.Model.UI.Workflows;
    using System.Collections.Generic;

    [TimeActionFilter]
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// parent is the return document and line the chosen row; preferredDecoder, when not null,
        /// replaces the controller's Decoder, and an empty scanValueRawData leaves Quantity at 0
        /// until the barcode lookup below.
        /// </summary>
        HttpResponseMessage ActionDoWithLine(WMSConnection conn, BusinessItem parent, SubBusinessItemContainer line, BarcodeDecoder preferredDecoder, string scanValueRawData = "", string printerName = "", bool confirQtyWhenScan = false, string batchSerial = "")
        {
            if (line != null)
            {

                string ItemCode = line.Properties["ItemCode"];
                // WMSLineNum is passed to each Workflow call so the ReturnItem workflow is built
                // for this exact line.
                int WMSLineNum = (int)line.Properties["WMSLineNum"];


                double Quantity = 0;
                string UomCode = string.Empty;

                BarcodeDecoder decoder = preferredDecoder == null ? Decoder : preferredDecoder;

                if (!String.IsNullOrEmpty(scanValueRawData))
                {
                    // Parsing must happen before GetQuantity and the item identifier lookup, which
                    // read from the parsed scan.
                    decoder.Parse(scanValueRawData);
                    Quantity = decoder.GetQuantity();
                }




                // Only batch-managed lines whose scan carried no quantity get a quantity from the
                // item's unit-of-measure barcodes.
                if (Quantity <= 0 && line["ManageType"].ToString().Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    string ItemIdentifier = decoder.GetItemCodeIdentifier();
                    // With no identifier decoded, the whole raw scan is used as the barcode to
                    // look up.
                    if (String.IsNullOrEmpty(ItemIdentifier))
                        ItemIdentifier = decoder.RawData;
                    int UomEntry = Connection.GetItemUomGroupEntry(ItemCode);
                    // A UoM group entry of -1 means the lookup cannot be done, so the quantity
                    // defaults to 1.
                    if (UomEntry > -1)
                    {
                        Quantity = Connection.GetItemDefaultQtyFromUomBarcode(ItemCode, ItemIdentifier, UomEntry);
                        string CorrectUomCode = Connection.GetItemUomCodeFromUomBarcode(ItemCode, ItemIdentifier, UomEntry);
                        if (!String.IsNullOrEmpty(CorrectUomCode))
                        {
                            UomCode = CorrectUomCode;
                        }
                    }
                    else
                        Quantity = 1;
                }

                // With ReturnPOForceManualQty set, or with a non-serial line and no positive
                // quantity, the code skips to the final Workflow call so the user enters the
                // quantity.
                if (!CustomConfiguration.ReadBoolValue("ReturnPOForceManualQty") && (line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase) || Quantity > 0))
                {
                    // For serialized items, when the quantity must be confirmed on scan, the
                    // serialization workflow is returned and nothing is posted here.
                    if (confirQtyWhenScan && Connection.IsSerializationInstalled && Connection.IsSerializedItem(ItemCode))
                    {
                        string distributionNumber = line.Properties["DistNumber"];
                        var businessItemWorkflow = SerializationTool.GetDynamicSerializationWorkflow(this, ItemCode, distributionNumber, parent["WhsCode"], "", "", (TransactionWMS)parent["TransactionWMS"]);
                        return ResponseTools.GetWorkflowResponse(businessItemWorkflow);
                    }
                    var workflowResult = Workflow(parent, "ReturnItem", decoder, WMSLineNum, scanValueRawData);
                    // The auto-post path runs only when the workflow response carries a Workflow
                    // object; any other content drops through to the final return.
                    if (workflowResult.Content is System.Net.Http.ObjectContent<Workflow> response)
                    {
                        BusinessItem workflowValue = (response.Value as Workflow).DataBinding.Object;
                        // The scanned or barcode-derived quantity overrides whatever the workflow
                        // prefilled.
                        workflowValue["Quantity"] = Quantity;
                        if (!String.IsNullOrEmpty(UomCode))
                        {
                            // The barcode's UoM code is written onto the line itself, not the
                            // workflow item.
                            line.Properties["UoM"] = UomCode;
                        }
                        // Posting needs a distribution number, plus a nonzero BinAbsEntry when
                        // bins are enabled; otherwise the workflow is returned for completion.
                        if (!String.IsNullOrEmpty(workflowValue["DistNumber"]) && ((workflowValue["BinEnabled"] && workflowValue["BinAbsEntry"] != 0) || !workflowValue["BinEnabled"]))
                        {
                            try
                            {
                                if (workflowValue["Type"].ToString().Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // The batch check uses a different custom query when PF is
                                    // installed.
                                    QueryTypeEnum queryType = conn.IsPFInstalled ? QueryTypeEnum.ReturnItemFromPFBatch : QueryTypeEnum.ReturnItemBatchFromPO;
                                    if (!CustomQueryManager.Manager.ValidScannerValue(workflowValue["DistNumber"], conn, Request, TransactionWMS.Return, queryType, parent, workflowValue, userFields: workflowValue.UserFields))
                                        throw new Exception(Translator.Translate("Incorrect BatchNumber"));
                                    workflowValue["SerializationDataSelected"] = true;

                                    if (!confirQtyWhenScan)
                                    {
                                        if (!String.IsNullOrEmpty(batchSerial))
                                        {
                                            string serialToFind = batchSerial;
                                            BusinessItem selectedPOItemData = workflowValue;
                                            var serials = new List<string>();

                                            // Both header values are read as int; they guard
                                            // against adding serials to a line with nothing left.
                                            int bisqty = selectedPOItemData.Header.GetValue<int>("Quantity"), bisoquty = selectedPOItemData.Header.GetValue<int>("OpenQuantity");


                                            // Header Quantity 0 with OpenQuantity 0 throws;
                                            // Quantity 5 with OpenQuantity 0 continues.
                                            if ((bisoquty == 0 && bisqty == bisoquty)) throw new Exception("Already selected all serials");

                                            // A Serials child is created on first use so the
                                            // lookup below finds one.
                                            if (selectedPOItemData.Childs.Count(c => c.Id.Equals("Serials", StringComparison.InvariantCultureIgnoreCase)) == 0)
                                                selectedPOItemData.Childs.Add(new SubBusinessItem() { Id = "Serials" });

                                            SubBusinessItem sbi = selectedPOItemData.Childs.FirstOrDefault(c => c.Id.Equals("Serials", StringComparison.InvariantCultureIgnoreCase));


                                            // The list holds only batchSerial, so one serial line
                                            // with an empty SNCode is appended.
                                            serials.Add(batchSerial);
                                            foreach (string s in serials.ToArray())
                                            {
                                                var serialLine = new SubBusinessItemContainer();
                                                serialLine["SN"] = s;
                                                serialLine["SNCode"] = "";
                                                sbi.Properties.Add(serialLine);
                                                Quantity++;
                                            }
                                        }
                                    }
                                }
                                else if (workflowValue["Type"].ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase) && !CustomQueryManager.Manager.ValidScannerValue(workflowValue["DistNumber"], conn, Request, TransactionWMS.Return, QueryTypeEnum.ReturnItemSNFromPO, parent, workflowValue, userFields: workflowValue.UserFields))
                                {
                                    throw new Exception(Translator.Translate("Incorrect Serial Number"));
                                }
                                // The parent and the filled item are processed together, with
                                // printerName passed on.
                                ProcessItemWorkflow(new BusinessItemPlaceholder { BusinessItems = new List<BusinessItem> { parent, workflowValue } }, printerName);
                                // HelperQty recalculates the line's quantity properties using the
                                // WMSLineNum from the workflow item.
                                HelperQty helper = new HelperQty(parent, line.Properties, Connection, ItemCode, workflowValue["WMSLineNum"]);
                                helper.SetQuantityProperty();


                                var httpResponse = new HttpResponseMessage(HttpStatusCode.OK);
                                // The updated parent is returned as JSON with status 200.
                                httpResponse.Content = new ObjectContent<BusinessItem>(parent, new JsonMediaTypeFormatter());

                                return httpResponse;
                            }
                            catch (Exception e)
                            {
                                // An inner exception whose message is "UDF_Filled" is swallowed,
                                // so control reaches the final Workflow call and the user gets the
                                // workflow instead of an error.
                                if (e.InnerException == null || !e.InnerException.Message.Equals("UDF_Filled"))
                                    throw e;
                            }
                        }
                    }
                }
                // Fallback for manual quantity, missing data or suppressed failures: the
                // ReturnItem workflow response for this line.
                return Workflow(parent, "ReturnItem", decoder, WMSLineNum, scanValueRawData);
            }
            // Reached only when line is null.
            throw new Exception(base.Translator.Translate("Line was not found"));
        }


    }
}
