/*
 * Saves storage units (license plates) for a pick receipt and writes inventory register rows for
 * them. SaveStorageUnits takes the plates sent in with the business item, creates storage unit
 * records for plates not yet in the database, saves each one with its register entry against the
 * pick receipt, and queues a label print. SaveStorageUnitsForPickReceiptOnPost reloads the storage
 * units registered against a pick receipt, fills batch or serial AbsEntry values from an output
 * document's inventory transaction log and saves them again with registers against that document.
 * Each method builds its own IRManager and SUManager on the given connection.
 */
using CylaLia.Connection;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.Base.Session;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Tools.SSCC;
using Newtonsoft.Json;
using CylaLia.Barcode.Decoder;
using SAPbobsCOM;
using CylaLia.Core;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class PFPickReceipt
        {
            public void SaveStorageUnits(IPickReceipt pick, WMSConnection connection, BusinessItem value, String printerName)
            {
                var irManager = new Base.SU.IRManager(connection);
                var manager = new SUManager(connection);
                int pickReceiptDocEntry = pick.DocEntry;
                // Only plates whose DocEntry equals this pick receipt are processed; if none
                // match, nothing is saved or printed.
                List<LicensePlate> allLicensePlates = value.LicensePlates.Where(lpl => lpl.GetValue<int>("DocEntry") == pickReceiptDocEntry).ToList();
                // Read once and passed to every SaveSU call in the loop.
                bool enableAutoReceipt = ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(connection);
                foreach (LicensePlate licensePlate in allLicensePlates)
                {
                    var isInDB = licensePlate.GetValue<bool>("InDB");
                    string documentType = "";
                    // A plate not yet in the database gets a new storage unit from NewSU, and its
                    // Code is copied into Code, U_Code and SUCode so the save and the print lookup
                    // below use the same code.
                    if (!isInDB)
                    {
                        LicensePlate newSU = manager.NewSU(transaction: "CT_PF_PickReceipt", baseDocEntry: pickReceiptDocEntry.ToString(), whsCode: value["WhsCode"]);
                        string sscc = licensePlate.GetValue<string>("SSCC");
                        string code = newSU.GetValue<string>("Code");
                        // An SSCC already on the plate is kept; only an empty one takes the SSCC
                        // generated by NewSU.
                        if (String.IsNullOrEmpty(sscc))
                            licensePlate["SSCC"] = newSU.GetValue<string>("SSCC");
                        licensePlate["Code"] = code;
                        licensePlate["U_Code"] = code;
                        licensePlate["SUCode"] = code;
                        // Only new storage units pass "NewSU" as the register document type;
                        // existing ones pass an empty string.
                        documentType = "NewSU";
                    }
                    // Declared inside the loop, so each queued print task captures the code of its
                    // own plate.
                    Object suCodeForPrint = licensePlate["SUCode"];
                    var suList = manager.SaveSU(licensePlate, enableAutoReceipt, enableRecalculateInventoryRegisters: false);
                    // The register is tied to the pick receipt entry and type, not to any output
                    // document.
                    irManager.SaveInventoryRegister(suList, pickReceiptDocEntry, (int)BaseDocumentTypeEnum.PFPickReceipt, false, "", documentType);
                    /*print*/
                    System.Threading.Tasks.Task.Run(() => {
                        // Runs on a background task, so SaveStorageUnits returns without waiting
                        // for the print. The storage unit's DocEntry is found by U_Code, with
                        // single quotes doubled so the code can sit inside the SQL literal.
                        var suDocEntry = connection.ExecuteScalar<int>(String.Format("SELECT \"DocEntry\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = '{0}' ", Convert.ToString(suCodeForPrint).Replace("'", "''")));
                        Printer printer = new Printer(DocumentType.StorageUnit, connection, printerName);
                        printer.PrintAfterAddDoc(suDocEntry);                       
                    });
                }
            }

            public void SaveStorageUnitsForPickReceiptOnPost(WMSConnection connection, int baseDocType, int outputDocEntry, int pickEntry)
            {
                var irManager = new CylaLia.Base.SU.IRManager(connection);
                var manager = new CylaLia.Base.SU.SUManager(connection);
                // Loads every storage unit code registered against the pick receipt; each one is
                // fetched in full before any is changed.
                var SUCodesForReceipt = irManager.GetSUCodesForReceipt(pickEntry, (int)BaseDocumentTypeEnum.PFPickReceipt);
                List<LicensePlate> licensePlates = new List<LicensePlate>();
                foreach (string SUCode in SUCodesForReceipt)
                {
                    licensePlates.Add(manager.GetSU(SUCode));
                }
                foreach (LicensePlate licensePlate in licensePlates)
                {
                    // now manage batch base records
                    foreach (SubBusinessItemContainer subLine in licensePlate.Childs[0].Properties)
                    {
                        // Sub lines are grouped by DistNumber, and only the first line of each
                        // group gets an AbsEntry written.
                        var groupList = subLine.SubLines.GroupBy(slne => slne.GetValue<string>("DistNumber"));
                        // "B" items are resolved through the batch table OBTN and "S" items
                        // through the serial table OSRN. Any other manage type leaves AbsEntry
                        // unchanged.
                        var manageType = Extensions.ItemsExtensions.GetManageType(connection, subLine.GetValue<string>("ItemCode"));
                        foreach (var group in groupList)
                        {
                            var first = group.First();
                            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Finds the batch AbsEntry that the output document's inventory
                                // log (OITL/ITL1) records for this item and distribution number.
                                // ExecuteScalar keeps a single value from the result.
                                var newAbsEntry = connection.ExecuteScalar<int>(String.Format("SELECT DISTINCT T1.\"MdAbsEntry\" FROM \"OITL\" T0\r\n" +
                                    "INNER JOIN \"ITL1\" T1 ON T0.\"LogEntry\" = T1.\"LogEntry\"\r\n" +
                                    "INNER JOIN \"OBTN\" T2 ON T1.\"MdAbsEntry\" = T2.\"AbsEntry\" -- AND T1.\"ItemCode\" = T2.\"ItemCode\" AND T1.\"SysNumber\" = T2.\"SysNumber\"\r\n" +
                                    "WHERE T0.\"DocEntry\" = {0} AND T0.\"DocType\" = {1} AND T0.\"ItemCode\" = N'{2}' AND T2.\"DistNumber\" = N'{3}'",
                                    outputDocEntry, baseDocType, Convert.ToString((object)subLine["ItemCode"]).Replace("'", "''"), Convert.ToString((object)first["DistNumber"]).Replace("'", "''")));
                                first["AbsEntry"] = newAbsEntry;
                            }
                            else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Same lookup as the batch case, but matched against serial
                                // numbers.
                                var newAbsEntry = connection.ExecuteScalar<int>(String.Format("SELECT DISTINCT T1.\"MdAbsEntry\" FROM \"OITL\" T0\r\n" +
                                    "INNER JOIN \"ITL1\" T1 ON T0.\"LogEntry\" = T1.\"LogEntry\"\r\n" +
                                    "INNER JOIN \"OSRN\" T2 ON T1.\"MdAbsEntry\" = T2.\"AbsEntry\" -- AND T1.\"ItemCode\" = T2.\"ItemCode\" AND T1.\"SysNumber\" = T2.\"SysNumber\"\r\n" +
                                    "WHERE T0.\"DocEntry\" = {0} AND T0.\"DocType\" = {1} AND T0.\"ItemCode\" = N'{2}' AND T2.\"DistNumber\" = N'{3}'",
                                    outputDocEntry, baseDocType, Convert.ToString((object)subLine["ItemCode"]).Replace("'", "''"), Convert.ToString((object)first["DistNumber"]).Replace("'", "''")));
                                first["AbsEntry"] = newAbsEntry;
                            }
                        }
                    }
                    string sscc = licensePlate.GetValue<string>("SSCC");
                    // An SSCC is generated only when the storage unit has none, so an existing
                    // SSCC is never replaced.
                    if (String.IsNullOrEmpty(sscc))
                    {
                        var tool = new SSCCTools();
                        licensePlate["SSCC"] = tool.GenerateSSCC(connection, "", "", "", "");
                    }
                    // Saved again with the auto receipt flag set to true. The register written
                    // below points at the output document and its type instead of the pick
                    // receipt.
                    var SUList = manager.SaveSU(licensePlate, true, enableRecalculateInventoryRegisters: false);
                    irManager.SaveInventoryRegister(SUList, outputDocEntry, baseDocType, true, "", "");
                }
            }
        }
    }
}
