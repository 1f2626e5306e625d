/*
 * Records one scan against a return purchase-order document and returns the updated document
 * state. The request carries two business items: the document state first and the scan header
 * second. The method checks the scanned quantity and finds or creates the matching document line.
 * For a batch with serialization enabled, it may stop early and return a serialization workflow.
 * Otherwise it merges each scanned code into the line's sub-lines and bin allocations, runs
 * validation and label printing, raises the line total, and sends the whole state item back as
 * JSON.
 */
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Serialization;
namespace CylaLia.WebAPI.Controllers
{
   using CylaLia.Base;
   using static CylaLia.Base.UDF.UDFAutoSelectManager;
   using static CylaLia.Base.UDF.UDFConfigReader;
   using CylaLia.Base.UDF;
   using CylaLia.Constants;
   using CylaLia.Base.ServiceLayer;
   using CylaLia.Base.CheckPointValidation;
   using CylaLia.Base.Extensions;
   using CylaLia.Base.Extensions.Http;
   using CylaLia.Base.Extensions.Warehouse;
   using CylaLia.Base.Session;
   using CylaLia.Base.Tools;
   using CylaLia.Connection;
   using CylaLia.Tools;
   using CylaLia.Tools.Documents;
   using CylaLia.Tools.WMSConfiguration;
   using CylaLia.WebAPI.Model;
   using CylaLia.WebAPI.Model.BusinessItem;
   using CylaLia.WebAPI.Model.BusinessItem.Base;
   using CylaLia.WebAPI.Model.Helper;
   using CylaLia.WebAPI.Model.Placeholders;
   using CylaLia.WebAPI.Model.TimeActionFilter;
   using CylaLia.WebAPI.Model.UI.Workflows;
   using CylaLia.WebAPI.Tools;
   using static CylaLia.WebAPI.Tools.ControllerTools;
   using CylaLia.WebAPI.Tools.Extensions;
   using System;
   using System.Collections.Generic;
   using System.Dynamic;
   using System.Linq;
   using System.Net;
   using System.Net.Http;
   using System.Web.Http;

   public partial class ReturnPOController : CylaLia.Base.BaseController
   {
      /// <summary>
      /// Accepts both PUT and GET. It reads items.BusinessItems[0] and [1], so the placeholder must
      /// hold at least two items. The result is an error response, a workflow response, or the
      /// updated state item.
      /// </summary>
      [HttpPut]
      [HttpGet]
      [Route("api/ReturnPO/ProcessWorkflow")]
      public HttpResponseMessage ProcessItemWorkflow([FromBody] BusinessItemPlaceholder items, string printerName = "")
      {
         var wmsConnection = Request.GetWMSConnection();
         // This reference may be replaced by the value AddNewItem returns. The response at the end
         // serializes whichever object it holds by then.
         var whStateItem = items.BusinessItems[0];
         var header = items.BusinessItems[1];
         int wmsLineNum = header["WMSLineNum"];
         string itemCode = header["ItemCode"];
         string whsCode = header["WhsCode"];
         string type = header["Type"];
         double stockQuantity = header["StockQuantity"];
         bool binEnabled = header["BinEnabled"];
         // Each code comes from splitting DistNumber on ';'. For example, "A;B;C" gives three
         // codes, and an empty string gives one empty code.
         List<string> codes = header.Header.GetValue<string>("DistNumber").Split(';').ToList();
         // A serial scan always counts 1 per code and ignores the header Quantity.
         double quantity = Convert.ToDouble(type.Equals("SN") ? 1 : header["Quantity"]);

         // The stock check only applies when Type is exactly "BN", and it throws rather than
         // returning an error response.
         if (quantity > stockQuantity && type.Equals("BN"))
            throw new Exception(Translator.Translate("Not enough stock quantity"));
         else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(header.Header.GetValue<string>("DistNumber")))
         {
            // A serial scan with no code is rejected before any document line is looked up.
            return ResponseTools.GetErrorResponse("Quantity must be greater than zero");
         }
         else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase) == false && quantity <= 0)
            return ResponseTools.GetErrorResponse("Quantity must be greater than zero");
         // poLine can stay null if no line matches the item code. The scan is then rejected after
         // the if block.
         SubBusinessItemContainer poLine = null;
         // A line number of -1 or less means no specific line was named. The line is then matched
         // by item code, ignoring case, and only if the state already has children.
         if (wmsLineNum > -1)
         {
            // Childs[0] must exist for the lookups below to index it.
            if (whStateItem.Childs.Count == 0)
               whStateItem.Childs.Add(new SubBusinessItem());
            poLine = whStateItem.Childs[0].Properties.FirstOrDefault(p => p.Properties[Fields.WMSLineNum] == wmsLineNum);
            if (poLine == null)
            {
               // wmsLineNum is an out argument set to the new line's number. The lookup
               // on the next line depends on that updated value.
               whStateItem = ReturnPO.Manager.AddNewItem(Request, whStateItem, header.Header[BusinessObjectInfo.prpItemCode], header.Header[BusinessObjectInfo.prpWhsCode], wmsConnection, out wmsLineNum, Session);
               poLine = whStateItem.Childs[0].Properties.FirstOrDefault(p => p.Properties[Fields.WMSLineNum] == wmsLineNum);
            }
         }
         else if (whStateItem.Childs.Count > 0)
            poLine = whStateItem.Childs[0].Properties.FirstOrDefault(p => p.Properties.GetValue<string>(BusinessObjectInfo.prpItemCode).Equals(header.Header[BusinessObjectInfo.prpItemCode], StringComparison.InvariantCultureIgnoreCase));

         // A batch with serialization enabled and no serialization data chosen yet does not record
         // anything. The client gets the standard serialization workflow instead.
         if (quantity > 0 && type.Equals("BN", StringComparison.InvariantCultureIgnoreCase) && header.Header.GetValue<bool>(BusinessObjectInfo.prpSerializationEnabled) && !header.Header.GetValue<bool>("SerializationDataSelected"))
         {
            try

            {
               var defaultSerializationUIGroup = ServiceLayerConnection.GetSericeLayerConnection(Connection, Session);
               Workflow w = SerializationTool.GetStandardSerializationWorkflow(this, header);
               return ResponseTools.GetWorkflowResponse(w);
            }
            catch (Exception)
            {
               // If building the workflow throws, serialization is switched off on the header. The
               // same request then records the scan as a plain batch.
               header.Header[BusinessObjectInfo.prpSerializationEnabled] = false;
            }

         }

         // When no line was found, everything in this block is skipped and the null check further
         // down returns "Item not found in document".
         if (poLine != null)
         {
            // UDF auto-selection and the required-UDF check both use the ReceiptPO configuration.
            // They run on the line before any quantity on it changes.
            UDFAutoSelectManager.Manager.Execute(Request, wmsConnection, whStateItem, ConfigTransactionType.ReceiptPO, poLine);
            HelperUDF.Manager.CheckRequiredUDF(wmsConnection, ConfigTransactionType.ReceiptPO, poLine);
            int baseDocEntry = poLine[BusinessObjectInfo.prpBaseDocEntry];
            int baseDocLineNum = poLine[BusinessObjectInfo.prpBaseDocLineNum];
            // The remaining-quantity limit only applies to lines tied to a base document. For
            // example, with open 10 and already counted 7, remainingQty is 3, so a batch quantity
            // of 4 throws.
            if (baseDocEntry > 0 && baseDocLineNum > -1)
            {
               double remainingQty = (poLine[BusinessObjectInfo.prpOpenQuantity] - poLine[BusinessObjectInfo.prpQuantity]);
               if ((decimal)quantity > ((decimal)remainingQty))
                  throw new Exception(string.Format(Translator.Translate("Cannot pick more than {0}"), remainingQty));
               // For serials the number of codes is compared instead. For example, four serial
               // codes against a remaining 3 throws.
               if ((type.EqualsICIC("SN") && codes.Count > ((decimal)remainingQty)))
                  throw new Exception(string.Format(Translator.Translate("Cannot pick more than {0}"), remainingQty));
            }

            // With bins disabled, -1 is stored as the bin on new sub-lines.
            int binAbsEntry = binEnabled ? (int)header["BinAbsEntry"] : -1;
            // Holds the line id of the sub-line touched in the current iteration. The bin
            // allocation lookup further down matches on it.
            int binQty = 0;
            bool catchWeight = wmsConnection.IsCatchWeightItem(itemCode);
            // Catch-weight items need a whole-number catch-weight quantity. A value of 2.5 returns
            // an error naming the catch-weight UoM field.
            if (catchWeight && !CommonTools.Manager.IsInteger(header.Header.GetValue<double>(Fields.QuantityCatchWeight)))
            {
               return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Partial Inventory Unit invalid. Please enter a whole-number in the {0} field"), header[Fields.UoMCatchWeight]));
            }

            // Each code is handled on its own with the same quantity, so three serials produce
            // three sub-line updates, three validations and three label print calls.
            foreach (var distNumber in codes)
            {
               SubBusinessItemContainer existingPoLine = null;
               // With bins enabled, a sub-line with the same code and an empty location is
               // preferred. Only if none exists is the lookup by code and bin entry used.
               if (binEnabled)
               {
                  existingPoLine = poLine.SubLines.FirstOrDefault(prp => prp.Properties.GetValue<string>(BusinessObjectInfo.prpDistNumber).Equals(distNumber, StringComparison.InvariantCultureIgnoreCase) && (string.IsNullOrEmpty(prp[Fields.Location])));
                  if (existingPoLine == null)
                     existingPoLine = BusinessItemTools.GetExistingSubLine(poLine, distNumber, header[BusinessObjectInfo.prpBinAbsEntry]);
               }
               else
                  existingPoLine = BusinessItemTools.GetExistingSubLine(poLine, distNumber, header[BusinessObjectInfo.prpBinAbsEntry]);

               // Catch-weight items never reach this merge path. A match for them goes to the else
               // branch, which always adds a new sub-line.
               if (existingPoLine != null && !catchWeight)  //edycja poalokacji juz utworzonej
               {
                  existingPoLine[Constants.Fields.Quantity] += quantity;
                  binQty = existingPoLine[BusinessObjectInfo.prpLineId];

                  // Sub-lines already stored in the database show "counted/open". New ones show
                  // only the counted quantity.
                  if (existingPoLine.GetValue<bool>(BusinessObjectInfo.prpInDb, false))
                  {
                     existingPoLine[BusinessObjectInfo.prpDisplayQty] = string.Format("{0}/{1}", existingPoLine[Fields.Quantity].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), existingPoLine[Fields.OpenQuantity].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                     if (string.IsNullOrEmpty(existingPoLine[BusinessObjectInfo.prpLocation]))
                        existingPoLine[BusinessObjectInfo.prpLocation] = binEnabled ? wmsConnection.BinCode(binAbsEntry) : whsCode;
                  }
                  else
                     existingPoLine[BusinessObjectInfo.prpDisplayQty] = existingPoLine[Fields.Quantity].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);

                  // The sub-line's quantity has just been increased, so a serial above 1 means
                  // that serial was scanned before.
                  if (type.Equals("SN") && existingPoLine[BusinessObjectInfo.prpQuantity] > 1)
                  {
                     throw new Exception(Translator.Translate(string.Format("This serial already picked", new object[] { })));
                  }

                  // Batch serialization data is checked against the header, then copied onto the
                  // sub-line.
                  if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                  {
                     SerializationTool.VerifySerializationData(existingPoLine, header);
                     SerializationTool.CopySerializationData(existingPoLine, header);
                  }

               }
               else
               {
                  SubBusinessItemContainer existingSubLine = null;
                  // For a catch-weight match, the scan uses up the sub-line's open quantity,
                  // floored at zero. For example, open 5 and scan 2 leaves 3. Scan 7 leaves 0, and
                  // the sub-line is removed. A fresh sub-line for this scan is added after that.
                  if (existingPoLine != null && catchWeight == true)
                  {
                     existingSubLine = existingPoLine;
                     if (existingSubLine.Properties[BusinessObjectInfo.prpOpenQuantity] > 0)
                     {
                        // The subtraction is done in decimal, so for example 0.3 minus 0.1 yields
                        // 0.2 without a binary rounding remainder.
                        double remainingOpenQty = (double)((decimal)existingSubLine.Properties[BusinessObjectInfo.prpOpenQuantity] - (decimal)quantity);
                        existingSubLine.Properties[BusinessObjectInfo.prpOpenQuantity] = remainingOpenQty >= 0 ? remainingOpenQty : 0;

                        if (existingSubLine.GetValue<bool>(BusinessObjectInfo.prpInDb, false))
                           existingSubLine[BusinessObjectInfo.prpDisplayQty] = string.Format("{0}/{1}", existingSubLine[Fields.Quantity].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), existingSubLine[Fields.OpenQuantity].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                        else
                           existingSubLine[BusinessObjectInfo.prpDisplayQty] = existingSubLine[Fields.Quantity].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                        if (existingSubLine[BusinessObjectInfo.prpOpenQuantity] <= 0)
                           poLine.SubLines.Remove(existingSubLine);  //usuwamy seriale / lot numery ktore sa rowne 0 / empty existing podmieniono na nowy obiekt subline
                     }
                     // The new sub-line starts with an open quantity of 0 and takes its
                     // catch-weight quantity from the header.
                     existingSubLine = new SubBusinessItemContainer();
                     existingSubLine[Constants.Fields.Quantity] = quantity;
                     existingSubLine[Constants.Fields.QuantityCatchWeight] = (double)header[Constants.Fields.QuantityCatchWeight];
                     existingSubLine[Constants.Fields.OpenQuantity] = 0;
                     existingSubLine[BusinessObjectInfo.prpDisplayQty] = existingSubLine[Constants.Fields.Quantity].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                     existingSubLine[BusinessObjectInfo.prpDistNumber] = distNumber;
                     existingSubLine[BusinessObjectInfo.prpBinAbs] = binAbsEntry;
                     existingSubLine[BusinessObjectInfo.prpLocation] = binEnabled ? wmsConnection.BinCode(binAbsEntry) : whsCode;
                     // The line id is the sub-line count before Add. With two existing sub-lines
                     // the new one gets id 2, and binQty takes the same value.
                     existingSubLine[BusinessObjectInfo.prpLineId] = binQty = poLine.SubLines.Count;
                     existingSubLine[BusinessObjectInfo.prpInDb] = false;
                     if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                     {
                        SerializationTool.VerifySerializationData(existingSubLine, header);
                        SerializationTool.CopySerializationData(existingSubLine, header);
                     }
                     poLine.SubLines.Add(existingSubLine);
                  }
                  else
                  {
                     // A scan with no matching sub-line gets a new one built the same way as in
                     // the catch-weight branch.
                     existingSubLine = new SubBusinessItemContainer();
                     existingSubLine[Constants.Fields.Quantity] = quantity;
                     existingSubLine[Constants.Fields.QuantityCatchWeight] = (double)header[Constants.Fields.QuantityCatchWeight];
                     existingSubLine[Constants.Fields.OpenQuantity] = 0;
                     existingSubLine[BusinessObjectInfo.prpDisplayQty] = existingSubLine[Constants.Fields.Quantity].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                     existingSubLine[BusinessObjectInfo.prpDistNumber] = distNumber;
                     existingSubLine[BusinessObjectInfo.prpBinAbs] = binAbsEntry;
                     existingSubLine[BusinessObjectInfo.prpLocation] = binEnabled ? wmsConnection.BinCode(binAbsEntry) : whsCode;
                     existingSubLine[BusinessObjectInfo.prpLineId] = binQty = poLine.SubLines.Count;
                     existingSubLine[BusinessObjectInfo.prpInDb] = false;
                     if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                     {
                        SerializationTool.VerifySerializationData(existingSubLine, header);
                        SerializationTool.CopySerializationData(existingSubLine, header);
                     }
                     poLine.SubLines.Add(existingSubLine);
                  }

               }
               // Checkpoint validation runs once per code, after the sub-line change. The picked
               // type is derived from Type.
               CheckPointValidationManager.Manager.ExecuteValidation(wmsConnection, Request, TransactionWMS.Receipt, CheckPointValidationManager.Manager.GetCheckPointPickedType(type), whStateItem, header, poLine, poLine.UserFields);
               // Label printing takes its quantity, catch weight and code from the header rather
               // than from the sub-line, plus the card code of the document state.
               CatchWeightManager.Manager.PrintingCatchWeightLabel(wmsConnection, "21_CatchWeight", printerName, itemCode, header[Fields.Quantity], header[Fields.QuantityCatchWeight], header[BusinessObjectInfo.prpDistNumber], whStateItem[BusinessObjectInfo.prpCardCode]);
               // The bin allocation row is matched on bin and binQty. An existing row gets the
               // quantity added; otherwise a new row is created with the bin code looked up from
               // the connection.
               if (binEnabled)
               {
                  var row = BusinessItemTools.GetBinFromLine(poLine, binAbsEntry, binQty);
                  if (row != null)
                     row[Constants.Fields.Quantity] += quantity;
                  else
                  {
                     row = new SubBusinessItemContainer();
                     row[BusinessObjectInfo.prpBinAbsEntry] = binAbsEntry;
                     row[BusinessObjectInfo.prpBinCode] = wmsConnection.BinCode(binAbsEntry);
                     row[Constants.Fields.Quantity] = quantity;
                     row[BusinessObjectInfo.prpLineId] = binQty;
                     poLine.BinAllocations.Add(row);
                  }
               }
            }

         }

         if (poLine == null)
            return ResponseTools.GetErrorResponse("Item not found in document");
         var props = poLine.Properties;
         // The line total rises by the quantity for each code. For example, three serial codes
         // add 3.
         props[Constants.Fields.Quantity] += codes.Count * quantity;
         // Copies every header property whose name starts with the OcrCode prefix onto the line.
         BusinessItemTools.CopyDimensions(poLine, header.Header.Where((prp) => prp.Name.StartsWith(BusinessObjectInfo.prpOcrCode)));
         // wmsLineNum may be the number AddNewItem assigned. The helper then sets the line's
         // quantity property against the state item.
         HelperQty helperQty = new HelperQty(whStateItem, poLine.Properties, base.Connection, poLine[Constants.BusinessObjectInfo.prpItemCode], wmsLineNum);
         helperQty.SetQuantityProperty();
         var responseMessage = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
         // The whole state item is returned with status 200, not just the changed line.
         responseMessage.Content = (HttpContent)new ObjectContent<BusinessItem>(whStateItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
         return responseMessage;
      }
   }
}
