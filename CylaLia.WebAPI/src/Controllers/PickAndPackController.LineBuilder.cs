/*
 * Turns one pick-list line into a delivery sub-line for pick and pack, and does so only for
 * inventory items. AddLine reads the line header, may convert its quantities from inventory units
 * to sales units, and records each distinct pick-list line that sits in a bin-enabled warehouse.
 * It then builds a container that copies the header with recalculated quantities and added
 * properties. Bin, batch and extra-field details are filled through the shared connection, the
 * display and completion values are set, and the result goes into the shared lines container.
 */
using System.Linq;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        private sealed partial class LineBuilder
        {
            internal PickAndPackController controller;
            internal CylaLia.Connection.WMSConnection conn;
            internal BusinessItem value;
            internal SubBusinessItem lines;
            internal TransactionWMS transactionWMS;
            /// <summary>
            /// deliveryUseSalesUoMFromBaseDocument is copied onto each sub-line and used for the
            /// catch-weight sum, while the unit conversion reads the same-named setting from
            /// configuration directly.
            /// </summary>
            internal bool IsPFInstalled, allowPickListWithEmptyBinLocations, deliveryUseSalesUoMFromBaseDocument;
            internal ControllerTools.BinEnabledCached binEnabledCached;
            /// <summary>
            /// Accumulates across every AddLine call, holding one entry per pick absolute entry and
            /// pick line number pair.
            /// </summary>
            internal System.Collections.Generic.List<PickLineInfo> distinctPickListLines;

            internal void AddLine(SimpleBusinessItem line)
            {
                var itemCode = line.Header.GetValue<string>("ItemCode");
                var isInvntItem = line.Header.GetValue<string>("InvntItem").EqualsICIC("Y");
                var isCatchWeightItem = line.Header.GetValue<string>("IsCTCatchWeight").EqualsICIC("Y");
                var type = line.Header.GetValue<string>("MngTypeWms");
                var inventoryUoM = line.Header.GetValue<string>("IUoMCode");
                // A line that is not an inventory item adds nothing to lines.
                if (isInvntItem)
                {
                    // Items whose WMS manage type is "SN" always stay in inventory units, even
                    // when the setting is on.
                    var useSalesUoM = controller.CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument") && !ItemsExtensions.GetManageTypeWMS(conn, itemCode).EqualsICIC("SN");

                    // When converting and UseBaseUn is "N", each inventory quantity is divided by
                    // NumPerMsr; for example, Quantity 24 with NumPerMsr 12 gives 2. Otherwise the
                    // value passes through unchanged, and the same rule applies to the next three
                    // quantities.
                    var quantity = ((useSalesUoM && line.Header.GetValue<string>("UseBaseUn").Equals("N"))
                        ? (double)(line.Header["Quantity"] / line.Header["NumPerMsr"]) : (double)line.Header["Quantity"]);
                    var ordered = ((useSalesUoM && line.Header.GetValue<string>("UseBaseUn").Equals("N"))
                        ? (double)(line.Header["Ordered"] / line.Header["NumPerMsr"]) : (double)line.Header["Ordered"]);
                    var released = (useSalesUoM && line.Header.GetValue<string>("UseBaseUn").Equals("N"))
                        ? (double)(line.Header["OpenQuantity"] / line.Header["NumPerMsr"]) : (double)line.Header["OpenQuantity"];
                    var baseDoc = (useSalesUoM && line.Header.GetValue<string>("UseBaseUn").Equals("N"))
                        ? (double)(line.Header["OrderedBaseDoc"] / line.Header["NumPerMsr"]) : (double)line.Header["OrderedBaseDoc"];

                    // Falls back to the UoM property when no conversion applies or unitMsr is
                    // empty.
                    string unitMsr = (useSalesUoM && line.Header.GetValue<string>("UseBaseUn").Equals("N") && !string.IsNullOrEmpty(line.Header["unitMsr"])) ? line.Header["unitMsr"] : line.Header["UoM"];

                    // True only for catch-weight items whose chosen unit differs from the item's
                    // inventory unit, and it is passed to FillLineDetails.
                    var uom = (controller.CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument") && ItemsExtensions.IsCatchWeightItem(controller.Connection, itemCode) && !unitMsr.EqualsICIC(ItemsExtensions.GetInventoryUoM(conn, itemCode)));

                    int pickAbsEntry = line.Header.GetValue<int>("PickAbsEntry"), pickLineNum = line.Header.GetValue<int>("PickLineNum");

                    var binEnabled = binEnabledCached.BinEnabled(conn, line.Header["WhsCode"]);

                    // A linear search, so a pick line shared by several base lines is recorded
                    // once; lines in warehouses without bins are never recorded.
                    var addPickLine = binEnabled && (distinctPickListLines.FirstOrDefault(x => (x.PickLineNum == pickLineNum && x.PickAbsEntry == pickAbsEntry)) == null);

                    if (addPickLine)
                    {
                        var addKey = new PickLineInfo
                        {
                            PickAbsEntry = pickAbsEntry,
                            PickLineNum = pickLineNum
                        };

                        distinctPickListLines.Add(addKey);
                    }

                    var subLine = new SubBusinessItemContainer();
                    subLine.Properties.AddRange(line.Header);

                    // A line left in inventory units gets a factor of 1, which keeps NumPerMsr
                    // consistent with its unconverted quantities.
                    if (!useSalesUoM || !line.Header.GetValue<string>("UseBaseUn").Equals("N"))
                        subLine["NumPerMsr"] = 1;

                    subLine.Properties["OpenQuantity"] = released;
                    subLine.Properties["Ordered"] = ordered;
                    // Remaining base-document quantity after what is released and what is being
                    // delivered; for example, baseDoc 10, released 3 and quantity 2 give 5. It is
                    // reduced again further down.
                    subLine.Properties["OrderedBaseDoc"] = (baseDoc - released) - quantity;
                    subLine.Properties["Quantity"] = quantity;
                    subLine.Properties["UoM"] = unitMsr;
                    subLine.Properties["SalesUoMFromBaseDocument"] = deliveryUseSalesUoMFromBaseDocument;
                    subLine.Properties.Add(new BusinessProperty { Name = "Type", Value = type });
                    subLine.Properties.Add(new BusinessProperty { Name = "MngMethod", Value = line.Header["MngMethod"] });
                    subLine.Properties.Add(new BusinessProperty { Name = "IssuePriBy", Value = line.Header["IssuePriBy"] });
                    // The pick list has allocated its batches and serials on the base document line, as its posting's base document update reads it.
                    subLine.Properties.Add(new BusinessProperty { Name = "PreAllocated", Value = true });

                    // A nonzero PKL2BinAbs replaces the pick list's first bin code with the code
                    // of that bin.
                    int pkL2BinAbs = line.Header["PKL2BinAbs"];
                    subLine.Properties.Add(new BusinessProperty { Name = "PKL2BinAbs", Value = pkL2BinAbs });
                    var firstBinCode = WarehouseExtensions.FirstBinCodeLineForPickAndPack(conn, pickAbsEntry, pickLineNum);
                    if (pkL2BinAbs != 0)
                        firstBinCode = WarehouseExtensions.BinCode(conn, pkL2BinAbs);
                    subLine.Properties.Add(new BusinessProperty { Name = "FirstLocation", Value = firstBinCode });

                    // Also subtracts the quantity this pick list has released for the same base
                    // document line.
                    subLine["OrderedBaseDoc"] -= CylaLia.WebAPI.Tools.DocumentsTools.PickAndPack.Manager.GetReleaseQtyForLineOnPickList(conn, subLine.GetValue<int>("BaseDocEntry"), subLine.GetValue<int>("BaseDocLineNum"), subLine.GetValue<int>("PickAbsEntry"), subLine.GetValue<int>("PickLineNum"), subLine["BaseDocumentType"].ToString());

                    if (IsPFInstalled)
                        subLine.Properties.Add(new BusinessProperty { Name = "Revision", Value = line.Header["Revision"] });

                    double sumDeliveryQuantity;
                    // Fills the detail sub-lines that the steps below read.
                    CylaLia.WebAPI.Tools.DocumentsTools.PickAndPack.Manager.FillLineDetails(conn, subLine, uom, allowPickListWithEmptyBinLocations, out sumDeliveryQuantity);
                    BusinessItemTools.AddFirstLocationProperty(transactionWMS, subLine, controller.Connection, line.Header["ItemCode"], line.Header["WhsCode"], binEnabledCached.BinEnabled(conn, line.Header["WhsCode"]));
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.Delivery, value, subLine, conn, (BusinessProperties)null, null, "", "");

                    // Runs after FillLineDetails has created the detail lines, and gives each one
                    // a WMSLineNum equal to its LineId.
                    subLine.SubLines.ForEach(z => z["WMSLineNum"] = z["LineId"]);
                    // For catch-weight items with the sales-unit setting on, the delivered amount
                    // is the sum of the detail lines' QuantityCatchWeight; otherwise it is the
                    // converted header quantity.
                    var sumManegeSapQtyDeliverySAP = (deliveryUseSalesUoMFromBaseDocument && isCatchWeightItem) ? subLine.SubLines.Sum(x => x.Properties.GetValue<double>("QuantityCatchWeight")) : subLine.Properties["Quantity"];
                    // Shown as delivered over ordered, for example "2/5", using the quantity
                    // number format.
                    subLine.Properties["DisplayQty"] = string.Format("{0}/{1}", sumManegeSapQtyDeliverySAP.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), subLine.Properties["Ordered"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                    // Completed is compared against the Ordered value converted to the same
                    // units as the line quantity.
                    subLine.Properties.Add(new BusinessProperty() { Name = "Completed", Value = (sumManegeSapQtyDeliverySAP >= ordered ? "1" : "0") });

                    // Sub-lines are appended in call order.
                    lines.Properties.Add(subLine);
                }
            }
        }
    }
}
