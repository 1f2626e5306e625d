/*
 * Builds the lines and expenses of a new document from an open base document, for the base lines
 * that the incoming business item has scanned quantities for. Base document data is loaded once
 * and its lines are walked in line order. Each line is matched by entry and line number to a
 * sub-item of the business item's first child, then written into the shared lines cursor, where
 * every value set before an Add call belongs to that one line. Parent BOM lines get a quantity
 * scaled from their components. Other lines get quantity and unit of measure from configuration
 * flags, catch-weight status and the transaction type, and their sub-line and bin quantities are
 * rescaled to match. A map from base line numbers to new line numbers then feeds the special-line
 * step, and document-level expenses are copied according to the delivery freight setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Enums;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;
using CylaLia.WMS.API.Queries.BaseDocuments;
using CylaLia.WMS.API.Tools;
using Force.DeepCloner;
using Document_Lines = CylaLia.BaseLayer.DI.Document_Lines;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public void AddDocumentLinesForBaseDocumentWithQueries(TransactionWMS transactionWMS, BusinessItem value, WMSConnection conn, Documents doc, Document_Lines lines, int baseDocEntry, BoObjectTypes documentType)
        {
            BaseDocumentsQueries baseDocumentsQueries = new BaseDocumentsQueries(conn.IsHana);
            // Header, lines, special lines and expenses of the base document all come from this
            // one call, and every later step reads from baseDocData.
            var baseDocData = baseDocumentsQueries.GetBaseDocData(baseDocEntry, documentType, conn.IsPFInstalled, conn.Token);

            // Only sub-items of the first child container for this base entry are taken, excluding
            // those whose UoM is "STU"; the Where query is deferred, so it is re-run each time it
            // is enumerated below.
            var documentSubItems = value.Childs[0].Properties.Where(pr1 => pr1.GetValue<int>("BaseDocEntry") == baseDocEntry && pr1.GetValue<string>("UoM") != "STU");
            // Pairs each base line number with the target line number it produced; filled at the
            // end of each loop pass and handed to the special-line step after the loop.
            Dictionary<int, int> documentLineMatching = new Dictionary<int, int>();
            bool showPickList = value.GetValue<bool>("ShowPickList", false);
            // Configuration values are read once per call and shared by every line in the loop.
            CatchWeightQuantityDifferenceCorrectionEnum GRPOCatchWeightQuantityDifferenceCorrection = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadEnumValue<CatchWeightQuantityDifferenceCorrectionEnum>("GRPOCatchWeightQuantityDifferenceCorrection");
            bool GRPOUsePurchaseUoMFromBaseDocument = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("GRPOUsePurchaseUoMFromBaseDocument");
            bool DeliveryUseSalesUoMFromBaseDocument = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");

            BoObjectTypes baseDocumentType = (BoObjectTypes)value["BaseDocumentType"];

            // A pick list document is one whose header has a PickAbsEntry field (case-insensitive)
            // with a value above 0; for such documents the configured correction mode is replaced
            // by CorrectionByWeightedQuantity.
            bool isPickListDocument = value.Header.Exists(k => k.Name.EqualsICIC("PickAbsEntry")) && value.GetValue<int>("PickAbsEntry", 0) > 0;
            if (isPickListDocument)
                GRPOCatchWeightQuantityDifferenceCorrection = CatchWeightQuantityDifferenceCorrectionEnum
                    .CorrectionByWeightedQuantity;
            // Ascending LineNum order makes the target lines follow the base document's order.
            var orderedBaseDocumentLines = baseDocData.Lines.OrderBy(k => k.LineNum);
            foreach (var baseDocumentLines in orderedBaseDocumentLines)
            {
                string itemCode = baseDocumentLines.ItemCode;

                int lineNumToMatch = baseDocumentLines.LineNum;
                // Base lines with nothing left open in inventory units are skipped, and so are
                // lines with no scanned sub-item.
                if (baseDocumentLines.RemainingOpenInventoryQuantity == 0)
                    continue;
                SubBusinessItemContainer documentItem = null;
                documentItem = documentSubItems.FirstOrDefault(pr => pr["BaseDocEntry"] == baseDocEntry && pr["BaseDocLineNum"] == lineNumToMatch);
                if (documentItem == null)
                    continue;
                // Open quantity in inventory units, e.g. 5 open at 12 per unit gives 60; for
                // non-BOM lines this is replaced further down by the truncated scanned quantity.
                double baseDocLineQty = baseDocumentLines.RemainingOpenQuantity * baseDocumentLines.UnitsOfMeasurment; // in Ivnetory UoM
                double totalDocumentInventoryQty = (double)documentItem.SubLines.Sum(ln => ln.GetValue<decimal>("Quantity"));
                // True only when the item has a SalesUoMFromBaseDocument property and it is true,
                // so items without the property read as false.
                bool salesUoMFromBaseDocument =
                    documentItem.Properties.Exists(k =>
                        k.Name.EqualsICIC("SalesUoMFromBaseDocument") &&
                        documentItem.Properties.GetValue<bool>("SalesUoMFromBaseDocument")
                    );

                // Parent BOM lines take their quantity from the component sub-items whose
                // ParentBOMWMSLineNum equals this parent's WMSLineNum.
                if (baseDocumentLines.TreeType == BoItemTreeTypes.iParentItemTree)
                {
                    int wmsLineNum = documentItem.Properties.GetValue<int>("WMSLineNum");
                    IEnumerable<SubBusinessItemContainer> componentItems = documentSubItems.Where(pr =>
                        pr["BaseDocEntry"] == baseDocEntry && pr["ParentBOMWMSLineNum"] == wmsLineNum);
                    double baseDocQty = baseDocumentLines.Quantity;
                    double totalSubDocumentQty = 0;
                    double totalOpenBaseDocumentlineQty = 0;
                    foreach (var c in componentItems)
                    {
                        double subDocTotalQty = (double)c.SubLines.Sum(ln => ln.GetValue<decimal>("Quantity"));
                        double openBaseDocLineQty = c["OpenQuantity"];
                        totalSubDocumentQty += subDocTotalQty;
                        totalOpenBaseDocumentlineQty += openBaseDocLineQty;
                    }

                    // With no components, or components with zero open quantity, the parent line
                    // is skipped, which also avoids dividing by zero below.
                    if (totalOpenBaseDocumentlineQty == 0)
                    {
                        continue;
                    }

                    // The delivered share of the components is applied to the parent's quantity,
                    // e.g. parent 10, components scanned 30 of 60 open gives 10 * 30 / 60 = 5.
                    double finalQty = (baseDocQty * totalSubDocumentQty) / totalOpenBaseDocumentlineQty;
                    lines.ItemCode = itemCode;
                    lines.Quantity = finalQty;
                    // Unlike the regular path, the warehouse here comes from the base line, not
                    // from the scanned item.
                    lines.WarehouseCode = baseDocumentLines.WarehouseCode;
                    lines.BaseEntry = baseDocData.DocEntry;
                    lines.BaseLine = lineNumToMatch;
                    lines.BaseType = (int)documentType;
                    lines.SalesPersonCode = baseDocumentLines.SlpCode;
                    // The parent line is added here without batches, user fields, expenses or an
                    // entry in documentLineMatching.
                    lines.Add();
                    continue;
                }

                // A line with nothing scanned is skipped unless it is a sales tree item.
                if (totalDocumentInventoryQty == 0 && !(baseDocumentLines.TreeType == BoItemTreeTypes.iSalesTree)) continue;

                // An inactive item throws and stops the whole method; lines already added to the
                // cursor stay there.
                if (!conn.IsItemActive(itemCode))
                    throw new Exception(string.Format(conn.Translator().Translate("Item {0} is inactive"), itemCode));

                // Catch-weight total of the scanned sub-lines; a sub-line without
                // QuantityCatchWeight counts as 0.
                double totalDocumentQty = (double)documentItem.SubLines.Sum(prp => (decimal)prp.GetValue<double>("QuantityCatchWeight", 0));
                // When the item keeps the sales UoM, the two totals exchange roles: the
                // catch-weight total becomes the quantity used below and the scanned count becomes
                // totalDocumentQty.
                if (salesUoMFromBaseDocument)
                    Utils.SwapDoubleVariables(ref totalDocumentInventoryQty, ref totalDocumentQty);

                // Truncates, not rounds, to QtyPrecision decimals: the factor is "1" followed by
                // that many zeros, so with precision 3 the value 2.34567 becomes 2345 / 1000 =
                // 2.345.
                totalDocumentInventoryQty =
                    (double)(Math.Truncate(decimal.Parse("1".PadRight(FormattingSapSettings.Manager.QtyPrecision + 1, '0')) * (decimal)totalDocumentInventoryQty) / decimal.Parse("1".PadRight(FormattingSapSettings.Manager.QtyPrecision + 1, '0')));
                // From here on baseDocLineQty holds the truncated scanned quantity rather than the
                // base line's open quantity.
                baseDocLineQty = totalDocumentInventoryQty; //Assign remaining
                totalDocumentInventoryQty = 0; //Clear remaining... we will want auto assign

                documentItem["Quantity"] = totalDocumentInventoryQty;

                // The warehouse is taken from the scanned item.
                string documentItemWarehouse = documentItem["WhsCode"];

                lines.ItemCode = itemCode;
                lines.WarehouseCode = documentItemWarehouse;
                lines.BaseEntry = baseDocData.DocEntry;
                lines.BaseLine = baseDocumentLines.LineNum;
                lines.BaseType = (int)documentType;
                lines.Currency = baseDocumentLines.Currency;
                lines.UnitPrice = baseDocumentLines.UnitPrice;
                lines.Price = baseDocumentLines.Price;
                lines.SalesPersonCode = baseDocumentLines.SlpCode;

                // Base document units are kept only for goods receipts with their flag, or
                // deliveries with theirs; otherwise the else branch below converts back to base
                // units itself.
                if ((transactionWMS == TransactionWMS.GoodsReciptPO && GRPOUsePurchaseUoMFromBaseDocument) ||
                (transactionWMS == TransactionWMS.DeliveryOrder && DeliveryUseSalesUoMFromBaseDocument))
                {
                    double qtyPerUnit = 1; //UnitsofMeasure
                    if (conn.IsCatchWeightItem(itemCode))
                    {
                        //document item qty is catch weight
                        lines.Quantity = baseDocLineQty;

                        //inventory qty = catchweight qty * Uom (not adjest to documnet) e.g. buying 11 thousand pieces instead of 11 thousands gramm
                        lines.InventoryQuantity = totalDocumentQty * (salesUoMFromBaseDocument ? baseDocumentLines.UnitsOfMeasurment : 1d);
                        // Units of measure become inventory quantity per line quantity in decimal
                        // arithmetic, e.g. 10 over 4 gives 2.5; a line Quantity of 0 makes the
                        // decimal division throw DivideByZeroException.
                        lines.UnitsOfMeasurment =
                            (double)((decimal)lines.InventoryQuantity /
                                     (decimal)lines.Quantity);
                        // The base price per inventory unit is rescaled to the new unit, e.g.
                        // price 24 at 12 per unit is 2 per inventory unit, and at 2.5 per unit
                        // becomes 5.
                        double unitPrice = baseDocumentLines.UnitPrice / baseDocumentLines.UnitsOfMeasurment;
                        qtyPerUnit = lines.UnitsOfMeasurment;
                        lines.UnitPrice = unitPrice * lines.UnitsOfMeasurment;

                        // For pick lists each sub-line's catch weight is first multiplied by the
                        // base line's units of measure, before the precision correction and the
                        // sub-line rewrite read it.
                        if (isPickListDocument)
                            documentItem.SubLines.ForEach(k =>
                        {
                            k["QuantityCatchWeight"] *= baseDocumentLines.UnitsOfMeasurment;
                        });
                        // The precision correction runs for any correction mode other than the
                        // enum's zero value.
                        if (GRPOCatchWeightQuantityDifferenceCorrection != 0)
                            FixCWPrecision(GRPOCatchWeightQuantityDifferenceCorrection, lines, documentItem);
                        // PackageQuantity counts sub-lines with a positive Quantity, counted
                        // before the loop below rewrites those quantities.
                        lines.PackageQuantity = documentItem.SubLines.Where(k => k.GetValue<double>("Quantity", 0.0) > 0.0).Count();
                        documentItem.SubLines.ForEach(subLine =>
                        {
                            // Each sub-line's Quantity becomes its catch weight, or, when the
                            // sales UoM is kept, its quantity times the base units rounded away
                            // from zero; the bin allocation with the same LineId then gets that
                            // same value.
                            if (!salesUoMFromBaseDocument)
                                subLine["Quantity"] = subLine["QuantityCatchWeight"];
                            else
                                subLine["Quantity"] = Math.Round(((double)subLine["Quantity"]) * (baseDocumentLines.UnitsOfMeasurment), FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

                            var a = documentItem.BinAllocations.FirstOrDefault(prp => prp["LineId"] == subLine["LineId"]);

                            if (a != null)
                                a["Quantity"] = subLine["Quantity"];
                        });

                        if (isPickListDocument)
                        {

                            // For pick lists the later steps work on a deep copy that GroupSubs
                            // regroups, while the sub-item inside value keeps its ungrouped
                            // sub-lines.
                            documentItem = documentItem.DeepClone();
                            GroupSubs(documentItem);
                        }
                    }
                    else
                    {
                        //if the item is not and catch weight then
                        lines.Quantity = baseDocLineQty;
                        // Multiplying in decimal before rounding keeps binary float error out of
                        // the result, e.g. 2.5 units times 12 gives exactly 30.
                        decimal qty = (decimal)baseDocLineQty * (decimal)baseDocumentLines.UnitsOfMeasurment;
                        lines.InventoryQuantity = Math.Round(((double)qty), FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        qtyPerUnit = baseDocumentLines.UnitsOfMeasurment;
                        documentItem.SubLines.ForEach(subLine =>
                        {
                            // Sub-lines and bin allocations are scaled by the same factor but
                            // rounded each on its own, so their sums can drift from
                            // InventoryQuantity.
                            subLine["Quantity"] = Math.Round(((decimal)subLine["Quantity"] * (decimal)qtyPerUnit), FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        });
                        documentItem.BinAllocations.ForEach(subLine =>
                        {
                            subLine["Quantity"] = Math.Round(((decimal)subLine["Quantity"] * (decimal)qtyPerUnit), FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        });
                        double totalLinesQuantity = documentItem.SubLines.Sum(ln => ln.GetValue<double>("Quantity"));
                        double deltaQty = lines.InventoryQuantity - totalLinesQuantity;
                        if (deltaQty != 0)
                        {
                            var lastSubline = documentItem.SubLines.Last();
                            lastSubline["Quantity"] += deltaQty;
                            //aloc
                            var a = documentItem.BinAllocations.FirstOrDefault(prp => prp["LineId"] == lastSubline["LineId"]);
                            if (a != null)
                            {
                                // The same variable is reused so the delta is applied to the
                                // matching bin allocation as well.
                                lastSubline = a;
                                lastSubline["Quantity"] += deltaQty;
                            }
                        }
                        if (transactionWMS == TransactionWMS.GoodsReciptPO)
                        {
                            // For goods receipts, every license plate on the business item is
                            // recalculated against this item with the base line's units of
                            // measure.
                            foreach (var item in value.LicensePlates)
                            {
                                RecalculationUoMForItemInSU(item, documentItem, baseDocumentLines.UnitsOfMeasurment);
                            }
                        }
                    }
                }
                else
                {
                    // Catch-weight items on goods receipts or deliveries count packages: Quantity
                    // is the number of sub-lines with a positive quantity and UoM is weight per
                    // package, e.g. 4 packages totalling 10 give 2.5.
                    if (conn.IsCatchWeightItem(itemCode) && (transactionWMS == TransactionWMS.GoodsReciptPO  || transactionWMS == TransactionWMS.DeliveryOrder))
                        {
                        lines.Quantity = documentItem.SubLines.Where(k => k.GetValue<double>("Quantity", 0.0) > 0.0).Count();
                        lines.UnitPrice = (double)((decimal)baseDocLineQty / (decimal)lines.Quantity);
                        lines.InventoryQuantity = baseDocLineQty;
                        lines.UnitsOfMeasurment =
                            (double)((decimal)baseDocLineQty /
                                     (decimal)lines.Quantity);
                        double unitPrice = baseDocumentLines.UnitPrice / baseDocumentLines.UnitsOfMeasurment;
                        double qtyPerUnit = lines.UnitsOfMeasurment;
                        // The price per inventory unit from the base line is scaled to the weight
                        // per package, replacing the value set a few lines above.
                        lines.UnitPrice = unitPrice * lines.UnitsOfMeasurment;
                    }
                    else
                    {
                        // Plain items convert inventory quantity back to base units, e.g. 60 / 12
                        // gives 5.
                        lines.Quantity = (baseDocLineQty / baseDocumentLines.UnitsOfMeasurment);
                        lines.InventoryQuantity = baseDocLineQty;
                    }
                }
                // The item records the current line number before Add, so the helpers that follow
                // and later steps can tie the item to this line.
                documentItem["DocLineId"] = lines.LineNum;
                // Batches, revision, user fields, dimensions and extra fields are all written to
                // the current line before it is added.
                AddBatchesSerialsToDocumentLine(transactionWMS, conn, lines, documentItem, itemCode, documentItemWarehouse);
                FillDefaultRevisionWithBaseLine(conn, baseDocumentLines, lines, itemCode);
                SetLineUdfs(documentItem.UserFields, lines);
                documentItem["Series"] = value.GetValue<int>("Series", 0);
                SetDimensions(lines, conn, documentItem, transactionWMS);
                FillExtraSAPFields(lines, documentItem);
                // The project is set only when the header has a PrjCode field, matched
                // case-insensitively.
                if (value.Header.Exists(prp => prp.Name.Equals("PrjCode", StringComparison.InvariantCultureIgnoreCase)))
                {
                    SetLineProject(lines, value["PrjCode"]);
                }

                var baseDocumentLinesExpenses = baseDocumentLines.LineExpenses;
                var documentLinesExpenses = lines.Expenses;

                foreach (var baseDocumentLinesExpense in baseDocumentLinesExpenses)
                {
                    // Only base line expenses with a positive ExpenseCode are copied, each added
                    // to the line's expense collection.
                    if (baseDocumentLinesExpense.ExpenseCode > 0)
                    {
                        documentLinesExpenses.ExpenseCode = baseDocumentLinesExpense.ExpenseCode;
                        documentLinesExpenses.GroupCode = baseDocumentLinesExpense.GroupCode;
                        documentLinesExpenses.VatGroup = baseDocumentLinesExpense.VatGroup;
                        documentLinesExpenses.LineTotal = baseDocumentLinesExpense.LineTotal;
                        documentLinesExpenses.DistributionRule = baseDocumentLinesExpense.DistributionRule;
                        documentLinesExpenses.Add();
                    }
                }
                // The pair is recorded before lines.Add; a repeated base LineNum would make
                // Dictionary.Add throw ArgumentException.
                documentLineMatching.Add(baseDocumentLines.LineNum, lines.LineNum);
                lines.Add();



            }
            // Special lines are linked through the base-to-target line map, which holds no entries
            // for parent BOM lines.
            AddDocumentSpeacialLinesForBaseDocument(conn, doc.SpecialLines, baseDocData.SpecialLines, documentType, documentLineMatching);

            //Document Expenses

            DocumentsAdditionalExpenses docExpenses = doc.Expenses;
            var baseDocExpeses = baseDocData.DocExpenses;
            var deliveryFreightType =
                CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadEnumValue<DeliveryFreightEnum>(
                    "DeliveryFreightType");
            bool isFirstDelivery =
                CylaLia.Base.Managers.DeliveryFreightManager.IsFirstDelivery(conn.Token, baseDocEntry, documentType);
            bool addCharges = false;
            // Charges apply for every delivery under UseFromAllDeliveries, or only on the first
            // delivery under UseFromFirstDelivery.
            if ((deliveryFreightType == DeliveryFreightEnum.UseFromAllDeliveries) ||
                ((deliveryFreightType == DeliveryFreightEnum.UseFromFirstDelivery) && isFirstDelivery))
                addCharges = true;

            foreach (var baseDocumentExpense in baseDocExpeses)
            {
                if (baseDocumentExpense.ExpenseCode > 0)
                {
                    // A closed base expense is copied as standalone values when charges apply; any
                    // other expense is linked to its base expense line instead.
                    if ((baseDocumentExpense.Status == BoStatus.bost_Close) && addCharges)
                    {
                        docExpenses.ExpenseCode = baseDocumentExpense.ExpenseCode;
                        docExpenses.LineTotal = baseDocumentExpense.LineTotal;
                        docExpenses.Project = baseDocumentExpense.Project;
                        docExpenses.Remarks = baseDocumentExpense.Remarks;
                        docExpenses.TaxCode = baseDocumentExpense.TaxCode;
                        docExpenses.VatGroup = baseDocumentExpense.VatGroup;
                    }
                    else
                    {
                        docExpenses.BaseDocEntry = baseDocEntry;
                        docExpenses.BaseDocLine = baseDocumentExpense.LineNum;
                        docExpenses.BaseDocType = (int)documentType;
                        if (addCharges)
                            docExpenses.LineTotal = baseDocumentExpense.LineTotal;
                        // Under UseFromFirstDelivery, deliveries after the first keep the link to
                        // the base expense but with a zero amount.
                        if (!addCharges && deliveryFreightType == DeliveryFreightEnum.UseFromFirstDelivery)
                            docExpenses.LineTotal = 0;
                    }
                    // Add runs for every expense with a positive code, whichever branch filled it.
                    docExpenses.Add();
                }
            }
        }
    }
}
