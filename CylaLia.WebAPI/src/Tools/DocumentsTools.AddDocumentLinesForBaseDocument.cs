/*
 * Builds the lines of a new document from the open lines of a base document, using the WMS
 * business item's picked lines to decide which base lines are copied and with what quantities. For
 * each base line the matching picked item is found by base entry and line number. Quantity,
 * inventory quantity and unit factor are then worked out along separate paths for sales BOM
 * parents, catch-weight items and the base-document UoM settings, before batches, revision, UDFs,
 * dimensions, project and line expenses are filled and the line is added. Base line numbers are
 * mapped to the new line numbers so special lines can be linked afterwards. Document-level
 * expenses are then copied or linked according to the freight setting, and the base document is
 * disposed at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Enums;
using CylaLia.Base.Extensions;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Tools;
using Documents = CylaLia.BaseLayer.DI.Documents;
using Document_Lines = CylaLia.BaseLayer.DI.Document_Lines;
using Document_LinesAdditionalExpenses = CylaLia.BaseLayer.DI.Document_LinesAdditionalExpenses;
using DocumentsAdditionalExpenses = CylaLia.BaseLayer.DI.DocumentsAdditionalExpenses;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public void AddDocumentLinesForBaseDocument(CylaLia.Tools.Documents.TransactionWMS transactionWMS, BusinessItem value, WMSConnection conn, CylaLia.BaseLayer.DI.Documents doc, Document_Lines lines, int baseDocEntry,
            CylaLia.BaseLayer.DI.BoObjectTypes documentType)
        {
            // The base document is loaded by object type and entry, and its Lines collection is
            // walked below through SetCurrentLine.
            var baseDocument = conn.Company.GetBusinessObject(documentType) as Documents;
            baseDocument.GetByKey(baseDocEntry);
            var baseDocumentLines = baseDocument.Lines;
            // Picked lines of the first child that belong to this base entry, excluding those
            // whose UoM is "STU"; the query is deferred, so it runs again on each FirstOrDefault
            // and Where below.
            var consolDocuments = value.Childs[0].Properties
                .Where(pr1 => pr1.GetValue<int>("BaseDocEntry") == baseDocEntry && pr1.GetValue<string>("UoM") != "STU");

            // Maps each copied base LineNum to the LineNum the new line receives; it is filled
            // only on the normal path, not for sales BOM parents.
            Dictionary<int, int> mapLineNums = new Dictionary<int, int>();
            var attachBatchesToProductionReceipt = value.GetValue<bool>("ShowPickList", false);

            for (int i = 0; i < baseDocumentLines.Count; i++)
            {
                baseDocumentLines.SetCurrentLine(i);
                string itemCode = baseDocumentLines.ItemCode;
                int lineNumToMatch = baseDocumentLines.LineNum;
                // The active check runs before the closed-line skip, so an inactive item aborts
                // the whole call even on a fully delivered line.
                if (!conn.IsItemActive(itemCode))
                {
                    throw new Exception(string.Format(conn.Translator().Translate("Item {0} is inactive"), itemCode));
                }

                if (baseDocumentLines.RemainingOpenInventoryQuantity == 0)
                    continue;

                SubBusinessItemContainer documentItem = null;
                documentItem = consolDocuments.FirstOrDefault(pr =>
                    pr["BaseDocEntry"] == baseDocEntry && pr["BaseDocLineNum"] == lineNumToMatch);

                // Base lines that nothing was picked against are left out of the new document.
                if (documentItem == null) continue;

                var tempRemainingOpenQty = baseDocumentLines.RemainingOpenQuantity * baseDocumentLines.UnitsOfMeasurment;
                var tempActualQty = (double)documentItem.SubLines.Sum(ln => ln.GetValue<decimal>("Quantity"));
                // True only when the property exists on the picked item and its value is true.
                Boolean salesUoMFromBaseDocument = documentItem.Properties.Exists(k => k.Name.EqualsICIC("SalesUoMFromBaseDocument") && documentItem.Properties.GetValue<bool>("SalesUoMFromBaseDocument"));

                // For a sales BOM parent, the quantity is the base line quantity scaled by the
                // share of its children's open quantity that was picked, e.g. base quantity 10,
                // children open 20 and picked 5 gives 10 * 5 / 20 = 2.5.
                if (baseDocumentLines.TreeType == BoItemTreeTypes.iSalesTree)
                {
                    var parentWMSLineNum = documentItem.Properties.GetValue<int>("WMSLineNum");
                    var consolChildsDocuments =
                        consolDocuments.Where(pr => pr["BaseDocEntry"] == baseDocEntry && pr["ParentBOMWMSLineNum"] == parentWMSLineNum);
                    var lineNum = baseDocumentLines.Quantity;
                    var actualQty = 0.0;
                    var openQty = 0.0;
                    foreach (var consolChildsDocument in consolChildsDocuments)
                    {
                        var subQty = (double)consolChildsDocument.SubLines.Sum(ln => ln.GetValue<decimal>("Quantity"));
                        var subOpenQty = (double) consolChildsDocument["OpenQuantity"];
                        actualQty += subQty;
                        openQty += subOpenQty;
                    }

                    // With no open child quantity there is nothing to scale, and skipping also
                    // avoids dividing by zero.
                    if (openQty == 0)
                        continue;

                    var LineQty = (lineNum * actualQty) / openQty;

                    // The parent line gets only the item, quantity, warehouse and base link; no
                    // batches, UDFs or expenses are set, and it is not recorded in mapLineNums.
                    lines.ItemCode = itemCode;
                    lines.Quantity = LineQty;
                    lines.WarehouseCode = baseDocumentLines.WarehouseCode;
                    lines.BaseEntry = baseDocument.DocEntry;
                    lines.BaseLine = lineNumToMatch;
                    lines.BaseType = (int)documentType;
                    lines.Add();
                    continue;
                }

                // Lines with nothing picked are skipped, except ingredient lines, which go on even
                // with zero quantity.
                if (tempActualQty == 0 && !(baseDocumentLines.TreeType == BoItemTreeTypes.iIngredient))
                    continue;

                var openCatchWeightQuantity = (double) documentItem.SubLines.Sum(prp => (decimal)prp.GetValue<double>("QuantityCatchWeight", 0.0));
                // With the base-document sales UoM, the picked quantity and the catch-weight total
                // trade places, so tempActualQty then holds the catch weight.
                if (salesUoMFromBaseDocument)
                    CylaLia.Base.Tools.Utils.SwapDoubleVariables(ref tempActualQty, ref openCatchWeightQuantity);

                // Truncates, not rounds, to QtyPrecision decimals using a factor of 10^precision;
                // with precision 3 the factor is 1000, so 2.34567 becomes 2345.67, is truncated to
                // 2345 and ends as 2.345.
                tempActualQty = (double)(Math.Truncate(decimal.Parse("1".PadRight(FormattingSapSettings.Manager.QtyPrecision + 1, '0')) * (decimal)tempActualQty) / decimal.Parse("1".PadRight(FormattingSapSettings.Manager.QtyPrecision + 1, '0')));

                // From here tempRemainingOpenQty holds the truncated picked quantity and feeds
                // every quantity assignment below; the picked item's own Quantity is reset to
                // zero.
                tempRemainingOpenQty = tempActualQty;
                tempActualQty = 0.0;
                documentItem["Quantity"] = tempActualQty;
                // The warehouse comes from the picked item, not from the base line.
                var whsCode = (string)documentItem["WhsCode"];
                lines.ItemCode = itemCode;
                lines.WarehouseCode = whsCode;
                lines.BaseEntry = baseDocument.DocEntry;
                lines.BaseLine = baseDocumentLines.LineNum;
                lines.BaseType = (int)documentType;
                lines.Currency = baseDocumentLines.Currency;
                lines.UnitPrice = baseDocumentLines.UnitPrice;
                lines.Price = baseDocumentLines.Price;
                // True when the picked quantity is kept in the base document's UoM: a goods
                // receipt PO with GRPOUsePurchaseUoMFromBaseDocument set, or a delivery with
                // DeliveryUseSalesUoMFromBaseDocument set.
                if (transactionWMS == CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO && CustomConfigurationManager.GetReader(conn).ReadBoolValue("GRPOUsePurchaseUoMFromBaseDocument") ||
                    (transactionWMS == CylaLia.Tools.Documents.TransactionWMS.Delivery && CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument")))
                {
                    double qtyPerUnit = 1;

                    if (conn.IsCatchWeightItem(itemCode))
                    {
                        lines.Quantity = tempRemainingOpenQty;
                        lines.InventoryQuantity = openCatchWeightQuantity * (salesUoMFromBaseDocument ? baseDocumentLines.UnitsOfMeasurment : 1);
                        // The unit factor is derived from the weights, e.g. quantity 4 and
                        // inventory 10.2 give 2.55. The price is then rescaled from the base price
                        // per inventory unit, so the price per weight unit stays the same.
                        lines.UnitsOfMeasurment = (double)((decimal)lines.InventoryQuantity / (decimal)lines.Quantity);
                        lines.UnitPrice = (baseDocumentLines.UnitPrice / baseDocumentLines.UnitsOfMeasurment) *
                                          lines.UnitsOfMeasurment;
                        qtyPerUnit = lines.UnitsOfMeasurment;
                        FixCWWhenPrecision6(lines, documentItem);
                        ((List<SubBusinessItemContainer>)documentItem.SubLines).ForEach(subLine =>
                        {
                            // Sublines are moved into inventory units, either the catch weight
                            // itself or the quantity times the base factor, and the bin allocation
                            // sharing the same LineId gets the same value.
                            if (!salesUoMFromBaseDocument)
                                subLine["Quantity"] = subLine["QuantityCatchWeight"];
                            if (salesUoMFromBaseDocument)
                                subLine["Quantity"] *= baseDocumentLines.UnitsOfMeasurment;
                            var documentPckLine = ((List<SubBusinessItemContainer>)documentItem.BinAllocations)
                                .FirstOrDefault(prp => prp["LineId"] == subLine["LineId"]
                                );

                            if (documentPckLine != null)
                                documentPckLine["Quantity"] = subLine["Quantity"];
                        });
                    }
                    else
                    {
                        lines.Quantity = tempRemainingOpenQty;
                        // Inventory quantity is quantity times the base unit factor, rounded away
                        // from zero to QtyPrecision. Sublines and bin allocations are scaled and
                        // rounded one by one, so their sum can drift from it.
                        decimal tmp = Convert.ToDecimal(tempRemainingOpenQty) * ((decimal)baseDocumentLines.UnitsOfMeasurment);
                        lines.InventoryQuantity = Math.Round((double)tmp, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        qtyPerUnit = baseDocumentLines.UnitsOfMeasurment;
                        ((List<SubBusinessItemContainer>)documentItem.SubLines).ForEach(subLine =>
                        {
                            subLine["Quantity"] = Math.Round(Convert.ToDecimal(subLine["Quantity"]) * (decimal)qtyPerUnit, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        });
                        ((List<SubBusinessItemContainer>)documentItem.BinAllocations).ForEach(subLine =>
                        {
                            subLine["Quantity"] = Math.Round(Convert.ToDecimal(subLine["Quantity"]) * (decimal)qtyPerUnit, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        });
                        var totalLineQuantity = documentItem.SubLines.Sum(ln => ln.GetValue<double>("Quantity"));
                        // Any rounding drift is put on the last subline. For example, an inventory
                        // quantity of 10 split into three sublines of 3.333 sums to 9.999, so
                        // 0.001 is added to the last one.
                        double diff = lines.InventoryQuantity - totalLineQuantity;
                        if (diff != 0)
                        {
                            var lastSubline = documentItem.SubLines.Last();
                            lastSubline["Quantity"] += (decimal)diff;
                            var documentPckLine = documentItem.BinAllocations.FirstOrDefault(prp =>
                               prp["LineId"] == lastSubline["LineId"]
                               );
                            if (documentPckLine != null)
                            {
                                // The same difference is applied to the bin allocation matching
                                // the last subline's LineId, keeping bins equal to sublines.
                                lastSubline = documentPckLine;
                                lastSubline["Quantity"] += (decimal)diff;
                            }
                        }

                        // For goods receipts, each license plate's quantities for this item are
                        // recalculated with the base unit factor.
                        if (transactionWMS == CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO)
                        {
                            foreach (var licensePlate in value.LicensePlates)
                                RecalculationUoMForItemInSU(licensePlate, documentItem, baseDocumentLines.UnitsOfMeasurment, false);
                        }
                    }
                }
                else
                {
                    if (conn.IsCatchWeightItem(itemCode) && (transactionWMS == CylaLia.Tools.Documents.TransactionWMS.Delivery || transactionWMS == CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO))
                    {
                        // Catch-weight items without the UoM setting count one document unit per
                        // subline, and the weight becomes the inventory quantity. For example, 3
                        // sublines weighing 7.5 give a unit factor of 2.5, and the price is
                        // rescaled to match.
                        lines.Quantity = documentItem.SubLines.Count;
                        lines.UnitPrice = (baseDocumentLines.UnitPrice / baseDocumentLines.UnitsOfMeasurment) *
                                          (double)((decimal)tempRemainingOpenQty / (decimal)lines.Quantity);
                        lines.InventoryQuantity = tempRemainingOpenQty;
                        lines.UnitsOfMeasurment = (double)((decimal)tempRemainingOpenQty / (decimal)lines.Quantity);
                        FixCWPrecision(CatchWeightQuantityDifferenceCorrectionEnum.UnitPrice, lines, documentItem);
                    }
                    else
                    {
                        // Here the picked quantity is in inventory units, so the document quantity
                        // is divided by the base factor, e.g. 12 with a factor of 6 gives 2.
                        lines.Quantity = tempRemainingOpenQty / (double)baseDocumentLines.UnitsOfMeasurment;
                        lines.InventoryQuantity = tempRemainingOpenQty;
                    }
                }

                // Read before lines.Add, so this is the number of the line now being filled;
                // batches and serials are attached against it next.
                documentItem["DocLineId"] = lines.LineNum;
                AddBatchesSerialsToDocumentLine(transactionWMS, conn, lines, documentItem, itemCode, whsCode, false);
                FillDefaultRevisionWithBaseLine(conn, baseDocumentLines, lines, itemCode);
                SetLineUdfs(documentItem.UserFields, lines);
                documentItem["Series"] = value.GetValue<int>("Series", 0);
                SetDimensions(lines, conn, documentItem, transactionWMS);
                FillExtraSAPFields(lines, documentItem);

                // The header project is applied only when the header carries a PrjCode property,
                // matched case-insensitively.
                if (((List<BusinessProperty>)value.Header).Exists(prp =>
                    prp.Name.Equals("PrjCode", StringComparison.InvariantCultureIgnoreCase)))
                {
                    SetLineProject(lines, value["PrjCode"]);
                }

                var baseExpenses = baseDocumentLines.Expenses;
                var currentExpenses = lines.Expenses;

                // Only base line expenses with a positive expense code are copied, each added as a
                // new expense row of the line.
                for (int j = 0; j < baseExpenses.Count; j++)
                {
                    baseExpenses.SetCurrentLine(j);
                    if (baseExpenses.ExpenseCode > 0)
                    {
                        currentExpenses.ExpenseCode = baseExpenses.ExpenseCode;
                        currentExpenses.GroupCode = baseExpenses.GroupCode;
                        currentExpenses.VatGroup = baseExpenses.VatGroup;
                        currentExpenses.LineTotal = baseExpenses.LineTotal;
                        currentExpenses.DistributionRule = baseExpenses.DistributionRule;
                        currentExpenses.Add();
                    }
                }
                // Recorded before lines.Add, matching the DocLineId stored on the picked item.
                mapLineNums.Add(baseDocumentLines.LineNum, lines.LineNum);
                lines.Add();
            }

            // Runs after the loop, so every copied line is already in the map that special lines
            // are linked through.
            AddDocumentSpeacialLinesForBaseDocument(conn, doc.SpecialLines, baseDocEntry, documentType, mapLineNums);

            var currentAdditionalExpenses = doc.Expenses;
            var baseDocumentAdditionalExpenses = baseDocument.Expenses;
            var count = baseDocumentAdditionalExpenses.Count;
            var deliveryFreightSetting = CustomConfigurationManager.GetReader(conn).ReadEnumValue<DeliveryFreightEnum>("DeliveryFreightType");
            var isFirstDelivery = DeliveryFreightManager.IsFirstDelivery(conn.Token, baseDocEntry, documentType);
            var allowSetFreight = false;
            // Freight is allowed on every delivery under EachDelivery, and under FirstDelivery
            // only when no earlier delivery exists for this base document.
            if (deliveryFreightSetting == DeliveryFreightEnum.EachDelivery || (deliveryFreightSetting == DeliveryFreightEnum.FirstDelivery && isFirstDelivery))
                allowSetFreight = true;

            for (int i = 0; i < count; i++)
            {
                baseDocumentAdditionalExpenses.SetCurrentLine(i);

                // Base expenses without a positive code are skipped and add no row.
                if (baseDocumentAdditionalExpenses.ExpenseCode <= 0)
                    continue;

                // A closed base expense, when freight is allowed, is copied by value as a
                // standalone expense, since it is not linked to the base.
                if (baseDocumentAdditionalExpenses.Status == BoStatus.bost_Close && allowSetFreight)
                {
                    currentAdditionalExpenses.ExpenseCode = baseDocumentAdditionalExpenses.ExpenseCode;
                    currentAdditionalExpenses.LineTotal = baseDocumentAdditionalExpenses.LineTotal;
                    currentAdditionalExpenses.Project = baseDocumentAdditionalExpenses.Project;
                    currentAdditionalExpenses.Remarks = baseDocumentAdditionalExpenses.Remarks;
                    currentAdditionalExpenses.TaxCode = baseDocumentAdditionalExpenses.TaxCode;
                    currentAdditionalExpenses.VatGroup = baseDocumentAdditionalExpenses.VatGroup;
                }
                else
                {
                    // Otherwise the expense is linked to its base expense. Its total is copied
                    // when freight is allowed and forced to zero on later deliveries under
                    // FirstDelivery; any other setting leaves the total as set by the link.
                    currentAdditionalExpenses.BaseDocEntry = baseDocEntry;
                    currentAdditionalExpenses.BaseDocLine = baseDocumentAdditionalExpenses.LineNum;
                    currentAdditionalExpenses.BaseDocType = (int)documentType;
                    if (allowSetFreight)
                        currentAdditionalExpenses.LineTotal = baseDocumentAdditionalExpenses.LineTotal;
                    if (!allowSetFreight && deliveryFreightSetting == DeliveryFreightEnum.FirstDelivery)
                        currentAdditionalExpenses.LineTotal = 0;
                }

                currentAdditionalExpenses.Add();
            }

            // The base document loaded at the start is released here; the exception paths above
            // leave before reaching this line.
            baseDocument.Dispose();
        }
    }
}
