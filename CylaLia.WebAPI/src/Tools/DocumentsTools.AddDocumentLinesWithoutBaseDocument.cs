/*
 * Turns the item rows of a business item's first child into rows of a WMS document-lines
 * collection, for rows that have no base document. Rows can be filtered by quantity, skipped when
 * they already point to a base document, and skipped when their UoM is STU. The remaining rows get
 * a resolved quantity and an optional UoM conversion, with catch-weight handling for GRPO and
 * purchase returns. Each row is written onto the shared `lines` cursor. Helper methods then fill
 * batches, serials, revision, UDFs, dimensions and extra fields before `lines.Add()` moves to a
 * new row.
 */
using CylaLia.BaseLayer.DI;
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API;
using CylaLia.Base.CustomConfig;
using System.Runtime;
using System.Net.NetworkInformation;
using System.Collections.Immutable;
using CylaLia.WMS.API.Tools;
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;
using Hangfire.States;
using CylaLia.Base.Extensions;
using System.Security.Cryptography.Pkcs;
using System.Net.Http;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        public void AddDocumentLinesWithoutBaseDocumentNew(TransactionWMS transactionWMS, BusinessItem value, WMSConnection conn, Document_Lines lines, DocumentOperationType docType, bool savingDraft = false)
        {
            var itemLines = Enumerable.Empty<SubBusinessItemContainer>();
            // Read once per call; it decides later whether a row's UoM is converted to base
            // quantity.
            var useBaseUnitsOnGrpo = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("GRPOUsePurchaseUoMFromBaseDocument");
            // When a draft is saved and CommonDraftSaveQtyOnlyPickedItems is off, every row is
            // kept, even those with zero quantity. Otherwise rows whose Quantity parses to 0 are
            // dropped here. Only the first child is read.
            if (savingDraft && !CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonDraftSaveQtyOnlyPickedItems"))
                itemLines = ((List<SubBusinessItem>)value.Childs)[0].Properties;
            else
                itemLines = ((List<SubBusinessItem>)value.Childs)[0].Properties.Where(p => NumberParser.ParseToDouble(p["Quantity"].ToString()) != 0);
            foreach (var lineToAdd in itemLines)
            {
                // BaseDocEntry is looked at only while saving a draft.
                bool baseDocEntryExist = savingDraft && lineToAdd.Properties.Count(pr => pr.Name.Equals("BaseDocEntry")) > 0;
                string itemCode;
                // A value other than 0 or -1 marks a row tied to a base document, so that row is
                // left out.
                if (baseDocEntryExist && lineToAdd.Properties["BaseDocEntry"] != 0 && lineToAdd.Properties["BaseDocEntry"] != -1)
                    continue;
                else
                    itemCode = lineToAdd["ItemCode"];

                var uomCode = lineToAdd["UoM"];

                // Rows whose UoM is STU (any case) produce no document line at all.
                if (!uomCode.ToString().Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (!conn.IsItemActive(itemCode))
                            throw new Exception(string.Format(CylaLia.Base.Extensions.ConnectionExtensions.Translator(conn).Translate("Item {0} is inactive"), itemCode));
                        double qty = 0;
                        // For items not managed by serial on release only, the quantity is the sum
                        // of the sublines, e.g. sublines 2 and 3 give 5. Otherwise the row's own
                        // Quantity is used.
                        bool manageSerialMethodBool = conn.GetManageSerialMethodOnReleaseOnly(itemCode);
                        if (!manageSerialMethodBool)
                            qty = lineToAdd.SubLines.Sum(ln => ln.GetValue<double>("Quantity"));
                        else
                            qty = lineToAdd["Quantity"];

                        // For drafts that keep all rows, a zero quantity falls back to Ordered if
                        // that property exists, else to OpenQuantity. In every other case the row
                        // is skipped.
                        if (qty == 0)
                        {
                            if (savingDraft && !CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonDraftSaveQtyOnlyPickedItems"))
                            {
                                if (lineToAdd.Properties.Count(pr => pr.Name.Equals("Ordered", StringComparison.InvariantCultureIgnoreCase)) > 0)
                                {
                                    qty = lineToAdd.GetValue<double>("Ordered");
                                }
                                else
                                {
                                    qty = lineToAdd.GetValue<double>("OpenQuantity");
                                }
                            }
                            else continue; //if qty == 0 skip this line
                        }

                        // This is the last fallback before a row with no quantity is dropped.
                        if (qty == 0 && lineToAdd.Properties.Exists(k => k.Name.EqualsICIC("Quantity")))
                        {
                            qty = lineToAdd["Quantity"];
                        }

                        if (qty == 0) continue;

                        // The current row is reused while it has no ItemCode; otherwise a fresh
                        // row is appended first.
                        if (!String.IsNullOrEmpty(lines.ItemCode))
                            lines.Add();
                        lines.ItemCode = itemCode;

                        // With base units on, this reads the item's sales or purchase units factor
                        // from OITM. Any single quote in the item code is doubled inside the
                        // literal. Other document types keep 1.
                        double baseUnit = 1;
                        if (lines.UseBaseUnits == BoYesNoEnum.tYES)
                            switch (docType)
                            {
                                case DocumentOperationType.Sales:
                                    baseUnit = conn.ExecuteScalar<double>(String.Format(@"SELECT ""NumInSale"" FROM ""OITM"" WHERE ""ItemCode"" = N'{0}'", itemCode?.Replace("'", "''")));
                                    break;
                                case DocumentOperationType.Purchase:
                                    baseUnit = conn.ExecuteScalar<double>(String.Format(@"SELECT ""NumInBuy"" FROM ""OITM"" WHERE ""ItemCode"" = N'{0}'", itemCode?.Replace("'", "''")));
                                    break;
                            }

                        // WAPI-24 added new properties for extended document lines tracking
                        lineToAdd["DocLineId"] = lines.LineNum;

                        // The warehouse is read before the quantities below are scaled.
                        string warehouseCode = lineToAdd["WhsCode"];

                        string itemUom = lineToAdd.GetValue<string>("UoM");
                        double baseQty = 1;

                        // For catch-weight items, Quantity is the number of sublines and
                        // UnitsOfMeasurment is qty divided by that count in decimal, e.g. 12.5
                        // over 5 sublines gives 2.5. PackageQuantity counts sublines with a
                        // positive quantity.
                        if ((transactionWMS == TransactionWMS.GRPO || transactionWMS == TransactionWMS.PurchaseReturn) && conn.IsCatchWeightItem(itemCode))
                        {
                            lines.Quantity = lineToAdd.SubLines.Count;
                            lines.UnitsOfMeasurment = (double)((decimal)qty / (decimal)lines.Quantity);
                            lines.PackageQuantity = lineToAdd.SubLines.Where(k => k.GetValue<double>("Quantity", 0) > 0).Count();
                            var QtyCorrection = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadEnumValue<CylaLia.Tools.Documents.Enums.CatchWeightQuantityDifferenceCorrectionEnum>("GRPOCatchWeightQuantityDifferenceCorrection");
                            //ignore no correction
                            if (QtyCorrection != CylaLia.Tools.Documents.Enums.CatchWeightQuantityDifferenceCorrectionEnum.noCorrection)
                                FixCWPrecision(QtyCorrection, lines, lineToAdd);
                        }
                        else if (useBaseUnitsOnGrpo && !string.IsNullOrEmpty(itemUom))
                            baseQty = conn.GetItemBaseQtyCodeFromUom(itemCode, lineToAdd.GetValue<string>("UoM"));
                        // A conversion of 0 is treated as 1, so quantities are never zeroed.
                        if (baseQty == 0)
                            baseQty = 1;
                        // The row, its sublines and its bin allocations are all scaled, so batch,
                        // serial and bin helpers see base-unit amounts. For example, Quantity 2
                        // with factor 6 becomes 12.
                        if (baseQty != 1)
                        {
                            lineToAdd["Quantity"] *= baseQty;
                            lineToAdd.SubLines.ForEach(k => k["Quantity"] *= baseQty);
                            lineToAdd.BinAllocations.ForEach(k => k["Quantity"] *= baseQty);
                        }

                        // qty was taken before the scaling, so 2 times 6 gives 12 here.
                        lines.InventoryQuantity = qty * baseQty;
                        lines.WarehouseCode = warehouseCode;

                        // This receives the already scaled row.
                        AddBatchesSerialsToDocumentLine(transactionWMS, conn, lines, lineToAdd, itemCode, warehouseCode, savingDraft);

                        FillDefaultRevision(conn, lines, itemCode);

                        // Add user fields
                        SetLineUdfs(lineToAdd.UserFields, lines);


                        // The header's Series defaults to 0 and is copied onto the row before the
                        // dimension calls that read it.
                        var series = value.GetValue<int>("Series", 0);
                        lineToAdd["Series"] = series;

                        SetDimensions(lines, conn, lineToAdd, transactionWMS);

                        // GRPO lines are matched to their SU items through the row's WMSLineNum.
                        if (transactionWMS == TransactionWMS.GRPO)
                            SynchronizeAllSUItemsDimensions(lines, conn, transactionWMS, value, lineToAdd["WMSLineNum"], itemCode, series);

                        FillExtraSAPFields(lines, lineToAdd);

                        // The project is set only when the header carries PrjCode.
                        if (value.Header.Exists(prp => prp.Name.Equals("PrjCode", StringComparison.InvariantCultureIgnoreCase)))
                            SetLineProject(lines, value["PrjCode"]);

                        // UnitPrice is copied only when the header's UseDrafts flag is true and
                        // the row has a price.
                        if (value.Header.Count(pr => pr.Name.Equals("UseDrafts", StringComparison.InvariantCultureIgnoreCase)) > 0 && value.Header["UseDrafts"])
                        {
                            if (lineToAdd.Properties.Exists(prp => prp.Name.Equals("UnitPrice")))
                                lines.UnitPrice = lineToAdd.Properties["UnitPrice"];
                        }

                        //UoM
                        if (lineToAdd.Properties.Exists(prp => prp.Name.Equals("UoM")))
                        {
                            // Any positive UoM entry found for the code switches the row off base
                            // units.
                            lines.UoMEntry = conn.GetUomEntryByUomCode(lineToAdd.Properties.GetValue<string>("UoM"));
                            if (lines.UoMEntry > 0)
                                lines.UseBaseUnits = BoYesNoEnum.tNO;
                        }
                        // This appends an empty row, so the next item starts on a row with no
                        // ItemCode.
                        lines.Add();
                    }
            }
        }
    }
}
