/*
 * Puts one picked quantity into a storage unit for a pick receipt, then saves it and prints its
 * label. If the document already has an open inventory register and the action is not
 * NewSUForEachPick, the last unit recorded for it is loaded and the pick is merged into that unit.
 * Otherwise the first license plate in the request becomes the unit. The unit is then saved with a
 * status that depends on whether auto receipt is enabled, and the same saved units are written to
 * the inventory register. Its DocEntry is then looked up so the printer can print it.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Session;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.SSCC;
using CylaLia.Connection;
using CylaLia.WebAPI.Controllers;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.WMS.API.Tools;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class PFPickReceipt
        {
            public void HandleSUActions(
          IPickReceipt pick,
          BusinessItem value,
          WMSConnection connection,
          SubBusinessItemContainer line,
          double fromQty,
          SubBusinessItemContainer subItem,
          string manageType,
          string itemCode,
          string printerName = "")
            {
                IRManager irManager = new IRManager(connection);
                SUManager suManager = new SUManager(connection);
                LicensePlate storageUnit = null;
                // A missing SUAction comes back as null, which the case-insensitive comparison
                // below treats as different from NewSUForEachPick.
                string suAction = value.GetValue<string>("SUAction", null);
                string suCode = string.Empty;
                // A request with no SUAction reuses the unit from an open register, like any
                // action other than NewSUForEachPick.
                if (irManager.ExistsOpenedIR(pick.DocEntry, -3) && !string.Equals(suAction, "NewSUForEachPick", StringComparison.InvariantCultureIgnoreCase))
                {
                    // An empty or null code leaves storageUnit null, so the request's first plate
                    // is used as if no register were open.
                    suCode = irManager.GetLastSUCodeForPickReceipt(pick.DocEntry, -3, "CR");
                    if (!string.IsNullOrEmpty(suCode))
                    {
                        storageUnit = suManager.GetSU(suCode, false, false);
                        // The SSCC on the loaded unit is replaced only by a non-empty SSCC from
                        // the request plate whose SUCode matches the loaded unit.
                        LicensePlate licensePlate = value.LicensePlates.Where<LicensePlate>(k => k.GetValue<string>("SUCode", null).Equals(storageUnit.GetValue<string>("SUCode", null))).FirstOrDefault<LicensePlate>();
                        if (licensePlate != null && !string.IsNullOrEmpty(licensePlate.GetValue<string>("SSCC", null)))
                            storageUnit["SSCC"] = (object)licensePlate.GetValue<string>("SSCC", null);
                    }
                }
                // This branch covers both cases: no open register, or no unit code found in it.
                if (storageUnit == null)
                {
                    // value must carry at least one license plate, since First throws
                    // InvalidOperationException on an empty sequence.
                    storageUnit = value.LicensePlates.First<LicensePlate>();
                    if (string.IsNullOrEmpty(storageUnit.GetValue<string>("SSCC", null)))
                        storageUnit["SSCC"] = (object)new SSCCTools().GenerateSSCC(connection, "", "", "", "");
                    // The item line is searched only in the first child of the unit, matching
                    // ItemCode without regard to case.
                    SubBusinessItemContainer itemLine = ((IEnumerable<SubBusinessItem>)storageUnit.Childs).First<SubBusinessItem>().Properties.Where<SubBusinessItemContainer>(ll => ll["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault<SubBusinessItemContainer>();
                    if (itemLine != null)
                    {
                        string distNumber = subItem.GetValue<string>("DistNumber");
                        int absoluteDocEntry = subItem.GetValue<int>("AbsEntry");
                        SubBusinessItemContainer distNumberLine = itemLine.SubLines.Where<SubBusinessItemContainer>(ll => ll.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault<SubBusinessItemContainer>();
                        // An AbsEntry of zero leaves the batch line's existing AbsEntry untouched.
                        if (distNumberLine != null && absoluteDocEntry != 0)
                            distNumberLine["AbsEntry"] = (object)absoluteDocEntry;
                    }
                }
                else
                {
                    // Merging into the loaded unit adds fromQty to the item's line, or creates the
                    // line when the item is not there yet.
                    SubBusinessItemContainer itemLine = ((IEnumerable<SubBusinessItem>)storageUnit.Childs).First<SubBusinessItem>().Properties.Where<SubBusinessItemContainer>(ll => ll["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault<SubBusinessItemContainer>();
                    if (itemLine == null)
                    {
                        // The new line starts with fromQty as its quantity, so no addition is
                        // needed in this case.
                        BusinessItemTools.AddLineToBusinessItem(((IEnumerable<SubBusinessItem>)storageUnit.Childs).First<SubBusinessItem>(), line["ItemCode"], line["ItemName"], storageUnit["WhsCode"], storageUnit["WhsCode"], "", "0/0", line["UoM"], "IT", -1, -1, -1, -1, fromQty, 0, "1", manageType);
                        // The search is repeated so the pick's sub line can be attached to the
                        // line that was just added.
                        itemLine = ((IEnumerable<SubBusinessItem>)storageUnit.Childs).First<SubBusinessItem>().Properties.Where<SubBusinessItemContainer>(ll => ll["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault<SubBusinessItemContainer>();
                    }
                    else
                        itemLine["Quantity"] += fromQty;
                    itemLine.SubLines.Add(subItem);
                }
                LicensePlate firstPlate = value.LicensePlates.First<LicensePlate>();
                // Weights always come from the request's first plate, even when an existing unit
                // was loaded from the register.
                storageUnit["GrossWgt"] = firstPlate["GrossWgt"];
                storageUnit["NetWgt"] = firstPlate["NetWgt"];
                bool closed = false;
                List<SimpleBusinessItem> savedUnits = null;
                // With auto receipt enabled, the unit is saved open and the register entry is
                // marked closed. Otherwise both stay in the CR state, so a later pick for the same
                // document can find and reuse this unit.
                if (ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(connection))
                {
                    closed = true;
                    storageUnit["Status"] = (object)"O";
                    savedUnits = suManager.SaveSU(storageUnit, false, false, false, null, false, true, "O");
                }
                else
                    savedUnits = suManager.SaveSU(storageUnit, false, false, false, null, false, true, "CR");
                irManager.SaveInventoryRegister(savedUnits, pick.DocEntry, -3, closed, "", suAction);
                // Single quotes in the code are doubled so the value can sit inside the SQL string
                // literal.
                int docEntry = connection.ExecuteScalar<int>(string.Format("SELECT \"DocEntry\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = '{0}' ", (object)Convert.ToString((object)storageUnit["suCode"]).Replace("'", "''")));
                // The DocEntry read above identifies the stored unit for printing on the given
                // printer, which may be the empty default.
                new CylaLia.WebAPI.Model.Printer.Printer(DocumentType.StorageUnit, connection, printerName).PrintAfterAddDoc(docEntry, "", 1, true);
            }
        }
    }
}
