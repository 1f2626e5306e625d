/*
 * Declares the received-line fields a pick receipt holds: item and quantity, then the batch or
 * serial number and the batch dates, statuses and texts recorded for it. PickReceiptPickedItems
 * implements them over the UdoLines cursor.
 */
using System;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents._Other_;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// A line of a pick receipt's received items, with the batch details the receipt gives a new batch.
    public interface IPickReceiptPickedItems
    {
        int U_LineNum { get; set; }
        string U_ItemCode { get; set; }
        double U_Quantity { get; set; }
        int U_ReqItmLn { get; set; }
        string U_Receipted { get; set; }
        string U_Revision { get; set; }
        string U_BnDistNumber { get; set; }
        DateTime? U_BnExpTime { get; set; }
        string U_SnDistNumber { get; set; }
        string U_SnMnfNumber { get; set; }
        string U_SnLotNumber { get; set; }
        string U_BnMnfSerial { get; set; }
        string U_BnLotNumber { get; set; }
        DateTime? U_BnExpDate { get; set; }
        DateTime? U_BnMnfDate { get; set; }
        DateTime? U_BnInDate { get; set; }
        string U_BnNotes { get; set; }
        DateTime? U_BnConsDate { get; set; }
        DateTime? U_BnWConsDate { get; set; }
        DateTime? U_BnWExpDate { get; set; }
        DateTime? U_BnInspDate { get; set; }
        DateTime? U_BnLInspDate { get; set; }
        DateTime? U_BnNInspDate { get; set; }
        /// <summary>
        /// PickReceiptPickedItems keeps both statuses as the enums' int values.
        /// </summary>
        AdditionalBatchDetails.BatchStatus U_BnStatus { get; set; }
        AdditionalBatchDetails.QCStatus U_BnQCStatus { get; set; }
        string U_SupNumber { get; set; }
        string U_Location { get; set; }
        string U_Remarks { get; set; }
        DateTime? U_BestBefDate { get; set; }
        IUDFItems UDFItems { get; }
    }
}
