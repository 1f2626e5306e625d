/*
 * Builds or extends a storage unit for a Process Force pick receipt line, then saves it and
 * records it in the inventory register. For each picked row, the method first tries to reuse the
 * storage unit last recorded for an open register on this pick. If there is none, it falls back to
 * the first license plate sent by the client and gives it an SSCC when it lacks one. Once a plate
 * is held, each row is merged into it as an item line and a sub-line. The plate is saved and
 * registered only once, after all rows are processed.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.Base.Tools.SSCC;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Tools;
using CylaLia.Connection;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Tools;

namespace CylaLia.WebAPI.Tools
{
    /// <summary>
    /// Documents Processing
    /// </summary>
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Processing PickReceipts from Process Force
        /// </summary>
        internal partial class PFPickReceipt
        {
            /// <summary>
            /// The line argument supplies the item code, name and UoM for a newly added item line.
            /// Each entry of lstPickReceipt supplies that row's item code, quantity, manage type
            /// and sub-line data. value carries SUAction and the client's license plates; it must
            /// hold at least one plate, because First() throws on an empty sequence.
            /// </summary>
            public void HandleSUActions(
                IPickReceipt pick,
                BusinessItem value,
                WMSConnection connection,
                SubBusinessItemContainer line,
                List<SubBusinessItemContainer> lstPickReceipt,
                string printerName = ""
            )
            {
                var irManager = new IRManager(connection);
                var suManager = new SUManager(connection);

                LicensePlate licensePlate = null;
                var sendToImagePrinting = false;
                var suAction = value.GetValue<string>("SUAction");

                // Cleared after the first lookup that passes the condition below, so the last
                // storage unit is fetched at most once per call.
                bool CreateNewSU = true;
                foreach (var pickReceipt in lstPickReceipt)
                {
                    var itemCode = (string)pickReceipt["ItemCode"];
                    var quantity = (double)pickReceipt["Quantity"];
                    var manageType = (string)pickReceipt["ManageType"];

                    // Reuse applies only when an open register exists for this pick and SUAction
                    // is not NewSUForEachPick, compared case-insensitively; with NewSUForEachPick
                    // the first row takes the client's plate.
                    if (
                        irManager.ExistsOpenedIR(pick.DocEntry, -3)
                        && !suAction.Equals(
                            "NewSUForEachPick",
                            System.StringComparison.InvariantCultureIgnoreCase
                        )
                        && CreateNewSU
                    )
                    {
                        string suCode = irManager.GetLastSUCodeForPickReceipt(
                            pick.DocEntry,
                            -3,
                            "CR"
                        );

                        // An empty code leaves licensePlate null, so the row falls through to the
                        // client's plate below.
                        if (!string.IsNullOrEmpty(suCode))
                            licensePlate = (LicensePlate)suManager.GetSU(suCode, false, false);

                        CreateNewSU = false;
                    }
                    // In this branch the row itself is not added to the plate; the client's plate
                    // is used as sent.
                    if (licensePlate == null)
                    {
                        licensePlate = value.LicensePlates.First();
                        if (string.IsNullOrEmpty(licensePlate.GetValue<string>("SSCC")))
                        {
                            SSCCTools SSCCOperations = new SSCCTools();
                            licensePlate["SSCC"] = SSCCOperations.GenerateSSCC(
                                connection,
                                "",
                                "",
                                "",
                                ""
                            );
                        }
                    }
                    else
                    {
                        // Matching is by item code, ignoring case, and only against the first
                        // child's lines, so Childs[0] must exist.
                        var itemLine = licensePlate.Childs[0].Properties.FirstOrDefault(ll =>
                            ll["ItemCode"].Equals(
                                itemCode,
                                System.StringComparison.InvariantCultureIgnoreCase
                            )
                        );
                        // Example: two rows of item A for 5 and 3, with no A line yet, first add a
                        // line passing 5, and the second raises its Quantity to 8.
                        if (itemLine == null)
                        {
                            BusinessItemTools.AddLineToBusinessItem(
                                licensePlate.Childs[0],
                                line["ItemCode"],
                                line["ItemName"],
                                licensePlate["WhsCode"],
                                licensePlate["WhsCode"],
                                "",
                                "0/0",
                                line["UoM"],
                                "IT",
                                -1,
                                -1,
                                -1,
                                -1,
                                quantity,
                                0,
                                "1",
                                manageType
                            );
                            // Re-queried so that itemLine refers to the line just added before a
                            // sub-line is attached to it.
                            itemLine = licensePlate.Childs[0].Properties.FirstOrDefault(ll =>
                                ll["ItemCode"].Equals(
                                    itemCode,
                                    System.StringComparison.InvariantCultureIgnoreCase
                                )
                            );
                        }
                        else
                            itemLine["Quantity"] += quantity;

                        // Each row keeps its own sub-line with its Quantity, DistNumber and
                        // AbsEntry, so rows sharing an item code merge at item level but stay
                        // separate here.
                        var subLine = new SubBusinessItemContainer();
                        subLine["Quantity"] = pickReceipt["Quantity"];
                        subLine["DistNumber"] = pickReceipt["DistNumber"];
                        subLine["AbsEntry"] = pickReceipt["AbsEntry"];
                        itemLine.SubLines.Add(subLine);
                    }

                    // Weights are copied from the client's first plate on every row, so a reused
                    // storage unit ends up with the client's weights.
                    var su = value.LicensePlates.First();
                    licensePlate["GrossWgt"] = su["GrossWgt"];
                    licensePlate["NetWgt"] = su["NetWgt"];
                    sendToImagePrinting = false;
                    // The flag is reset on every row, so only the result from the last row reaches
                    // the register call.
                    if (ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(connection))
                    {
                        sendToImagePrinting = true;
                        licensePlate["Status"] = "O";
                    }
                }
                // An empty lstPickReceipt leaves licensePlate null at this point.
                var lstSU = suManager.SaveSU(licensePlate);
                irManager.SaveInventoryRegister(
                    lstSU,
                    pick.DocEntry,
                    -3,
                    sendToImagePrinting,
                    "",
                    suAction
                );
                var printer = new Printer(
                    DocumentType.StorageUnit,
                    connection,
                    printerName,
                    false,
                    PrinterDataType.Default
                );
            }
        }
    }
}
