/*
 * Turns one picking-candidate row into a display-ready line container and appends it to the shared
 * lines sub-item. AddLine skips non-inventory items, copies the header properties, and adds the
 * management type, a display quantity, a completion flag and a first bin location. It then has
 * PickAndPack.Manager fill in the line details, and recomputes the display quantity and the
 * completion flag from the result. Across calls it records each distinct pick-list line from a
 * bin-enabled warehouse in distinctPickListLines. All fields must be assigned before AddLine is
 * called.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.DocumentsTools;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    /// The PickAndPack controller class
    /// </summary>
    public partial class PickAndPackController : BaseController
    {
        private sealed partial class OneListLineBuilder
        {
            internal PickAndPackController controller;
            internal CylaLia.Connection.WMSConnection conn;
            internal BusinessItem bi;
            internal SubBusinessItem lines;
            internal TransactionWMS transactionWMS;
            internal bool IsPFInstalled, allowPickListWithEmptyBinLocations, deliveryUseSalesUoMFromBaseDocument;
            internal ControllerTools.BinEnabledCached binEnabledCached;
            /// <summary>
            /// Holds the unique PickAbsEntry/PickLineNum pairs gathered over every AddLine call;
            /// only lines from bin-enabled warehouses are added.
            /// </summary>
            internal System.Collections.Generic.List<PickLineInfo> distinctPickListLines;

            /// <summary>
            /// Builds the full line for a picking candidate.
            /// </summary>
            /// <param name="line">The picking candidate.</param>
            internal void AddLine(SimpleBusinessItem line)
            {
                var itemCode = line.Header.GetValue<string>("ItemCode");
                var uoM = line.Header.GetValue<string>("UoM");
                bool isCatchWeight = line.Header.GetValue<string>("IsCTCatchWeight").EqualsICIC("Y");

                // Items that are not inventory items produce no line at all.
                if (!conn.IsInventoryItem(itemCode))
                    return;

                SubBusinessItemContainer itemContainer = new SubBusinessItemContainer();
                itemContainer.Properties.AddRange(line.Header);

                // NumPerMsr stays as copied only when the setting is on, the item is not
                // SN-managed, and the header has a UseBaseUn property equal to "N". The property
                // name is matched ignoring case, but the value is matched case-sensitively. For
                // example, with the setting off, NumPerMsr becomes 1.
                if (!(deliveryUseSalesUoMFromBaseDocument
                     && !conn.GetManageTypeWMS(itemCode).EqualsICIC("SN")
                     && line.Header.Any(prp => prp.Name.Equals("UseBaseUn", StringComparison.InvariantCultureIgnoreCase))
                        && line.Header.GetValue<string>("UseBaseUn").Equals("N")))
                    itemContainer["NumPerMsr"] = 1;

                // Is true only for catch-weight lines whose UoM differs from the item's inventory
                // UoM, and only when the setting is on; it is passed to FillLineDetails.
                var addSaleUoMToQueryString = deliveryUseSalesUoMFromBaseDocument
                                              && line.Header["IsCTCatchWeight"] == "Y"
                                              && !uoM.EqualsICIC(conn.GetInventoryUoM(itemCode));

                PickLineInfo pList;
                int pickAbsEntry = line.Header.GetValue<int>("PickAbsEntry");
                int pickLineNum = line.Header.GetValue<int>("PickLineNum");

                var binActivatedOnWarehouse = binEnabledCached.BinEnabled(conn, line.Header["WhsCode"]);
                // A linear search keeps a pick line from being added twice when several candidates
                // share the same PickAbsEntry and PickLineNum.
                if (binActivatedOnWarehouse && distinctPickListLines.FirstOrDefault(x => x.PickLineNum == pickLineNum && x.PickAbsEntry == pickAbsEntry) == null)
                {
                    pList = new PickLineInfo
                    {
                        PickAbsEntry = pickAbsEntry,
                        PickLineNum = pickLineNum
                    };
                    distinctPickListLines.Add(pList);
                }

                itemContainer.Properties.Add(
                    new BusinessProperty
                    {
                        Name = "Type",
                        Value = conn.GetManageTypeWMS(itemCode),
                    });
                itemContainer.Properties.Add(new BusinessProperty
                {
                    Name = "DisplayQty",
                    Value = string.Format("{0}/{1}", line.Header["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), line.Header["Ordered"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo))
                });

                // Sets a first Completed flag from the header's exact equality of Quantity and
                // Ordered; the Completed property is updated later, after catch-weight
                // handling.
                itemContainer.Properties.Add(
                    new BusinessProperty
                    {
                        Name = "Completed",
                        Value = (line.Header["Quantity"] == line.Header["Ordered"]) ? "1" : "0"
                    });

                // The header's PKL2BinAbs is cast straight to int; 0 means the header gives no
                // bin.
                var plbAbsEntry = (int)line.Header["PKL2BinAbs"];
                itemContainer.Properties.Add(new BusinessProperty
                {
                    Name = "PKL2BinAbs",
                    Value = plbAbsEntry,
                });

                // The default location is the first bin of the pick line; a nonzero PKL2BinAbs
                // replaces it with that bin's code.
                string firstLocation = conn.FirstBinCodeLineForPickAndPack(line.Header.GetValue<int>("PickAbsEntry"), line.Header.GetValue<int>("PickLineNum"));
                if (plbAbsEntry != 0)
                    firstLocation = conn.BinCode(plbAbsEntry);

                itemContainer.Properties.Add(new BusinessProperty
                {
                    Name = "FirstLocation",
                    Value = firstLocation
                });

                // OrderedBaseDoc is reduced by the open quantity and by the quantity already
                // released on the pick list. For example, 10 ordered, 4 open and 3 released leaves
                // 3.
                itemContainer["OrderedBaseDoc"] -= itemContainer["OpenQuantity"];
                itemContainer["OrderedBaseDoc"] -= PickAndPack.Manager.GetReleaseQtyForLineOnPickList(conn,
                    itemContainer.GetValue<int>("BaseDocEntry"), itemContainer.GetValue<int>("BaseDocLineNum"),
                    itemContainer.GetValue<int>("PickAbsEntry"), itemContainer.GetValue<int>("PickLineNum"), itemContainer["BaseDocumentType"].ToString());

                if (IsPFInstalled)
                    itemContainer.Properties.Add(new BusinessProperty()
                    { Name = "Revision", Value = line.Header["Revision"] });

                // Receives the container with every property added above, plus the flags for the
                // sale UoM query and for empty bin locations.
                PickAndPack.Manager.FillLineDetails(conn, itemContainer, addSaleUoMToQueryString, allowPickListWithEmptyBinLocations, out double quantityCW);

                // Calls BinEnabled a second time for the same warehouse, relying on
                // binEnabledCached to answer it.
                BusinessItemTools.AddFirstLocationProperty(transactionWMS, itemContainer, controller.Connection, line.Header["ItemCode"], line.Header["WhsCode"], binEnabledCached.BinEnabled(conn, line.Header["WhsCode"]));

                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.TransactionDocument, bi, itemContainer, conn);

                // For catch-weight lines with the setting on, the quantity is the sum of
                // QuantityCatchWeight over the container's sub-lines. For example, sub-lines of
                // 1.5 and 2.0 give 3.5. Otherwise the quantity is the container's Quantity.
                dynamic quantity = deliveryUseSalesUoMFromBaseDocument
                            && isCatchWeight
                            ? itemContainer.SubLines.Sum(k => k.Properties.GetValue<double>("QuantityCatchWeight"))
                            : itemContainer.Properties["Quantity"];

                // Overwrites the earlier DisplayQty with the recomputed quantity over Ordered,
                // using the same quantity number format.
                itemContainer.Properties["DisplayQty"] = string.Format("{0}/{1}",
                     quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
                     itemContainer.Properties["Ordered"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)
                 );

                // Updates the existing Completed property; this uses >= on the recomputed
                // quantity, so over-picking also counts as complete.
                itemContainer.Properties["Completed"] = (quantity >= line.Header["Ordered"]) ? "1" : "0";

                // The finished container is appended to the shared lines sub-item, so lines appear
                // in the order AddLine is called.
                lines.Properties.Add(itemContainer);
            }
        }
    }
}
