using System;
using System.Linq;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.BaseLayer.DI;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools
    {
        internal partial class PFPickReceipt
        {
            /// Posts a goods receipt of the pick receipt's received lines not yet receipted (with their batch or serial and bins) in
            /// the series value "Series", then marks those lines receipted; grEntry: the receipt's DocEntry. False when the ERP refuses it.
            public bool CreateGoodsReceiptFromPickReceiptBasedOnProductionReceipt(WMSConnection company, BusinessItem value, int pickReceiptDocEntry, out object grEntry)
            {
                grEntry = 0;
                var pick = (company.PFCompany as IProcessForceCompany).CreatePFObject(ObjectTypes.PickReceipt) as IPickReceipt;
                if (!pick.GetByKey(pickReceiptDocEntry)) return false;
                var picked = pick.PickedItems.Select((p, i) => new { p, i }).Where(x => x.p.U_Receipted != "Y" && x.p.U_Quantity > 0).ToList();
                if (picked.Count == 0) return false;
                Documents receipt = company.Company.GetBusinessObject(BoObjectTypes.oInventoryGenEntry);
                SetDocumentSeries(value.GetValue<string>("Series"), receipt);
                for (int n = 0; n < picked.Count; n++)
                {
                    var item = picked[n].p;
                    if (n > 0) receipt.Lines.Add();
                    receipt.Lines.ItemCode = item.U_ItemCode;
                    receipt.Lines.Quantity = item.U_Quantity;
                    receipt.Lines.WarehouseCode = pick.RequiredItems.FirstOrDefault(r => r.U_LineNum == item.U_ReqItmLn)?.U_WhsCode;
                    if (!string.IsNullOrEmpty(item.U_BnDistNumber))
                    {
                        receipt.Lines.BatchNumbers.BatchNumber = item.U_BnDistNumber;
                        receipt.Lines.BatchNumbers.Quantity = item.U_Quantity;
                    }
                    else if (!string.IsNullOrEmpty(item.U_SnDistNumber))
                    {
                        receipt.Lines.SerialNumbers.InternalSerialNumber = item.U_SnDistNumber;
                        receipt.Lines.SerialNumbers.Quantity = 1;
                    }
                    int bins = 0;
                    foreach (var bin in pick.BinAllocations.Where(b => b.U_SnAndBnLine == item.U_LineNum && b.U_BinAbsEntry > 0))
                    {
                        if (bins++ > 0) receipt.Lines.BinAllocations.Add();
                        receipt.Lines.BinAllocations.BinAbsEntry = bin.U_BinAbsEntry;
                        receipt.Lines.BinAllocations.Quantity = bin.U_Quantity;
                        receipt.Lines.BinAllocations.SerialAndBatchNumbersBaseLine = 0;
                    }
                }
                if (receipt.Add() != 0) return false;
                grEntry = int.Parse(company.Company.GetNewObjectKey());
                foreach (var x in picked)
                {
                    pick.PickedItems.SetCurrentLine(x.i);
                    pick.PickedItems.U_Receipted = "Y";
                }
                return pick.Update() == 0;
            }

            /// The units registered for the pick receipt that are still in production ("PR") become open once it is receipted.
            public void UpdateStorageUnitsStatus(WMSConnection company, int pickReceiptDocEntry)
            {
                var manager = new SUManager(company);
                foreach (var code in new IRManager(company).GetSUCodesForReceipt(pickReceiptDocEntry, (int)BaseDocumentTypeEnum.PFPickReceipt))
                {
                    var su = manager.GetSU(code);
                    if (su == null || su.GetValue<string>("Status") != "PR") continue;
                    su["Status"] = "O";
                    manager.SaveSU(su, true, enableRecalculateInventoryRegisters: false);
                }
            }

            /// One received batch or serial (distNumber, type "BN"/"SN") put on the storage unit of the request: HandleSUActions for the line's last picked row,
            /// when the step has a storage unit action (as its callers do the unit work only then).
            public void HandleStorageUnit(IPickReceipt pick, BusinessItem value, WMSConnection connection, SubBusinessItemContainer line, double pickedQuantity,
                string distNumber, string type, int absEntry, string printerName)
            {
                if (string.IsNullOrEmpty(value.GetValue<string>("SUAction")))
                    return;
                var subItem = new SubBusinessItemContainer();
                subItem["DistNumber"] = distNumber;
                subItem["Quantity"] = pickedQuantity;
                subItem["AbsEntry"] = absEntry;
                HandleSUActions(pick, value, connection, line, pickedQuantity, subItem, type.Equals("SN", StringComparison.InvariantCultureIgnoreCase) ? "S" : "B",
                    line.GetValue<string>("ItemCode"), printerName);
            }
        }
    }
}
