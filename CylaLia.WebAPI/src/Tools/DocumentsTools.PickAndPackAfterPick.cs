/*
 * After goods are picked, writes the picked batch or serial numbers back to the source documents:
 * a production order line, a line of the base document type named on the picked line, and the pick
 * list line itself. Each update method reads the base keys and item code from the picked line and
 * loads the business object by key. It moves to the referenced line and edits its batch or serial
 * rows according to the item's manage type. It then calls Update. Before any exception these
 * methods throw, they roll back the connection's open transaction. Two helpers round quantities up
 * to six decimals and sum quantities already released on other open pick lists.
 */
using System;
using System.Linq;
using CylaLia.WMS.API.Tools;
using CylaLia.Connection;
using CylaLia.BaseLayer.DI;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Tools;
using CylaLia.Core2.DI.Database;
using CylaLia.Base.Extensions.Warehouse;
using System.Net.Http;
using System.Web.Http;
using System.ComponentModel.DataAnnotations;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {

        internal partial class PickAndPack
        {
            private NLog.Logger _logger = NLog.LogManager.GetLogger("WMS");


            /// <summary>
            /// Adds a picked batch, or a ';'-separated list of serials, to the production order
            /// line the picked line is based on. The line's PlannedQuantity is the ceiling for the
            /// amount allocated. For any manage type other than "B" or "S", no row is touched and
            /// only Update runs.
            /// </summary>
            public void UpdateProductionOrdersBaseDocumentAfterPick(WMSConnection conn, SubBusinessItemContainer line, string distNumber, double quantity)
            {
                int baseDocEntry = line.GetValue<int>("BaseDocEntry");
                int baseLineNum = line.GetValue<int>("BaseDocLineNum");
                string itemCode = line.GetValue<string>("ItemCode");
                string manageMethod = conn.GetManageType(itemCode);


                // The object is disposed when the block ends. SetCurrentLine below positions
                // Lines, so every later Lines property reads and writes the base line.
                using (ProductionOrders productionOrders = conn.Company.GetBusinessObject(BoObjectTypes.oProductionOrders) as ProductionOrders)
                {
                    productionOrders.GetByKey(baseDocEntry);
                    var lines = productionOrders.Lines;
                    lines.SetCurrentLine(baseLineNum);
                    var lineQuantity = lines.PlannedQuantity;
                    double currentQuantityOnDoc = 0;
                    double existingQuantityByBatch = 0;
                    // The batch loop does not stop at a match. currentQuantityOnDoc therefore ends
                    // as the total of all batch rows on the line, and index keeps the last row
                    // whose number matches.
                    if (manageMethod.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        BatchNumbers batchNumbers = lines.BatchNumbers;
                        int batchCount = batchNumbers.Count;
                        bool foundBatch = false;
                        int index = 0;
                        for (int i = 0; i < batchCount; i++)
                        {
                            batchNumbers.SetCurrentLine(i);
                            currentQuantityOnDoc += batchNumbers.Quantity;
                            if (batchNumbers.BatchNumber.Equals(distNumber))
                            {
                                foundBatch = true;
                                existingQuantityByBatch = batchNumbers.Quantity;
                                index = i;
                            }
                        }

                        // Throws only when both the room left on the line is too small and the
                        // matching batch row holds less than the pick. Example: planned 10, batch
                        // rows total 8, pick 3. If the batch holds 0, then 2 < 3 and 0 < 3, so it
                        // throws. If the batch already holds 5, it passes and the quantity stays
                        // unchanged.
                        if (lineQuantity - currentQuantityOnDoc < quantity && existingQuantityByBatch < quantity)
                        {
                            // Rolling back first keeps the caller's transaction from being left
                            // open when the exception unwinds.
                            if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                            throw new Exception(conn.Translator().Translate("It isn't possible to add more than of allocation to Base Document."));
                        }


                        if (!foundBatch)
                        {

                            // When there is no matching row, the last row is reused if its batch
                            // number is empty. Otherwise a new row is added, and the following
                            // assignments fill it.
                            batchNumbers.SetCurrentLine(batchNumbers.Count - 1);
                            if (!String.IsNullOrEmpty(batchNumbers.BatchNumber))
                                batchNumbers.Add();
                        }
                        else
                            batchNumbers.SetCurrentLine(index);

                        // When the line has room, quantity is added to any amount already on the
                        // row, so repeated picks of the same batch accumulate. Otherwise the batch
                        // already covers the pick and is left as it is.
                        if (lineQuantity - currentQuantityOnDoc >= quantity)
                            batchNumbers.Quantity = batchNumbers.Quantity + quantity;
                        // On a matched row this rewrites the same number. On a reused or added row
                        // it names the batch.
                        batchNumbers.BatchNumber = distNumber;
                    }
                    else if (manageMethod.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Each ';'-separated entry is one serial. Each serial is resolved to its
                        // system number and handled as a quantity of 1.
                        var serials = distNumber.Split(';').ToList();
                        var serialNumbers = lines.SerialNumbers;

                        foreach (var serial in serials)
                        {
                            // Only rows with a positive system number are counted as occupied, at
                            // one unit each. The scan stops at the matching serial, so the count
                            // covers only the rows up to it.
                            currentQuantityOnDoc = 0;
                            bool foundSerial = false;
                            var systemNumber = WarehouseExtensions.SysNumberForSerialNumber(conn, itemCode, serial);
                            for (int i = 0; i < serialNumbers.Count; i++)
                            {
                                serialNumbers.SetCurrentLine(i);
                                if (serialNumbers.SystemSerialNumber > 0)
                                {
                                    currentQuantityOnDoc += 1;
                                    if (serialNumbers.SystemSerialNumber == systemNumber)
                                    {
                                        foundSerial = true;
                                        existingQuantityByBatch = serialNumbers.Quantity;
                                        break;
                                    }
                                }

                            }

                            // Example: planned 5, three occupied rows, quantity 3. The room left
                            // is 2 < 3, so unless existingQuantityByBatch equals 3 the pick is
                            // rejected.
                            if (lineQuantity - currentQuantityOnDoc < quantity && existingQuantityByBatch != quantity)
                            {
                                if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                                throw new Exception(conn.Translator().Translate("It isn't possible to add more than of allocation to Base Document."));
                            }

                            if (!foundSerial)
                            {

                                serialNumbers.SetCurrentLine(serialNumbers.Count - 1);
                                // A last row whose system number is 0 or -1 holds no serial and is
                                // filled in place. Otherwise a new row is added.
                                if (!(serialNumbers.SystemSerialNumber == 0 || serialNumbers.SystemSerialNumber == -1))
                                    serialNumbers.Add();
                            }

                            serialNumbers.SystemSerialNumber = systemNumber;
                            serialNumbers.Quantity = 1;
                            // The remaining quantity drops by one per serial, so later serials are
                            // checked against a smaller pick. Example: "A;B;C" with quantity 3 is
                            // checked with 3, then 2, then 1.
                            quantity--;



                        }

                    }

                    // A non-zero return code means the write failed. The error text comes from the
                    // company object's last error.
                    var retValCode = productionOrders.Update();
                    if (retValCode != 0)
                    {
                        if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        string errDesc = conn.Company.GetLastErrorDescription();
                        throw new Exception(errDesc, new Exception(errDesc));
                    }

                }



            }
            /// <summary>
            /// Works like the production order update, but for a document whose object type is read
            /// from the line's BaseDocumentType. The line's InventoryQuantity is the ceiling here.
            /// </summary>
            public void UpdateBaseDocumentAfterPick(WMSConnection conn, SubBusinessItemContainer line, string distNumber, double quantity)
            {
                int baseDocEntry = line.GetValue<int>("BaseDocEntry");
                int baseLineNum = line.GetValue<int>("BaseDocLineNum");
                string itemCode = line.GetValue<string>("ItemCode");
                string manageMethod = conn.GetManageType(itemCode);

                using (Documents document = conn.Company.GetBusinessObject((BoObjectTypes)line["BaseDocumentType"]))
                {
                    document.GetByKey(baseDocEntry);
                    var lines = document.Lines;
                    lines.SetCurrentLine(baseLineNum);
                    var lineQuantity = lines.InventoryQuantity;
                    double currentQuantityOnDoc = 0;
                    double existingQuantityByBatch = 0;
                    if (manageMethod.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        BatchNumbers batchNumbers = lines.BatchNumbers;
                        int batchCount = batchNumbers.Count;
                        bool foundBatch = false;
                        // This loop stops at the matching batch. currentQuantityOnDoc then holds
                        // only the rows up to and including the match, not the whole line.
                        for (int i = 0; i < batchCount; i++)
                        {
                            batchNumbers.SetCurrentLine(i);
                            currentQuantityOnDoc += batchNumbers.Quantity;
                            if (batchNumbers.BatchNumber.Equals(distNumber))
                            {
                                foundBatch = true;
                                existingQuantityByBatch = batchNumbers.Quantity;
                                break;
                            }
                        }

                        if (lineQuantity - currentQuantityOnDoc < quantity && existingQuantityByBatch < quantity)
                        {
                            if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                            throw new Exception(conn.Translator().Translate("It isn't possible to add more than of allocation to Base Document."));
                        }


                        if (!foundBatch)
                        {

                            batchNumbers.SetCurrentLine(batchNumbers.Count - 1);
                            if (!String.IsNullOrEmpty(batchNumbers.BatchNumber))
                                batchNumbers.Add();
                        }

                        batchNumbers.BatchNumber = distNumber;
                        // The quantity is always added here, whether the row was matched, reused
                        // or newly added. Example: a row holding 4 and a pick of 3 becomes 7.
                        batchNumbers.Quantity = batchNumbers.Quantity + quantity;
                    }
                    else if (manageMethod.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var serials = distNumber.Split(';').ToList();
                        var serialNumbers = lines.SerialNumbers;

                        foreach (var serial in serials)
                        {
                            currentQuantityOnDoc = 0;
                            bool foundSerial = false;
                            var systemNumber = WarehouseExtensions.SysNumberForSerialNumber(conn, itemCode, serial);
                            for (int i = 0; i < serialNumbers.Count; i++)
                            {
                                serialNumbers.SetCurrentLine(i);
                                if (serialNumbers.SystemSerialNumber > 0)
                                {
                                    currentQuantityOnDoc += 1;
                                    if (serialNumbers.SystemSerialNumber == systemNumber)
                                    {
                                        foundSerial = true;
                                        existingQuantityByBatch = serialNumbers.Quantity;
                                        break;
                                    }
                                }

                            }

                            // A serial that is already on the line skips the allocation check and
                            // is only rewritten with quantity 1.
                            if ((!foundSerial) && (lineQuantity - currentQuantityOnDoc < quantity && existingQuantityByBatch != quantity))
                            {
                                if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                                throw new Exception(conn.Translator().Translate("It isn't possible to add more than of allocation to Base Document."));
                            }

                            if (!foundSerial)
                            {

                                serialNumbers.SetCurrentLine(serialNumbers.Count - 1);
                                if (!(serialNumbers.SystemSerialNumber == 0 || serialNumbers.SystemSerialNumber == -1))
                                    serialNumbers.Add();
                            }

                            serialNumbers.SystemSerialNumber = systemNumber;
                            serialNumbers.Quantity = 1;
                            quantity--;



                        }

                    }

                    var retValCode = document.Update();
                    if (retValCode != 0)
                    {
                        if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        string errDesc = conn.Company.GetLastErrorDescription();
                        throw new Exception(errDesc, new Exception(errDesc));
                    }

                }



            }

            /// <summary>
            /// Rounds a value up to six decimals when it has more. Example: 0.1234567 scales to
            /// 123456.7, truncates to 123456, adds 1 and gives 0.123457. A value that IsInteger
            /// accepts after scaling comes back unchanged.
            /// </summary>
            public double GetSAPRounded(double value)
            {
                double num = value * 1000000;
                if (CommonTools.Manager.IsInteger(num)) return value;
                else
                    return (Math.Truncate(num) + 1) / 1000000;
            }

            /// <summary>
            /// Records the pick on the pick list line itself. Batch and serial rows are set there,
            /// and for items not managed by serial, PickedQuantity is raised.
            /// </summary>
            public void UpdatePickListAfterPick(WMSConnection conn, SubBusinessItemContainer line, string distNumber, double quantity)
            {
                int absEntry = line.GetValue<int>("PickAbsEntry");
                int pickLineNum = line.GetValue<int>("PickLineNum");
                string itemCode = line.GetValue<string>("ItemCode");
                string manageMethod = conn.GetManageType(itemCode);
                // NumPerMsr defaults to 1.0 when the line lacks it, so the division below leaves
                // the quantity as it is.
                double numPerMsr = line.GetValue("NumPerMsr", 1.0);
                using (PickLists pickList = conn.Company.GetBusinessObject(BoObjectTypes.oPickLists))
                {
                    pickList.GetByKey(absEntry);
                    var lines = pickList.Lines;
                    lines.SetCurrentLine(pickLineNum);
                    if (manageMethod.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        BatchNumbers batchNumbers = lines.BatchNumbers;
                        int batchCount = batchNumbers.Count;
                        bool foundBatch = false;
                        // The pick list check only looks for an existing row with this batch
                        // number. No allocation ceiling is enforced here.
                        for (int i = 0; i < batchCount; i++)
                        {
                            batchNumbers.SetCurrentLine(i);
                            if (batchNumbers.BatchNumber.Equals(distNumber))
                            {
                                foundBatch = true;
                                break;
                            }
                        }


                        if (!foundBatch)
                        {

                            batchNumbers.SetCurrentLine(batchNumbers.Count - 1);
                            if (!String.IsNullOrEmpty(batchNumbers.BatchNumber))
                                batchNumbers.Add();
                        }

                        batchNumbers.BatchNumber = distNumber;
                        // Batch row quantities on the pick list are divided by NumPerMsr. Example:
                        // quantity 12 with NumPerMsr 6 adds 2 to the batch row.
                        batchNumbers.Quantity = batchNumbers.Quantity + (quantity / numPerMsr);
                    }
                    else if (manageMethod.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var serials = distNumber.Split(';').ToList();
                        var serialNumbers = lines.SerialNumbers;

                        foreach (var serial in serials)
                        {
                            bool foundSerial = false;
                            var systemNumber = WarehouseExtensions.SysNumberForSerialNumber(conn, itemCode, serial);
                            for (int i = 0; i < serialNumbers.Count; i++)
                            {
                                serialNumbers.SetCurrentLine(i);
                                if (serialNumbers.SystemSerialNumber == systemNumber)
                                {
                                    foundSerial = true;
                                    break;
                                }
                            }

                            if (!foundSerial)
                            {

                                serialNumbers.SetCurrentLine(serialNumbers.Count - 1);
                                if (!(serialNumbers.SystemSerialNumber == 0 || serialNumbers.SystemSerialNumber == -1))
                                 serialNumbers.Add();
                            }
                            // Pick list serial rows get the serial string as well as its system
                            // number. The base document updates above set only the system number.
                            serialNumbers.InternalSerialNumber = serial;
                            serialNumbers.SystemSerialNumber = systemNumber;
                            serialNumbers.Quantity = 1;
                        }

                    }

                    // Serial-managed items leave PickedQuantity untouched here. Batch-managed
                    // items and items of any other manage type have it raised.
                    if (!manageMethod.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // PickedQuantity is kept in inventory units, the unit quantity arrives in,
                        // so the two are added as they are.
                        // Example: PickedQuantity 12, quantity 12, NumPerMsr 6 gives 24.
                        var quantityInUoM = lines.PickedQuantity + quantity;

                        // Rounding up to six decimals before assignment avoids storing a sum with
                        // more decimals than that.
                        quantityInUoM = GetSAPRounded(quantityInUoM);

                        lines.PickedQuantity = quantityInUoM;

                    }

                    var retValCode = pickList.Update();
                    if (retValCode != 0)
                    {
                        if (conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        string errDesc = conn.Company.GetLastErrorDescription();
                        throw new Exception(errDesc, new Exception(errDesc));
                    }

                }
            }

            /// <summary>
            /// Sums PrevReleas on PKL1 rows that point to the same base document line and base
            /// object. Closed rows, with PickStatus 'C', and rows of the given pick list are left
            /// out, so the result is the quantity other open pick lists have already released for
            /// that line. Each value enters the SQL text through ParamBuilder.ParseParameter. The
            /// pickLineNum argument is not part of the query.
            /// </summary>
            public double GetReleaseQtyForLineOnPickList(WMSConnection conn, int baseDocEntry, int baseLineNum, int pickAbsEntry, int pickLineNum, string baseObject)
            {
                var sql = $@"
SELECT 
	SUM(T0.""PrevReleas"") 
FROM PKL1 T0
WHERE 
	T0.""OrderEntry"" = {ParamBuilder.ParseParameter(baseDocEntry)}
	AND T0.""OrderLine"" = {ParamBuilder.ParseParameter(baseLineNum)}
	AND T0.""BaseObject"" = {ParamBuilder.ParseParameter(baseObject)}
	AND T0.""PickStatus"" <> 'C'
	AND T0.""AbsEntry"" <> {ParamBuilder.ParseParameter(pickAbsEntry)}
";
                return conn.ExecuteScalar<double>(sql);
            }
        }
    }
}
