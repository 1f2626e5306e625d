/*
 * Loads a stored draft by its entry and rebuilds the posted BusinessItem into an editable
 * document, then returns it as JSON. Each draft line becomes one item line with its sub-lines, bin
 * allocations, quantity and units, gathered in a single sub-item that replaces the item's
 * children. The storage units recorded for the draft are then attached as license plates, and
 * their contents and packaging are subtracted from the loose item lines so nothing is counted
 * twice. In the Delivery workflow the plates are reloaded from their root codes and restructured.
 * In the GoodsReceiptPO and Delivery workflows each plate also gets its own "SU" line, and a few
 * header flags are set before the semaphore and default warehouse and bin steps run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Managers;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Http;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using LicensePlate = CylaLia.WebAPI.Model.BusinessItem.LicensePlate;

namespace CylaLia.WebAPI.Controllers
{
    public partial class DraftsController : BaseController
    {
        #region Methods

        /// <summary>
        /// A PUT that answers 204 No Content with no body when docEntry is 0, and otherwise 200
        /// with the rebuilt BusinessItem as JSON.
        /// </summary>
        [HttpPut]
        [Route("api/drafts/{docEntry}")]
        public HttpResponseMessage Draft([FromBody] BusinessItem value, [FromUri] int docEntry = 0)
        {
            // This check runs before any connection or draft lookup, so a zero entry touches
            // nothing.
            if (docEntry == 0)
                return new HttpResponseMessage(HttpStatusCode.NoContent);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection wmsConnection = Request.GetWMSConnection(true);
            // The transaction type chooses the unit rules, the base order table and the steps that
            // are skipped further down.
            TransactionWMS transactionWMS = value.GetTransactionWMS();

            // The draft's header and lines are read from this business object until it is disposed
            // at the end of the line processing.
            var documents = (Documents)wmsConnection.Company.GetBusinessObject(BoObjectTypes.oDrafts);
            documents.GetByKey(docEntry);

            // CardCode is copied again onto every attached plate and every added SU line, so it
            // must be set before the plate loop.
            value["CardCode"] = documents.CardCode;
            value["TaxDate"] = documents.TaxDate;
            if (transactionWMS == TransactionWMS.GoodsReceiptPO)
                value["HideSU"] = CustomConfiguration.ReadBoolValue("GRPOHideSU");

            bool useSalesUoMFromBaseDocument =
                CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");
            Document_Lines lines = documents.Lines;

            // Holds the last BaseType other than -1 met on any line. If it is still -1 at the end,
            // no line had a base document and EnableAddItem is left unset.
            int baseDocumentType = -1;
            // Takes the warehouse of the first line whose code is not empty, and that warehouse
            // becomes the header WhsCode.
            var whsCode = string.Empty;
            // Holds the distinct base entries, which are later joined with commas; lines based on
            // 10, 10 and 12 give "10,12".
            List<int> baseDocumentsDocEntry = new List<int>();

            var useOnlyPurchaseUom =
                CustomConfiguration.ReadBoolValue("GRPOUsePurchaseUoMFromBaseDocument");

            // Collects one property per draft line and later becomes the only child of value,
            // which is why later code can index Childs[0].
            var itemsSubItem = new SubBusinessItem()
            {
                Id = "Items"
            };
            // One instance is shared by all lines, so every bin-enabled lookup goes through the
            // same object.
            var BinEnabled = new Tools.ControllerTools.BinEnabledCached();

            for (int i = 0; i < lines.Count; i++)
            {
                // Every lines.* read below refers to the line selected here.
                lines.SetCurrentLine(i);
                if (string.IsNullOrEmpty(whsCode))
                    whsCode = lines.WarehouseCode;
                var itemCode = lines.ItemCode;
                var warehouseCode = lines.WarehouseCode;
                var itemType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, itemCode);
                var baseDocEnntry = lines.BaseEntry;

                // Purchase units apply only when the setting is on and the item's manage type is
                // not "S".
                var useSUOM = useOnlyPurchaseUom && !itemType.Equals("S");
                // numAtCard stays an empty string when the base order has no reference or
                // does not exist.
                var baseOrderTable = (transactionWMS == TransactionWMS.GoodsReceiptPO ||
                                      transactionWMS == TransactionWMS.AP_Reserve_Invoice) ? "OPOR" : "ORDR";
                // Goods receipts against purchase orders and AP reserve invoices read the
                // reference from OPOR; every other transaction reads it from ORDR.
                var numAtCard = Connection.ExecuteScalar<string>(string.Format("SELECT \"NumAtCard\" FROM \"{1}\" WHERE \"DocEntry\" = {0}", baseDocEnntry, baseOrderTable));
                if (numAtCard == null)
                {
                    numAtCard = "";
                }
                    

                // Adds each base entry only once, which keeps the joined header list free of
                // repeats.
                if (!baseDocumentsDocEntry.Exists(prp => prp.Equals(baseDocEnntry)))
                    baseDocumentsDocEntry.Add(baseDocEnntry);

                // With purchase units the line is listed in its own UoM and Quantity. Otherwise it
                // uses the item's inventory UoM and InventoryQuantity; two boxes of 12 appear as 2
                // in the first case and as 24 in the second.
                if ((transactionWMS == TransactionWMS.GoodsReceiptPO ||
                     transactionWMS == TransactionWMS.AP_Reserve_Invoice) && useSUOM && lines.UseBaseUnits == BoYesNoEnum.tNO)
                {


                    itemsSubItem.AddLineToBusinessItem(itemCode, lines.ItemDescription,
                        warehouseCode, numAtCard,
                        documents.CardCode, $"{lines.Quantity}/{0}",
                        lines.UoMCode, "IT",
                        baseDocEnntry, lines.BaseLine, 0, lines.Quantity, lines.Quantity,
                        $"0/{lines.Quantity}", "0", itemType);
                }
                else
                {
                    // Single quotes in the item code are doubled so that the code stays one SQL
                    // string literal.
                    var itemUoM = wmsConnection.ExecuteScalar<string>(
                        @"SELECT ""InvntryUom"" FROM ""OITM"" WHERE ""ItemCode"" = '" + (itemCode ?? string.Empty).Replace("'", "''") + @"'");
                    itemsSubItem.AddLineToBusinessItem(itemCode, lines.ItemDescription,
                        warehouseCode,
                        numAtCard, documents.CardCode,
                        $"{lines.InventoryQuantity}/{0}",
                        itemUoM, "IT",
                        baseDocEnntry, lines.BaseLine, 0, lines.InventoryQuantity, lines.Quantity,
                        $"0/{lines.Quantity}", "0", itemType);
                }


                // The line just added is the last property, and every step that follows fills in
                // this object.
                var item = itemsSubItem.Properties.Last();

                // FillLineDetails must run before SetUpQtyLine and before the rescaling below,
                // because those steps read the values it writes.
                DocumentsTools.Draft.Manager.FillLineDetails(wmsConnection, lines, item, documents.DocObjectCode, useSUOM);

                SetUpQtyLine(wmsConnection, docEntry, lines.LineNum, item);

                if ((transactionWMS == TransactionWMS.GoodsReceiptPO ||
                     transactionWMS == TransactionWMS.AP_Reserve_Invoice) && useSUOM && lines.UseBaseUnits == BoYesNoEnum.tNO)
                {
                    // In purchase units, UpQty is multiplied by units per measure and rounded away
                    // from zero to the quantity precision; UpQty 2 with 12 units and precision 2
                    // gives 24.00. NumPerMsr is kept for the AP reserve invoice conversion in the
                    // plate loop.
                    item["UpQty"] = Math.Round(((double)item["UpQty"])*lines.UnitsOfMeasurment,
                        FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    item["NumPerMsr"] = lines.UnitsOfMeasurment;
                }

                // A catch-weight line's quantity is the sum of QuantityCatchWeight over its
                // sub-lines. For other items it is the sum of Quantity.
                var isCatchWeight = wmsConnection.IsCatchWeightItem(itemCode);
                item["Quantity"] = item.SubLines.Sum(pr =>
                    pr.GetValue<double>(isCatchWeight ? "QuantityCatchWeight" : "Quantity"));

                // Sets the line value and the running baseDocumentType in one step, so a line with
                // BaseType -1 inherits the type of an earlier line.
                item["BaseDocumentType"] = baseDocumentType = lines.BaseType != -1 ? lines.BaseType : baseDocumentType;

                BusinessItemTools.AddFirstLocationProperty(transactionWMS, item, wmsConnection, itemCode,
                    warehouseCode, BinEnabled.BinEnabled(wmsConnection, warehouseCode));
                // Extra fields are loaded with the LooseItemReceipt configuration whatever the
                // actual transaction is.
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.LooseItemReceipt, value, item,
                    wmsConnection);
                // Stock status is not set for goods receipts against purchase orders or for goods
                // issues.
                if (transactionWMS != TransactionWMS.GoodsReceiptPO && transactionWMS != TransactionWMS.GoodIssues)
                    BusinessItemTools.SetStockStatusProperty(item, Connection, transactionWMS, itemCode, warehouseCode,
                        lines.InventoryQuantity);

            }


            // Plates sent by the caller are dropped, so only plates stored on the draft are
            // returned.
            value.LicensePlates.Clear();

            SUManager suManager = new SUManager(Connection);

            // The codes are looked up with the fixed object type 112 and the draft entry.
            var sus = LicensePlateManager.GetSUCodesForDocument(wmsConnection, 112, docEntry);

            // For a plain goods receipt the list is emptied, so no plates are attached and no
            // quantities are subtracted.
            if (transactionWMS == TransactionWMS.GoodsReceipt)
            {
                sus.Clear();
            }

            if (sus.Count > 0)
            {
                foreach (var su in sus)
                {
                    // Each plate is loaded, marked as being on the document and given the
                    // document's business partner.
                    var licensePlate = suManager.GetSU(su, false, false);
                    licensePlate["OnDocument"] = true;
                    licensePlate["CardCode"] = value["CardCode"];
                    value.LicensePlates.Add(licensePlate);
                    // Only the plate's first child is scanned. Lines of type SU, which are nested
                    // plates, are skipped, and packaging is handled by the Type check after this
                    // loop.
                    foreach (var suLine in licensePlate.Childs[0].Properties)
                    {
                        string iCode = suLine["ItemCode"];
                        var lineType = suLine.GetValue<string>("ItemType", string.Empty);
                        // Stays 1 when the draft line has no numPerMsr, so the later division
                        // leaves the quantity unchanged.
                        double numPerMsr = 1;
                        if (lineType.EqualsICIC("SU"))
                            continue;

                        // Prefers the draft line with the same item code whose WMSLineNum equals
                        // the plate line's DraftLineNum, and falls back to the first line with
                        // that item code.
                        var draftLine = itemsSubItem.Properties
                            .FirstOrDefault(l => l["ItemCode"].Equals(iCode, StringComparison.InvariantCultureIgnoreCase)
                                                 && l["WMSLineNum"] == suLine["DraftLineNum"]);

                        if (draftLine == null)
                            draftLine = itemsSubItem.Properties.FirstOrDefault(l =>
                                l["ItemCode"].Equals(iCode, StringComparison.InvariantCultureIgnoreCase));

                        // For this transaction the quantity is converted by the matching draft
                        // line's units per measure, when such a line exists.
                        if (transactionWMS == TransactionWMS.AP_Reserve_Invoice && draftLine != null)
                            suLine["Quantity"] /= draftLine["NumPerMsr"];

                        var distNumber = suLine["DistNumber"];

                        // Read after the AP reserve invoice division, so for that transaction qty
                        // is already in the draft line's units.
                        var qty = (double)suLine["Quantity"];

                        // Each link field is copied only when the draft line has it, which leaves
                        // the plate line's own value untouched otherwise.
                        if (draftLine != null)
                        {
                            suLine["LinkedWMSLineNum"] = draftLine["WMSLineNum"];
                            if (draftLine.Properties.Exists(prp => prp.Name.EqualsICIC("DocEntry")))
                                suLine["DocEntry"] = draftLine["DocEntry"];
                            if (draftLine.Properties.Exists(prp => prp.Name.EqualsICIC("DocLineNum")))
                                suLine["LineNum"] = draftLine["DocLineNum"];
                            if (draftLine.Properties.Exists(prp => prp.Name.EqualsICIC("BaseDocEntry")))
                                suLine["BaseDocEntry"] = draftLine["BaseDocEntry"];
                            if (draftLine.Properties.Exists(prp => prp.Name.EqualsICIC("BaseDocLineNum")))
                                suLine["BaseDocLineNum"] = draftLine["BaseDocLineNum"];
                            if (draftLine.Properties.Exists(prp => prp.Name.EqualsICIC("UoM")))
                                suLine["UoM"] = draftLine["UoM"];
                            if (draftLine.Properties.Exists(prp => prp.Name.EqualsICIC("numPerMsr")))
                                numPerMsr = draftLine["numPerMsr"];
                            // When the draft line carries OnDocument, every plate sub-line records
                            // its current Quantity as DocQuantity.
                            if (draftLine.Properties.Exists(prp => prp.Name.EqualsICIC("OnDocument")))
                            {
                                suLine["OnDocument"] = draftLine["OnDocument"];
                                suLine.SubLines.ForEach(k =>
                                {
                                    k["DocQuantity"] = k.GetValue<double>("Quantity");
                                    k["OnDocument"] = true;
                                });
                            }

                            // For goods receipts against purchase orders in purchase units, the
                            // plate quantity is converted to purchase units; 24 with numPerMsr 12
                            // becomes 2. The first plate sub-line gets the same value.
                            if (transactionWMS == TransactionWMS.GoodsReceiptPO && useOnlyPurchaseUom
                                && draftLine["ManageType"] != "S")
                            {

                                qty = Math.Round(qty / numPerMsr, FormattingSapSettings.Manager.QtyPrecision,
                                    MidpointRounding.AwayFromZero);

                                suLine["Quantity"] = qty;
                                var subLine = suLine.SubLines.FirstOrDefault();
                                subLine["Quantity"] = qty;
                            }

                            // Finds the draft sub-line with the same batch or serial number and
                            // takes the plate's quantity off it and off the bin allocation with
                            // the same LineId. A draft batch of 30 with 10 on the plate leaves 20
                            // loose, and entries that reach zero or less are removed.
                            var bFound = draftLine.SubLines.FirstOrDefault(line =>
                                line["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));
                            if (bFound != null)
                            {
                                bFound["Quantity"] -= qty;
                                var BinLine = draftLine.BinAllocations.FirstOrDefault(b => b["LineId"] == bFound["LineId"]);
                                if (BinLine != null)
                                {
                                    BinLine["Quantity"] -= qty;
                                    if (BinLine["Quantity"] <= 0)
                                        draftLine.BinAllocations.Remove(BinLine);
                                }

                                if (bFound["Quantity"] <= 0)
                                    draftLine.SubLines.Remove(bFound);
                            }
                        }
                    }

                    // A plate's Type names the item code of its packaging. One unit is taken from
                    // the first sub-line of that item's line and from its bin allocation.
                    string suType = licensePlate["Type"];
                    if (!string.IsNullOrEmpty(suType))
                    {
                        var suItem = itemsSubItem.Properties.FirstOrDefault(l =>
                            l["ItemCode"].Equals(suType, StringComparison.InvariantCultureIgnoreCase));
                        if (suItem != null)
                        {
                            var bFound = suItem.SubLines.FirstOrDefault();
                            if (bFound != null)
                            {
                                bFound["Quantity"] -= 1;
                                var BinLine = suItem.BinAllocations.FirstOrDefault(b => b["LineId"] == bFound["LineId"]);
                                if (BinLine != null)
                                {
                                    BinLine["Quantity"] -= 1;
                                    if (BinLine["Quantity"] <= 0)
                                        suItem.BinAllocations.Remove(BinLine);
                                }

                                if (bFound["Quantity"] <= 0)
                                    suItem.SubLines.Remove(bFound);
                            }
                        }
                    }
                }
            }

            // Quantities are summed again because the plate loop reduced or removed sub-lines.
            foreach (var psubItem in itemsSubItem.Properties)
            {
                var piCode = psubItem.GetValue<string>("ItemCode");
                var isCatchWeightItem = wmsConnection.IsCatchWeightItem(piCode);
                psubItem["Quantity"] = psubItem.SubLines.Sum(s =>
                    s.GetValue<double>(isCatchWeightItem ? "QuantityCatchWeight" : "Quantity"));
            }

            // The remaining header values lock the document to drafts and hide the choice of
            // warehouse, partner, order, pick list and AP reserve invoice.
            value["BaseDocEntry"] = string.Join(",", baseDocumentsDocEntry);
            value["BaseDocumentType"] = baseDocumentType;
            value["WhsCode"] = whsCode;
            value["UseDrafts"] = true;
            value["ShowWarehouses"] =  false;
            value["ShowBPs"] = false;
            value["ShowOrders"] = false;
            value["ShowPickLists"] = false;
            value["ShowAPReserveInvoice"] = false;

            // The draft object is no longer read after this point. Later code uses only the values
            // copied into value.
            documents.Dispose();
            // The previous children are replaced so the rebuilt item lines are the only child.
            value.Childs.Clear();

            value.Childs.Add(itemsSubItem);

            foreach (var itemLine in value.Childs[0].Properties)
            {
                // Sub-lines and bin allocations are renumbered because the removals above can
                // leave gaps.
                DocumentsTools.RenumerateLines(itemLine.SubLines);
                DocumentsTools.RenumerateLines(itemLine.BinAllocations);

                new HelperQty(value, itemLine.Properties, wmsConnection, itemLine.Properties["ItemCode"], itemLine.Properties["WMSLineNum"]).SetQuantityProperty();
            }

            // In a delivery the plates attached above are replaced by their root plates, each
            // restructured and linked to the document lines.
            if (value.WorkflowID.Equals("Delivery", StringComparison.InvariantCultureIgnoreCase))
            {
                value.LicensePlates.Clear();

                var SU = LicensePlateManager.GetRootSUCodes(wmsConnection, sus);
                // No cache is built here, so each DocumentsTools call receives null.
                List<LicensePlate> cache = null;
                foreach (var su in SU)
                {
                    var suBusinessItem = suManager.GetSU(su, false, false);
                    suBusinessItem["OnDocument"] = true;
                    // The relinking, bin rebuilding, summing and UoM steps all work on the
                    // restructured plate, in that order.
                    var deflatted = SUManager.DeFlatten(suBusinessItem);

                    DocumentsTools.ChangeSUWMSLineSubSu(value, deflatted, cache);
                    DocumentsTools.ChangeSUWMSLineToDocument(value, deflatted, cache, -1);

                    
                    DocumentsTools.RebuildSUBins(value, deflatted, cache);


                    DocumentsTools.SumSublistSU(value, deflatted, cache);
                    DocumentsTools.ChangeUoMsToExisting(wmsConnection, value, (LicensePlate)deflatted);
                    // Marks every item line, sub-line and bin allocation in each nested plate as
                    // on the document, with DocQuantity set to its current Quantity.
                    DocumentsTools.ExecuteFunctionOverSUs(value, suBusinessItem, cache, stu =>
                    {
                        var itemSubItem = stu.Childs[0];
                        foreach (var pi in itemSubItem.Properties)
                        {
                            pi["OnDocument"] = true;
                            pi.SubLines.ForEach(k =>
                            {
                                k["DocQuantity"] = k.GetValue<double>("Quantity");
                                k["OnDocument"] = true;
                            });
                            pi.BinAllocations.ForEach(k =>
                            {
                                k["DocQuantity"] = k.GetValue<double>("Quantity");
                                k["OnDocument"] = true;
                            });
                        }
                    });

                    // The plate that is returned is built from the restructured form, and
                    // catch-weight items and default variables are applied to that plate.
                    suBusinessItem = new LicensePlate(deflatted);
                    CatchWeightManager.Manager.SetCatchItems(wmsConnection, suBusinessItem);
                    CatchWeightManager.Manager.SetDefaultVariables(wmsConnection, suBusinessItem);

                    value.LicensePlates.Add(suBusinessItem);
                }

                // A second quantity pass that is given the rebuilt plates, so each line's quantity
                // inside plates is set as well.
                foreach (var itemLine in value.Childs[0].Properties)
                {
                    var qtyHelper = new HelperQty(value, itemLine.Properties, wmsConnection, itemLine.Properties["ItemCode"], itemLine.Properties["WMSLineNum"], value.LicensePlates);
                    qtyHelper.SetQuantityProperty();
                    qtyHelper.SetQuantityInSU();
                }
            }

            // This check uses the workflow ID string, not the transaction type, and so covers only
            // these two workflows.
            if (value.WorkflowID.Equals("GoodsReceiptPO", StringComparison.InvariantCultureIgnoreCase) || value.WorkflowID.Equals("Delivery", StringComparison.InvariantCultureIgnoreCase))
            {
                value["DocumentLastBatch"] = "";
                // With plates present, the area is in use and cannot be changed.
                if (value.LicensePlates.Count > 0)
                {
                    value["EnableArea"] = false;
                    value["UseArea"] = true;
                }

                // For AP reserve invoices each SU path adds one line. For a path "A/B/C" the home
                // plate is C at level 2, and four spaces are put before its code and item code.
                if (transactionWMS == TransactionWMS.AP_Reserve_Invoice)
                {
                    var suPaths = DocumentsTools.GetAllSUPaths(value);
                    suPaths.ForEach(suFullPath =>
                    {
                        var pathSplit = suFullPath.Split('/');
                        var homeSUCode = pathSplit.LastOrDefault();
                        var level = pathSplit.Length - 1;
                        var levelString = string.Empty.PadLeft((level) * 2);
                        var suLP = DocumentsTools.FindLicencePlate(value, homeSUCode);
                        if (suLP != null)
                        {
                            suLP.Header.RemoveAll(prp => prp.Name.EqualsICIC("OnDocument"));
                            suLP.Header["Save"] = true;
                            BusinessItemTools.AddLineToBusinessItem(value.Childs[0],
                                levelString + suLP["SUCode"],
                                levelString + suLP.Childs[0].Properties.FirstOrDefault()["ItemCode"],
                                suLP["WhsCode"],
                                suLP["WhsCode"],
                                value["CardCode"],
                                "1", "STU", "SU"
                                , -1, -1, 1, 0, 1, "", "1");
                            value.Childs[0].Properties
                                .LastOrDefault()["InDB"] = true;
                        }
                    });
                }
                else
                {
                    // In every other case each attached plate adds one unindented SU line, using
                    // its first content item as the item code.
                    value.LicensePlates.ForEach(suu =>
                    {
                        suu.Header.RemoveAll(prp => prp.Name.EqualsICIC("OnDocument"));
                        suu.Header["Save"] = true;
                        BusinessItemTools.AddLineToBusinessItem(value.Childs[0],
                            suu["SUCode"],
                            suu.Childs[0].Properties.FirstOrDefault()["ItemCode"],
                            suu["WhsCode"],
                            suu["WhsCode"],
                            value["CardCode"],
                            "1", "STU", "SU"
                            , -1, -1, 1, 0, 1, "", "1");
                        value.Childs[0].Properties
                            .LastOrDefault()["InDB"] = true;
                    });
                }

                Tools.ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(Connection, value);

                // EnableAddItem is set only when some line had a base type. It is true unless the
                // setting says DoNotShow.
                if (baseDocumentType != -1)
                    value.Header["EnableAddItem"] =
                        PopUpActionOptionsEnum.DoNotShow !=
                        CustomConfiguration.ReadEnumValue<PopUpActionOptionsEnum>(
                         "GRPOShowPopUpAddingNewItemWhenUseBaseDocument");
            }

            // When the header has a BaseDocType, the semaphore check runs with the caller's IPv4
            // address, WMS user name, that type and the draft entry.
            if (value.Header.Exists(prp => prp.Name.Equals("BaseDocType", StringComparison.InvariantCultureIgnoreCase)))
            {
                var src = (string)value.Header["BaseDocType"];
                SemaphorTools.Manager.ToPassBySemaphorWithValidation(wmsConnection, RequestTools.GetAddressIPv4(Request), RequestTools.GetUserNameWMS(Request), src, docEntry);
            }

            // Default warehouse and bin codes are set only for AP reserve invoices and goods
            // receipts against purchase orders.
            if (transactionWMS == TransactionWMS.AP_Reserve_Invoice || transactionWMS == TransactionWMS.GoodsReceiptPO)
                SUAreaTools.SetDefaultWhsAndBinCodeAfterDocumentLoad(value, wmsConnection, null, Translator, false);

            response.StatusCode = HttpStatusCode.OK;
            // The whole rebuilt item, with header, item lines and plates, is serialized as JSON.
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
        #endregion
    }
}
