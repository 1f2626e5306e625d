/*
 * Builds draft document lines from one base document, pairing each open base line with the scanned
 * warehouse row that references it. AddDocumentLinesForBaseDocument loads the base document, walks
 * its lines in order, and fills and adds one draft line per matched row, copying base references,
 * prices, batches or serials, dimensions, user fields and projects. It records which base line
 * produced which draft line. That map is then passed on so that special lines are also copied from
 * the base document.
 */
using System;
using System.Collections.Generic;
using CylaLia.BaseLayer.DI;
using CylaLia.Tools.Documents;
using System.Linq;
using System.Dynamic;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Base.Extensions;
using CylaLia.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;
using CylaLia.WMS.API;
using CylaLia.Base.CustomConfig;
using System.Net.Http;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools
    {
        internal partial class Draft
        {

            public void AddDocumentLinesForBaseDocument(TransactionWMS transactionWMS, CylaLia.WebAPI.Model.BusinessItem.BusinessItem value, WMSConnection conn, Documents doc, CylaLia.BaseLayer.DI.Document_Lines lines, int baseDocEntry, BoObjectTypes documentType)
            {
                // The base document is loaded by key so its lines, prices and base references can
                // be read while the draft lines are filled.
                Documents baseDocument = conn.Company.GetBusinessObject(documentType) as Documents;
                baseDocument.GetByKey(baseDocEntry);

                Document_Lines baseDocLines = baseDocument.Lines;


                // Only rows of the first child collection that point at this base document and
                // whose UoM differs from "STU" are considered. The query is deferred, so it is
                // re-evaluated at each lookup inside the loop.
                var rowsInWh = value.Childs[0].Properties.Where(prp => prp.GetValue<int>("BaseDocEntry") == baseDocEntry && prp.GetValue<string>("UoM") != "STU");
                // Maps each base line number to the draft line number created from it, for the
                // special-lines step at the end.
                var updatedLines = new Dictionary<int, int>();
                bool convertToPurchasingUoM = CustomConfigurationManager.GetReader(conn).ReadBoolValue("GRPOUsePurchaseUoMFromBaseDocument");


                for (int i = 0; i < baseDocLines.Count; i++)
                {

                    int lineNumToMatch;
                    baseDocLines.SetCurrentLine(i);
                    // The activity check runs before any skip, so a single inactive item on any
                    // base line aborts the whole method, even if that line would be skipped.
                    if (!conn.IsItemActive(baseDocLines.ItemCode))
                        throw new Exception(string.Format(conn.Translator().Translate("Item {0} is inactive"), baseDocLines.ItemCode));


                    // Ingredient lines are copied with the base quantity and warehouse whatever
                    // was scanned, before the open-quantity check. No row is needed for them.
                    if (baseDocLines.TreeType == BoItemTreeTypes.iIngredient)
                    {

                        lines.ItemCode = baseDocLines.ItemCode;
                        lines.Quantity = baseDocLines.Quantity;
                        lines.WarehouseCode = baseDocLines.WarehouseCode;
                        lines.BaseEntry = baseDocument.DocEntry;
                        lines.BaseLine = baseDocLines.LineNum;
                        lines.BaseType = (int)documentType;

                        lines.Add();


                        continue;
                    }
                    // Lines with nothing left open are skipped.
                    if (baseDocLines.RemainingOpenInventoryQuantity == 0)
                        continue;
                    var itemCode = baseDocLines.ItemCode;
                    lineNumToMatch = baseDocLines.LineNum;
                    var row = rowsInWh.FirstOrDefault(prp => prp["BaseDocEntry"] == baseDocEntry && prp["BaseDocLineNum"] == lineNumToMatch);
                    #region //sprawdz czy istnieje w arrayu rows.
                    if (row == null)
                        continue;
                    #endregion

                    double remainingOpenQty = baseDocLines.RemainingOpenQuantity;
                    // Converts the open quantity to inventory units, e.g. 10 open at 6 per unit
                    // gives 60.
                    double remainingOpenInInvUOm = baseDocLines.RemainingOpenQuantity * baseDocLines.UnitsOfMeasurment;

                    double inWarehouse = row.SubLines.Sum(ln => ln.GetValue<double>("Quantity"));
                    double quantity = inWarehouse;

                    double qtyPerUnit = 1;

                    if (transactionWMS == TransactionWMS.GRPO && convertToPurchasingUoM)
                    {
                        qtyPerUnit = baseDocLines.UnitsOfMeasurment;
                        // With the setting on, a GRPO line is scaled by the base line's units
                        // factor, e.g. 3 scanned at 12 per unit gives 36, rounded to the
                        // configured precision. The sublines and bin allocations are scaled the
                        // same way.
                        quantity = Math.Round(inWarehouse * baseDocLines.UnitsOfMeasurment, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        row.SubLines.ForEach(subLine => subLine["Quantity"] = Math.Round((decimal)subLine["Quantity"] * (decimal)qtyPerUnit, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero));
                        row.BinAllocations.ForEach(subLine => subLine["Quantity"] = Math.Round((decimal)subLine["Quantity"] * (decimal)qtyPerUnit, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero));
                        var quantitySublines = row.SubLines.Sum(ln => ln.GetValue<double>("Quantity"));
                        // Rounding each subline separately can leave their sum off from the
                        // rounded total. The difference is added to the last subline and to its
                        // bin allocation with the same LineId, so the parts still sum to quantity.
                        var diff = quantity - quantitySublines;
                        if (diff != 0)
                        {
                            var lastSubline = row.SubLines.Last();
                            lastSubline["Quantity"] += (decimal)diff;
                            var allocation = row.BinAllocations.FirstOrDefault(prp => prp["LineId"] == lastSubline["LineId"]);
                            if (allocation != null)
                                allocation["Quantity"] += (decimal)diff;
                        }
                    }
                    if (inWarehouse == 0 && CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonDraftSaveQtyOnlyPickedItems"))
                        continue;
                    // When less than the open quantity is available and the setting is off, the
                    // line is raised to the full open amount. For example, 24 picked against 60
                    // open becomes 60 in inventory units and 10 in base units.
                    if (quantity < remainingOpenInInvUOm && !CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonDraftSaveQtyOnlyPickedItems"))
                    {
                        inWarehouse = remainingOpenQty;
                        quantity = remainingOpenInInvUOm;
                    }

                    var qty = inWarehouse;
                    var qtyInInvUom = quantity;
                    // The row's quantity is zeroed after its value has been captured in qty.
                    inWarehouse = 0;
                    row["Quantity"] = inWarehouse;
                    string whsCode = row["WhsCode"];

                    lines.ItemCode = itemCode;
                    lines.InventoryQuantity = qtyInInvUom;
                    lines.WarehouseCode = whsCode;


                    lines.BaseEntry = baseDocument.DocEntry;
                    lines.BaseLine = baseDocLines.LineNum;
                    lines.BaseType = (int)documentType;

                    lines.Currency = baseDocLines.Currency;
                    lines.UnitPrice = baseDocLines.UnitPrice;

                    lines.Price = baseDocLines.Price;

                    if (transactionWMS == TransactionWMS.GRPO)
                    {
                        foreach (var licensePlateXml in value.LicensePlates)
                            RecalculationUoMForItemInSU(licensePlateXml, row, baseDocLines.UnitsOfMeasurment);
                    }

                    // The draft line number is stored on the row before Add moves the line cursor
                    // on.
                    row["DocLineId"] = lines.LineNum;

                    AddBatchesSerialsToDocumentLine(transactionWMS, conn, lines, row, itemCode, whsCode, true);

                    FillDefaultRevisionWithBaseLine(conn, baseDocLines, lines, itemCode);

                    SetLineUdfs(row.UserFields, lines);

                    row["Series"] = value.GetValue<int>("Series");

                    SetDimensions(lines, conn, row, transactionWMS);

                    FillExtraSAPFields(lines, row);
                    SaveUpQtyForLine(lines, row);
                    if (value.Header.Exists(prp => prp.Name.Equals("PrjCode", StringComparison.InvariantCultureIgnoreCase)))
                        SetLineProject(lines, value["PrjCode"]);




                    // Dictionary.Add throws ArgumentException if the same base line number is
                    // added twice.
                    updatedLines.Add(baseDocLines.LineNum, lines.LineNum);

                    lines.Add();


                }
                var preparationHelper = new DocumentsTools();
                // Special lines are copied only after all item lines exist, so updatedLines holds
                // the complete base-to-draft line mapping.
                preparationHelper.AddDocumentSpeacialLinesForBaseDocument(conn, doc.SpecialLines, baseDocEntry, documentType, updatedLines);
                baseDocument.Dispose();
            }
        }
    }
}
