using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools
    {
        /// The goods receipt PO of the document API: its item list (WMSItemList lines: WMSLineNum, ItemCode, Qty, DistNumber, WhsCode,
        /// BaseEntry/BaseLine of the purchase order line, SUCode) and its storage units (LicensePlates).
        public static class GoodsReceiptPO
        {
            public const int PurchaseOrderObjectType = 22, ObjectType = 20;

            /// The document's lines.
            public static List<BusinessItemGroup> Lines(BusinessItem item) => item.SubBusinessItemContainers(ItemTools.ItemListGroup).ToList();

            /// The document's storage units as stored.
            public class Manager
            {
                private readonly WMSConnection connection;
                private readonly BusinessItem item;

                public Manager(WMSConnection connection, BusinessItem item, HttpRequestMessage request)
                {
                    this.connection = connection;
                    this.item = item;
                    Request = request;
                }

                public HttpRequestMessage Request { get; }

                /// Puts the document's storage units as stored into its LicensePlates: those it names and, for a posted receipt (DocEntry),
                /// those registered on it; a unit not stored yet stays as sent.
                public void OpenDocumentSU()
                {
                    var codes = item.LicensePlates.Select(l => l.GetValue<string>("SUCode")).Where(c => !string.IsNullOrEmpty(c)).ToList();
                    int docEntry = item.GetValue<int>("DocEntry", 0);
                    if (docEntry > 0) codes.AddRange(LicensePlateManager.GetSUCodesForDocument(connection, ObjectType, docEntry));
                    foreach (var code in codes.Distinct(StringComparer.InvariantCultureIgnoreCase).ToList())
                    {
                        var stored = LicensePlateManager.GetLicensePlate(connection, code);
                        if (stored == null) continue;
                        int index = item.LicensePlates.FindIndex(l => string.Equals(l.GetValue<string>("SUCode"), code, StringComparison.InvariantCultureIgnoreCase));
                        if (index >= 0) item.LicensePlates[index] = stored;
                        else item.LicensePlates.Add(stored);
                    }
                }
            }

            /// Checks the document before it is posted; each fault goes to the item's errors (WMSErrors, with the line's WMSLineNum).
            public class ValidationManager
            {
                private readonly BusinessItem item;
                private readonly WMSConnection connection;

                public ValidationManager(BusinessItem item, WMSConnection connection, HttpRequestMessage request)
                {
                    this.item = item;
                    this.connection = connection;
                    Request = request;
                }

                public HttpRequestMessage Request { get; }

                /// The document with the faults found: an unknown vendor; no lines; a line whose item is unknown or no purchase item,
                /// whose quantity is not above 0, whose warehouse is unknown, whose batch or serial item has no number, or whose quantity
                /// is above its purchase order line's open quantity; and a total other than the storage units' target (TargetSum).
                public BusinessItem GetBusinessItem()
                {
                    string cardCode = item.GetValue<string>("CardCode", "");
                    if (cardCode.Length > 0 && connection.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OCRD\" WHERE \"CardCode\" = @p0", WMSConnection.Args(cardCode)) == 0)
                        item.AddMessage(BusinessItem.ErrorsGroup, "Unknown business partner " + cardCode);
                    var lines = Lines(item);
                    if (lines.Count == 0) item.AddMessage(BusinessItem.ErrorsGroup, "The document has no lines");
                    foreach (var line in lines) CheckLine(line);
                    double target = item.GetValue<double>("TargetSum", 0);
                    double total = lines.Sum(l => ToDouble((object)l["Qty"]));
                    if (target > 0 && Math.Abs(target - total) > 0.000001)
                        item.AddMessage(BusinessItem.ErrorsGroup, $"The quantity received ({Format(total)}) is not the storage units' target ({Format(target)})");
                    return item;
                }

                private void CheckLine(BusinessItemGroup line)
                {
                    int lineNum = Convert.ToInt32(line["WMSLineNum"] ?? -1);
                    string itemCode = Convert.ToString(line["ItemCode"]);
                    double quantity = ToDouble((object)line["Qty"]);
                    var master = connection.ExecuteMultiFieldQuery("SELECT \"PrchseItem\", \"ManBtchNum\", \"ManSerNum\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", WMSConnection.Args(itemCode ?? ""));
                    if (master.Header.Count == 0)
                    {
                        item.AddMessage(BusinessItem.ErrorsGroup, $"Line {lineNum}: unknown item {itemCode}", lineNum);
                        return;
                    }
                    if (master.GetValue<string>("PrchseItem") == "N") item.AddMessage(BusinessItem.ErrorsGroup, $"Line {lineNum}: {itemCode} is no purchase item", lineNum);
                    if (quantity <= 0) item.AddMessage(BusinessItem.ErrorsGroup, $"Line {lineNum}: the quantity of {itemCode} must be above 0", lineNum);
                    if ((master.GetValue<string>("ManBtchNum") == "Y" || master.GetValue<string>("ManSerNum") == "Y") && string.IsNullOrEmpty(Convert.ToString(line["DistNumber"])))
                        item.AddMessage(BusinessItem.ErrorsGroup, $"Line {lineNum}: {itemCode} needs a batch or serial number", lineNum);
                    string whsCode = Convert.ToString(line["WhsCode"] ?? item["WhsCode"] ?? "");
                    if (whsCode.Length > 0 && connection.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OWHS\" WHERE \"WhsCode\" = @p0", WMSConnection.Args(whsCode)) == 0)
                        item.AddMessage(BusinessItem.ErrorsGroup, $"Line {lineNum}: unknown warehouse {whsCode}", lineNum);
                    if (line["BaseEntry"] != null && line["BaseLine"] != null)
                    {
                        var order = connection.ExecuteMultiFieldQuery("SELECT \"OpenQty\", \"LineStatus\" FROM \"POR1\" WHERE \"DocEntry\" = @p0 AND \"LineNum\" = @p1 AND \"ItemCode\" = @p2",
                            WMSConnection.Args(Convert.ToInt32(line["BaseEntry"]), Convert.ToInt32(line["BaseLine"]), itemCode));
                        if (order.Header.Count == 0 || order.GetValue<string>("LineStatus") == "C")
                            item.AddMessage(BusinessItem.ErrorsGroup, $"Line {lineNum}: no open purchase order line {line["BaseEntry"]}/{line["BaseLine"]} of {itemCode}", lineNum);
                        else if (quantity > order.GetValue<double>("OpenQty") + 0.000001)
                            item.AddMessage(BusinessItem.ErrorsGroup, $"Line {lineNum}: {Format(quantity)} of {itemCode} is more than the order's open quantity {Format(order.GetValue<double>("OpenQty"))}", lineNum);
                    }
                }

                private static double ToDouble(object value) => value == null || value is string s && s.Length == 0 ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);

                private static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
