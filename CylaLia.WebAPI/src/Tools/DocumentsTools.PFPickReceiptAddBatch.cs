/*
 * Appends one batch allocation to a pick receipt's picked items, filling the trailing row when it
 * is still blank and not receipted. Batch attributes are copied from a dynamic details object
 * keyed by field name, the row is linked to its request line, and the manufacturing date is set
 * only when it holds a real value.
 */
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.WMS.API.Tools;
using System;
using System.Linq.Expressions;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class PFPickReceipt
        {
            public void AddBatchToPickReceipt(IPickReceipt pick, int lineNum, dynamic batchDetails, string itemCode, string batch, double quantity, DateTime? manufacturingDate = null)
            {
                // Moves to the last picked line so the check below inspects the most recent row.
                pick.PickedItems.SetCurrentLine(pick.PickedItems.Count - 1);
                // A row is added only when the last one already has an item code or is marked
                // receipted.
                if (!string.IsNullOrEmpty(pick.PickedItems.U_ItemCode) || string.Equals(pick.PickedItems.U_Receipted, "Y", StringComparison.InvariantCultureIgnoreCase))
                    pick.PickedItems.Add();

                pick.PickedItems.U_ItemCode = itemCode;
                pick.PickedItems.U_BnDistNumber = batch;
                pick.PickedItems.U_Quantity = quantity;
                pick.PickedItems.U_BnConsDate = batchDetails["ConsumeDate"];
                pick.PickedItems.U_BnExpDate = batchDetails["ExpiryDate"];
                pick.PickedItems.U_BnExpTime = batchDetails["ExpiryDate"];
                pick.PickedItems.U_BnInspDate = batchDetails["InspectionDate"];
                pick.PickedItems.U_BnLInspDate = batchDetails["LastInspectionDate"];
                pick.PickedItems.U_BnNInspDate = batchDetails["NextInspectionDate"];
                pick.PickedItems.U_BnWConsDate = batchDetails["WarningConsumeDate"];
                pick.PickedItems.U_BnWExpDate = batchDetails["WarningExpiryDate"];
                // Both status values are cast to enum types at runtime, so batchDetails must hold
                // values convertible to them.
                pick.PickedItems.U_BnQCStatus = (CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails.QCStatus)batchDetails["QCStatus"];
                pick.PickedItems.U_BnStatus = (CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails.BatchStatus)batchDetails["Status"];
                pick.PickedItems.U_ReqItmLn = lineNum;
                // DateTime.MinValue and DateTime.MaxValue count as no date, so the manufacturing
                // date is left unchanged.
                if (manufacturingDate.HasValue && manufacturingDate != DateTime.MinValue && manufacturingDate != DateTime.MaxValue)
                    pick.PickedItems.U_BnMnfDate = (DateTime)manufacturingDate;
            }
        }
    }
}
