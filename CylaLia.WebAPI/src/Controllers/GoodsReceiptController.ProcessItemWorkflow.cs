/*
 * Handles a PUT request that books one scanned receipt entry into a goods-receipt document and
 * sends the updated document back as JSON. The request body holds two business items: the document
 * placeholder first and the scanned entry second, which carries the item code, quantity,
 * warehouse, bin, distribution number and type. The method checks the input, finds or creates the
 * matching document line, and runs the UDF steps on that line. It then either hands catch-weight
 * items to CatchWeightManager or merges the quantity into a sub-line and bin allocation, and last
 * runs checkpoint validation and raises the line total.
 */
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Base.Managers;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.UDF;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.SAP;
using CylaLia.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using static CylaLia.Base.UDF.UDFAutoSelectManager;
using static CylaLia.Base.UDF.UDFConfigReader;
using static CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum;
using static CylaLia.WebAPI.Tools.ControllerTools;
using TransactionWMS = CylaLia.Tools.Documents.TransactionWMS;




namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        [HttpPut, Route("api/GoodsReceipt/ProcessWorkflow")]
        public HttpResponseMessage ProcessItemWorkflow([FromBody] BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            int wmsLineNum;
            var connection = Request.GetWMSConnection();

            // Expects at least two business items; index 0 is the document being built and index 1
            // is the scanned entry.
            var placeHolder = items.BusinessItems[0];
            var docItem = items.BusinessItems[1];

            var itmCode = (string)docItem["ItemCode"];
            var catchWeightItem = connection.IsCatchWeightItem(itmCode);
            // Serialized items are forced to quantity 1 before the check below, so a serial scan
            // always passes it.
            bool isSerializedItem = connection.IsSerializationInstalled && connection.IsSerializedItem((string)docItem["ItemCode"]);
            if (isSerializedItem)
                docItem.Header["Quantity"] = 1;
            if (docItem.Header["Quantity"] <= 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be greater than zero"));

            // A catch-weight entry must give a whole number of partial inventory units; for
            // example 2.5 is rejected and 3 is accepted.
            if (catchWeightItem && !CommonTools.Manager.IsInteger(docItem.Header.GetValue<double>("QuantityCatchWeight")))
            {
                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Partial Inventory Unit invalid. Please enter a whole-number in the {0} field"), docItem["UoMCatchWeight"]));
            }

            wmsLineNum = (int)docItem["WMSLineNum"];
            string binWhs = (string)docItem["WhsCode"];
            string recType = (string)docItem["Type"];
            // Serial entries ("SN", compared case-sensitively) always count as 1; any other type
            // uses the entered quantity.
            double recQty = recType.Equals("SN") ? 1 : (double)docItem["Quantity"];
            bool hasBin = (bool)docItem["BinEnabled"];

            if (catchWeightItem && placeHolder.Header.GetValue<bool>("EnableArea"))
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));

            // The Exists test makes sure the SerializedItem property is present before it is read;
            // when it is true, the save-draft button is hidden.
            if (((List<BusinessProperty>)docItem.Header).Exists(k => k.Name.EqualsICIC("SerializedItem") && (bool)docItem["SerializedItem"]))
                placeHolder["ShowBtnSaveDraft"] = false;

            SubBusinessItemContainer existingLinePH = null;
            // A WMSLineNum above -1 points at a document line. Childs[0] is created if needed; if
            // no line has that number, AddNewItem adds one, returns the new placeholder and the
            // new number, and the search is repeated. With -1, the line is instead matched by
            // DistNumber against the item code, ignoring case.
            if (wmsLineNum > -1)
            {
                if (placeHolder.Childs.Count == 0)
                    placeHolder.Childs.Add(new SubBusinessItem() { });
                existingLinePH = placeHolder.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);
                if (existingLinePH == null)
                {
                    placeHolder = ControllerTools.GoodsReceipt.Manager.AddNewItem(Request, placeHolder, docItem.Header["ItemCode"], docItem.Header["WhsCode"], connection, out wmsLineNum);
                    existingLinePH = placeHolder.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);
                }

            }
            else
                existingLinePH = placeHolder.Childs[0].Properties.FirstOrDefault(p => p.Properties.GetValue<string>("DistNumber").Equals(itmCode, StringComparison.InvariantCultureIgnoreCase));

            // The line must have been found here, because its UserFields are read below; extra
            // fields are loaded first so the UDF auto-select, required check and validation see
            // them.
            ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.InventoryPosting, placeHolder, existingLinePH, connection);
            UDFAutoSelectManager.Manager.Execute(Request, connection, placeHolder, ConfigTransactionType.SubLine, existingLinePH);
            HelperUDF.Manager.CheckRequiredUDF(connection, ConfigTransactionType.SubLine, existingLinePH, null);
            UDFChecking.Manager.ValidatingUDFData(connection, ConfigTransactionType.SubLine, existingLinePH.UserFields);

            // A bin abs entry of zero or less is treated as "no bin" by the checks below.
            var recBinAbsEntry = connection.BinAbsEntry(docItem.Header.GetValue<string>("BinCode"), docItem.Header.GetValue<string>("WhsCode"));
            string distNumber = (string)docItem.Header["DistNumber"];
            // The inner exception message "Required_Filled" marks this as a missing-field error.
            if (string.IsNullOrEmpty(distNumber))
                throw new Exception(Translator.Translate($"DistNumber cannot be empty"), new Exception("Required_Filled"));

            
            // Bin-enabled warehouses need a bin unless the
            // GoodsReceipEnableAddingItemWithEmptyBinCode setting allows an empty one.
            if (hasBin && recBinAbsEntry <= 0 && !CustomConfiguration.ReadBoolValue("GoodsReceipEnableAddingItemWithEmptyBinCode"))
                throw new Exception(Translator.Translate($"BinCode cannot be empty"), new Exception("Required_Filled"));


            // Sub-lines are matched on both distribution number and bin, so the same batch in two
            // bins gives two sub-lines.
            var existingSubLinePH = BusinessItemTools.GetExistingSubLine(existingLinePH, distNumber, recBinAbsEntry);
            SubBusinessItemContainer newLinePH = null;
            int lineId = 0;

            if (catchWeightItem)//za catch weight
            {
                // Catch-weight items pass AddNewSubLine as a callback and skip the sub-line and
                // bin handling below; lineId stays 0 for them.
                CatchWeightManager.Manager.AddSubLineReceiptTransaction(connection, placeHolder, docItem, existingLinePH, AddNewSubLine, printerName, Translator);
            }
            else
            {
                if (existingSubLinePH != null)
                {
                    //dodanie ilości do istniejącej podlinii
                    existingSubLinePH["Quantity"] += recQty;
                    // DisplayQty is rebuilt from the new total using the SAP quantity format, so
                    // it stays in step with Quantity.
                    existingSubLinePH["DisplayQty"] = existingSubLinePH["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo);
                    lineId = existingSubLinePH["LineId"];

                    // A second scan of the same serial raises the total to 2 and is refused; the
                    // total has already been raised when the exception is thrown.
                    if (recType.Equals("SN") && existingSubLinePH["Quantity"] > 1)
                        throw new Exception(Translator.Translate($"This serial already picked"));

                    if (recType.Equals("BN"))
                    {
                        // For batches, required custom fields are checked before their values are
                        // copied onto the sub-line.
                        var customFieldReader = new CustomFieldWorkflowReader(connection, TransactionWMS.InventoryPosting, CustomFieldItemTypeEnum.Batch);
                        customFieldReader.CheckRequiredFields(docItem);
                        customFieldReader.UpdateSubLine(connection, existingSubLinePH, docItem);
                    }

                    AddSerializationData(connection, Session, docItem, existingSubLinePH);

                    // A sub-line whose total comes to zero is removed from the line.
                    if (existingSubLinePH["Quantity"] == 0)
                        existingLinePH.SubLines.Remove(existingSubLinePH);
                }
                else
                {
                    //nowa podlinia (distributed number)
                    newLinePH = AddNewSubLine(connection, placeHolder, docItem, existingLinePH);
                    AddSerializationData(connection, Session, docItem, newLinePH);

                    existingLinePH.SubLines.Add(newLinePH);
                    // The new sub-line's LineId ties the bin allocation below to it.
                    lineId = (int)newLinePH["LineId"];
                }

                //Bin
                if (hasBin)
                {
                    // Bin rows are keyed by bin abs entry and sub-line id; a matching row only has
                    // its quantity raised.
                    SubBusinessItemContainer newPHBin = BusinessItemTools.GetBinFromLine(existingLinePH, recBinAbsEntry, lineId);
                    if (newPHBin != null) // jezeli jest taki bin w podlinii
                    {
                        newPHBin["Quantity"] += recQty; // nowa ilość
                    }
                    else
                    {
                        // A new bin row is only added for a non-zero bin entry, so a receipt
                        // allowed without a bin records no allocation.
                        if (recBinAbsEntry != 0)
                        {
                            newPHBin = new SubBusinessItemContainer();
                            newPHBin["BinAbsEntry"] = recBinAbsEntry;
                            newPHBin["BinCode"] = docItem["BinCode"];
                            newPHBin["Quantity"] = recQty;
                            newPHBin["LineId"] = lineId;
                            ((List<SubBusinessItemContainer>)existingLinePH.BinAllocations).Add(newPHBin); // dodaj nowy wiersz binów
                        }
                    }

                }
            }

            // Runs for both the catch-weight and the normal path, with the check type taken from
            // the entry type.
            CheckPointValidationManager.Manager.ExecuteValidation(connection, Request, TransactionWMS.InventoryPosting, CheckPointValidationManager.Manager.GetCheckPointPickedType(recType), placeHolder, docItem, existingLinePH, existingLinePH.UserFields);

            // The line total grows on every path; for example, a line at 5 that receives 3 becomes
            // 8.
            existingLinePH.Properties["Quantity"] += recQty;
            // Copies the entry's dimension properties, those whose names start with "OcrCode",
            // onto the line.
            BusinessItemTools.CopyDimensions(existingLinePH, docItem.Header.Where(pr => pr.Name.StartsWith("OcrCode")));
            var qtyPropsHelper = new HelperQty(placeHolder, existingLinePH.Properties, Connection, existingLinePH["ItemCode"], docItem.Header["WMSLineNum"]);

            // Recalculates the line's quantity properties after the total changes.
            qtyPropsHelper.SetQuantityProperty();
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            // The whole document placeholder is returned, not only the changed line.
            response.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(placeHolder, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
        

    }
}
