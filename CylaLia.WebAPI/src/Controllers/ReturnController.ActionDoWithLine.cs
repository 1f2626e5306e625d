/*
 * Handles one scanned return line: it works out a quantity and unit of measure from the scan, then
 * either returns a workflow for the client or commits the line and returns the updated document.
 * The quantity comes from the parsed barcode, or for batch-managed lines from the item's UoM
 * barcode lookup. When automatic handling applies, a "ReturnItem" preview is built by Workflow,
 * validated through custom queries for batch or serial numbers, and merged into the parent by
 * ProcessItemWorkflow. HelperQty then recalculates the line's quantities. Cases that can't be
 * handled automatically end in the default item workflow.
 */
using CylaLia.Barcode.Decoder;
using static CylaLia.Base.Tools.BatchTools;
using CylaLia.Base.Tools;
using CylaLia.Core2.DI;
using CylaLia.Base.CustomQuery;
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;

using CylaLia.Base.Serialization;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns one of four things: a serialization workflow, the bin-selection preview, the
        /// refreshed parent as JSON, or the default "ReturnItem" workflow. The line must carry
        /// ItemCode and WMSLineNum; a null line throws.
        /// </summary>
        private HttpResponseMessage ActionDoWithLine(WMSConnection conn, BusinessItem parent, SubBusinessItemContainer line, BarcodeDecoder preferredDecoder, string scanValueRawData = "", string printerName = "", bool confirQtyWhenScan = false, string batchSerial = "")
        {

            // Falls back to the controller's Decoder. The same instance is parsed here and later
            // passed to Workflow, so its parse state carries into the preview.
            BarcodeDecoder decoder = preferredDecoder == null ? Decoder : preferredDecoder;
            if (line != null)
            {
                string ItemCode = line.Properties["ItemCode"];
                int WMSLineNum = (int)line.Properties["WMSLineNum"];
                double Quantity = 0;
                string UoMCode = string.Empty;
                // Without raw scan data, Quantity stays 0. Only the batch fallback below or a
                // serial-managed line can then lead to automatic processing.
                if (!string.IsNullOrEmpty(scanValueRawData))
                {
                    decoder.Parse(scanValueRawData);
                    Quantity = decoder.GetQuantity();
                }
                // Batch-managed lines whose barcode gives no positive quantity take it from the
                // item's UoM barcode. The lookup key is the decoder's item identifier, or the
                // whole raw scan when none was found. Example: an item with no UoM group (entry
                // -1) gets Quantity 1.
                if (Quantity <= 0 && line["ManageType"].ToString().Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    string itemCode = decoder.GetItemCodeIdentifier();
                    if (string.IsNullOrEmpty(itemCode)) itemCode = decoder.RawData;

                    int uomEntry = ItemsExtensions.GetItemUomGroupEntry(Connection, ItemCode);
                    if (uomEntry > -1)
                    {
                        Quantity = ItemsExtensions.GetItemDefaultQtyFromUomBarcode(Connection, ItemCode, itemCode, uomEntry);
                        string UoMCodeFromDecoder = ItemsExtensions.GetItemUomCodeFromUomBarcode(Connection, ItemCode, itemCode, uomEntry);
                        // UoMCode stays empty unless the barcode lookup returns a code, which is
                        // then written to the line's "UoM" below.
                        if (!String.IsNullOrEmpty(UoMCodeFromDecoder)) UoMCode = UoMCodeFromDecoder;
                    }
                    else
                    {
                        Quantity = 1;
                    }
                }

                // Processing is skipped when ReturnForceManualQty is set, or when a non-serial
                // line still has a quantity of zero or less. Those cases fall through to the
                // default workflow.
                if (!CustomConfiguration.ReadBoolValue("ReturnForceManualQty") && (line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase) || Quantity > 0))
                {
                    // When a confirmation is requested, serialization is installed and the item is
                    // serialized, the serialization workflow is returned instead of a preview. It
                    // uses the line's DistNumber and the parent's WhsCode and TransactionWMS.
                    if (confirQtyWhenScan && Connection.IsSerializationInstalled && ItemsExtensions.IsSerializedItem(this.Connection, ItemCode))
                    {
                        string distNumber = line.Properties["DistNumber"];
                        return ResponseTools.GetWorkflowResponse(SerializationTool.GetDynamicSerializationWorkflow(this, ItemCode, distNumber, parent["WhsCode"], "", "", (TransactionWMS)parent["TransactionWMS"]));

                    }
                    else
                    {
                        //Get preview
                        HttpResponseMessage message = Workflow(parent, "ReturnItem", decoder, WMSLineNum, scanValueRawData);

                        // Only a response wrapping a Workflow is processed further. Any other
                        // response falls through, and the default workflow call builds the preview
                        // again.
                        if (message.Content is ObjectContent<Workflow> objectContent)
                        {

                            Workflow workflow = (objectContent.Value as Workflow);

                            dynamic dataBinding = workflow.DataBinding.Object;
                            // dataBinding and item below both come from this workflow's
                            // DataBinding.Object, so the quantity set here is what
                            // ProcessItemWorkflow receives.
                            dataBinding["Quantity"] = Quantity;
                            if (!string.IsNullOrEmpty(UoMCode))
                                line.Properties["UoM"] = UoMCode;

                            BusinessItem item = (objectContent.Value as Workflow).DataBinding.Object;

                            // When the preview still needs a bin chosen, it is returned to the
                            // client unprocessed.
                            if ((bool)item["ShowBinSelection"])
                            {
                                return message;
                            }


                            // Only a preview that carries a DistNumber is validated and committed
                            // here. Otherwise the default workflow is returned.
                            if (!string.IsNullOrEmpty(item["DistNumber"]))
                            {
                                try
                                {

                                    //check Batch
                                    if (item["Type"].ToString().Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // The batch queue ordering is stored on the preview before
                                        // validation. The validation query receives the parent,
                                        // the preview and its user fields.
                                        item["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(conn, ItemCode, "T2");
                                        if (!CustomQueryManager.Manager.ValidScannerValue(item["DistNumber"], conn, Request, TransactionWMS.WindowsServiceInventoryCountingIn, QueryTypeEnum.CS_BatchValidation, parent, item, userFields: item.UserFields))
                                            throw new Exception(Translator.Translate("Incorrect BatchNumber"));

                                        item["SerializationDataSelected"] = true;

                                        //Select distNumber in preview
                                        if (!confirQtyWhenScan)
                                        {
                                            // A given batchSerial is added as one SN entry under a
                                            // "Serials" child, which is created first when
                                            // missing.
                                            if (!string.IsNullOrEmpty(batchSerial))
                                            {
                                                List<string> serials = new List<string>() { batchSerial };
                                                var headerQuantity = item.Header.GetValue<int>("Quantity");
                                                var headerOpenQty = item.Header.GetValue<int>("OpenQuantity");
                                                // Throws only when header Quantity and OpenQuantity
                                                // are both zero.
                                                if (headerOpenQty == 0 && headerQuantity == headerOpenQty)
                                                    throw new Exception("Aready selected all serials");
                                                if (item.Childs.Count(c => c.Id.Equals("Serials", StringComparison.InvariantCultureIgnoreCase)) == 0)
                                                    item.Childs.Add(new SubBusinessItem() { Id = "Serials" });
                                                var childelemnt = item.Childs.FirstOrDefault(c => c.Id.Equals("Serials", StringComparison.InvariantCultureIgnoreCase));
                                                foreach (string serial in serials)
                                                {
                                                    SubBusinessItemContainer serialLine = new SubBusinessItemContainer();
                                                    serialLine["SN"] = serial;
                                                    serialLine["SNCode"] = "";
                                                    childelemnt.Properties.Add(serialLine);
                                                    Quantity++;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Serial Validation
                                        if (item["Type"].ToString().Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                                            if (!CustomQueryManager.Manager.ValidScannerValue(item["DistNumber"], conn, Request, TransactionWMS.WindowsServiceInventoryCountingIn, QueryTypeEnum.CS_SerialValidation, parent, item, userFields: item.UserFields))
                                            {
                                                // Serial-type previews go through
                                                // CS_SerialValidation. Types other than BN and SN
                                                // are not validated.
                                                throw new Exception(Translator.Translate("Incorrect Serial Number"));
                                            }
                                    }


                                    //Put Preview To original line
                                    ProcessItemWorkflow(new BusinessItemPlaceholder() { BusinessItems = new List<BusinessItem>() { parent, item } }, printerName);

                                    //Refresh binding
                                    HelperQty helperQty = new HelperQty(parent, line.Properties, Connection, ItemCode, item["WMSLineNum"]);
                                    // After the preview is merged into the parent, HelperQty
                                    // recalculates the original line's quantity properties for the
                                    // preview's WMSLineNum.
                                    helperQty.SetQuantityProperty();


                                    // The body is the whole parent item serialized as JSON, not a
                                    // workflow, so the client receives the updated document.
                                    HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
                                    response.Content = new ObjectContent<BusinessItem>(parent, new JsonMediaTypeFormatter());

                                    return response;
                                }
                                catch (Exception ex)
                                {
                                    // An exception whose inner message is "UDF_Filled" is
                                    // swallowed, and control continues to the default workflow.
                                    // Every other exception is rethrown.
                                    if (ex.InnerException == null || !ex.InnerException.Message.Equals("UDF_Filled"))
                                        throw ex;
                                }
                            }
                        }
                    }
                }
                //Default item selection
                return Workflow(parent, "ReturnItem", decoder, WMSLineNum, scanValueRawData);
            }

            // Reached only when no line was passed in.
            throw new Exception(Translator.Translate("Line was not found"));

        }
    }

}
