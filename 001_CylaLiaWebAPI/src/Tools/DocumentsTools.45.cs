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
            /// <summary>
            /// Puts one pick receipt's goods on a storage unit. It reuses the unit from the open
            /// inventory register, or takes the first license plate from the request. It then
            /// records the weights, saves the unit, registers the movement and prints a label.
            /// </summary>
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
                LicensePlate storageUnit = (LicensePlate)null;
                string str1 = value.GetValue<string>("SUAction", (string)null);
                string str2 = string.Empty;
                // A request with no SUAction reuses the unit from an open register, like any
                // action other than NewSUForEachPick.
                if (irManager.ExistsOpenedIR(pick.DocEntry, -3) && !string.Equals(str1, "NewSUForEachPick", StringComparison.InvariantCultureIgnoreCase))
                {
                    str2 = irManager.GetLastSUCodeForPickReceipt(pick.DocEntry, -3, "CR");
                    if (!string.IsNullOrEmpty(str2))
                    {
                        storageUnit = suManager.GetSU(str2, false, false);
                        // The saved unit does not carry the SSCC the client sent for the same
                        // SUCode. It is copied over so the client's code wins over the stored one.
                        LicensePlate licensePlate = value.LicensePlates.Where<LicensePlate>((Func<LicensePlate, bool>)(k => k.GetValue<string>("SUCode", (string)null).Equals(storageUnit.GetValue<string>("SUCode", (string)null)))).FirstOrDefault<LicensePlate>();
                        if (licensePlate != null && !string.IsNullOrEmpty(licensePlate.GetValue<string>("SSCC", (string)null)))
                            storageUnit["SSCC"] = (object)licensePlate.GetValue<string>("SSCC", (string)null);
                    }
                }
                if (storageUnit == null)
                {
                    // value.LicensePlates must hold at least one plate, because First throws on an
                    // empty list. The same first plate also supplies the weights further down.
                    storageUnit = value.LicensePlates.First<LicensePlate>();
                    if (string.IsNullOrEmpty(storageUnit.GetValue<string>("SSCC", (string)null)))
                        storageUnit["SSCC"] = (object)new SSCCTools().GenerateSSCC(connection, "", "", "", "");
                    SubBusinessItemContainer businessItemContainer1 = ((IEnumerable<SubBusinessItem>)storageUnit.Childs).First<SubBusinessItem>().Properties.Where<SubBusinessItemContainer>((Func<SubBusinessItemContainer, bool>)(ll => ll["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))).FirstOrDefault<SubBusinessItemContainer>();
                    if (businessItemContainer1 != null)
                    {
                        string distNumber = subItem.GetValue<string>("DistNumber");
                        int absoluteDocEntry = subItem.GetValue<int>("AbsEntry");
                        SubBusinessItemContainer businessItemContainer2 = businessItemContainer1.SubLines.Where<SubBusinessItemContainer>((Func<SubBusinessItemContainer, bool>)(ll => ll.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase))).FirstOrDefault<SubBusinessItemContainer>();
                        // A zero AbsEntry means the batch or serial has no entry yet. Only a real
                        // entry is written back onto the matching DistNumber subline.
                        if (businessItemContainer2 != null && absoluteDocEntry != 0)
                            businessItemContainer2["AbsEntry"] = (object)absoluteDocEntry;
                    }
                }
                else
                {
                    SubBusinessItemContainer businessItemContainer1 = ((IEnumerable<SubBusinessItem>)storageUnit.Childs).First<SubBusinessItem>().Properties.Where<SubBusinessItemContainer>((Func<SubBusinessItemContainer, bool>)(ll => ll["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))).FirstOrDefault<SubBusinessItemContainer>();
                    if (businessItemContainer1 == null)
                    {
                        // The item is not on the reused unit yet, so a line is added with the pick
                        // quantity. It is then looked up again so the subline can be attached.
                        BusinessItemTools.AddLineToBusinessItem(((IEnumerable<SubBusinessItem>)storageUnit.Childs).First<SubBusinessItem>(), line["ItemCode"], line["ItemName"], storageUnit["WhsCode"], storageUnit["WhsCode"], "", "0/0", line["UoM"], "IT", -1, -1, -1, -1, fromQty, 0, "1", manageType);
                        businessItemContainer1 = ((IEnumerable<SubBusinessItem>)storageUnit.Childs).First<SubBusinessItem>().Properties.Where<SubBusinessItemContainer>((Func<SubBusinessItemContainer, bool>)(ll => ll["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))).FirstOrDefault<SubBusinessItemContainer>();
                    }
                    else
                        businessItemContainer1["Quantity"] += fromQty;
                    businessItemContainer1.SubLines.Add(subItem);
                }
                LicensePlate licensePlate1 = value.LicensePlates.First<LicensePlate>();
                // Weights always come from the request's first plate, even when an existing unit
                // is reused.
                storageUnit["GrossWgt"] = licensePlate1["GrossWgt"];
                storageUnit["NetWgt"] = licensePlate1["NetWgt"];
                bool flag = false;
                List<SimpleBusinessItem> source = (List<SimpleBusinessItem>)null;
                // With auto-receipt the unit is saved open ("O") and the register is flagged as
                // received. Without it the unit stays in "CR" status.
                if (ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(connection))
                {
                    flag = true;
                    storageUnit["Status"] = (object)"O";
                    source = suManager.SaveSU(storageUnit, false, false, false, (WMSSession)null, false, true, "O");
                }
                else
                    source = suManager.SaveSU(storageUnit, false, false, false, (WMSSession)null, false, true, "CR");
                irManager.SaveInventoryRegister(source, pick.DocEntry, -3, flag, "", str1);
                // The label printer needs the table DocEntry, which is read back after the save.
                // Quotes in the code are doubled to keep the literal intact.
                int docEntry = connection.ExecuteScalar<int>(string.Format("SELECT \"DocEntry\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = '{0}' ", (object)Convert.ToString((object)storageUnit["suCode"]).Replace("'", "''")));
                new CylaLia.WebAPI.Model.Printer.Printer(DocumentType.StorageUnit, connection, printerName).PrintAfterAddDoc(docEntry, "", 1, true);
            }
        }
    }
}
