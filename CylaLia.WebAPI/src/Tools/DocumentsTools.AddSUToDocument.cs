/*
 * Copies a license plate's contents into document lines. Each sub-line with a non-zero quantity
 * becomes a document line with its warehouse, quantity, batch or serial allocations and bin
 * allocations. Nested license plates are expanded recursively into the same lines object. A
 * separate static helper loads a serial number detail record through the company's
 * SerialNumberDetailsService and rewrites its serial number when it differs.
 */
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Tools;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.Linq;
using System.Web;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Does nothing when lpl is null. Only the first child's properties are read, and every
        /// line is appended after the current last line of lines.
        /// </summary>
        public void AddSUToDocument(WMSConnection conn, ref Document_Lines lines, LicensePlate lpl)
        {
            if (lpl != null)
            {
                string whsCode = lpl["WhsCode"];
                string binCode = lpl["BinCode"];
                var binAbs = lpl.Header.GetValue<Int32>("BinAbs");
                foreach (SubBusinessItemContainer subLine in lpl.Childs[0].Properties)
                {
                    double quantity = subLine["Quantity"];
                    string itemCode = subLine["ItemCode"];
                    bool manageSerialMetodOnReleaseOnly = conn.GetManageSerialMethodOnReleaseOnly(itemCode);
                    if (quantity == 0d)
                        continue;


                    // A sub-line whose ItemCode matches a nested plate's SUCode stands for that
                    // plate, not an item. The plate's contents are added recursively and the
                    // sub-line itself creates no line.
                    LicensePlate licensePlate = lpl.LicensePlates.FirstOrDefault(lp => lp["SUCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));

                    if (licensePlate != null)
                    {
                        AddSUToDocument(conn, ref lines, licensePlate);
                        continue;
                    }

                    // An inactive item aborts the whole call with a translated message, and lines
                    // already written stay in lines.
                    if (!Extensions.ItemsExtensions.IsItemActive(conn, itemCode))
                        throw new Exception(String.Format(conn.Translator().Translate("Item {0} is inactive"), itemCode));

                    // The last line is reused when it has no ItemCode, such as the single blank
                    // line of a new document. Otherwise a new line is added. With three filled
                    // lines, a fourth is added.
                    lines.SetCurrentLine(lines.Count - 1);

                    if (!String.IsNullOrEmpty(lines.ItemCode))
                        lines.Add();

                    lines.ItemCode = itemCode;
                    lines.InventoryQuantity = quantity;
                    lines.WarehouseCode = whsCode;

                    // Stores the assigned LineNum back on the sub-line so it can be matched to its
                    // document line.
                    subLine["DocLineId"] = lines.LineNum;

                    // "B" selects batch handling and "S" serial handling, both compared
                    // case-insensitively; any other value is handled as a plain item.
                    string manageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(conn.Token, itemCode);
                    if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        BatchNumbers batchNumbers = lines.BatchNumbers;
                        foreach (SubBusinessItemContainer childLine in subLine.SubLines)
                        {
                            // A bin allocation is made only when the plate has a bin (binAbs above
                            // 0) and the batch got a line index of 0 or more.
                            int batchLine = AddBatchToLine(conn, batchNumbers, childLine);
                            if (binAbs > 0 && batchLine >= 0)
                                AddBinEntryOnDocument(lines, binAbs, childLine["Quantity"], batchLine);
                        }
                    }
                    else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        SerialNumbers serialNumbers = lines.SerialNumbers;
                        foreach (SubBusinessItemContainer childLine in subLine.SubLines)
                        {

                            int serialLineNumber = AddSerialToLine(conn, itemCode, serialNumbers, childLine, manageSerialMetodOnReleaseOnly);
                            if (binAbs > 0)
                                AddBinEntryOnDocument(lines, binAbs, childLine["Quantity"], serialLineNumber);
                        }
                    }
                    else
                    {
                       // Without batches or serials, the whole quantity goes to the bin in one
                       // allocation, with -1 given in place of a batch or serial line.
                       if (binAbs > 0)
                            AddBinEntryOnDocument(lines, binAbs, quantity, -1, true, true);
                    }

                    FillDefaultRevision(conn, lines, subLine["ItemCode"]);
                }
            }
        }

        /// <summary>
        /// absEntry is used as the DocEntry of the serial record. Update is called only when the
        /// stored serial differs from distNumber. The method returns true whenever no exception is
        /// thrown.
        /// </summary>
        public static bool UpdateSerialDistNumberByAbsEntry(WMSConnection conn, String itemCode, int absEntry, string distNumber)
        {
            dynamic comp = null;
            comp = conn.Company.GetCompany();
            var compService = comp.GetCompanyService();
            SAPbobsCOM.SerialNumberDetailsService serialNumberService = compService.GetBusinessService(SAPbobsCOM.ServiceTypes.SerialNumberDetailsService);
            SAPbobsCOM.SerialNumberDetailParams serialNumberParams = serialNumberService.GetDataInterface(SAPbobsCOM.SerialNumberDetailsServiceDataInterfaces.sndsSerialNumberDetailParams);
            serialNumberParams.DocEntry = absEntry;

            SAPbobsCOM.SerialNumberDetail serialNumber = serialNumberService.Get(serialNumberParams);

            if (serialNumber.SerialNumber != distNumber)
            {
                serialNumber.SerialNumber = distNumber;
                serialNumberService.Update(serialNumber);
            }

            return true;
        }
    }
}
