/*
 * Implements the received-line fields over the UdoLines cursor. Text, numbers and dates go through
 * Get, Number, Int and Date on the current line, and the two batch statuses travel as ints. Any
 * setter on a cursor without a current line first adds a new last line.
 */
using System;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents._Other_;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// The items a pick receipt received, with their batch or serial number and its details (@CT_PF_PRE2).
    public class PickReceiptPickedItems : UdoLines<IPickReceiptPickedItems>, IPickReceiptPickedItems
    {
        /// <summary>
        /// current defaults to 0; At builds one such cursor per index for enumeration.
        /// </summary>
        public PickReceiptPickedItems(UdoBean owner, int current = 0) : base(owner, "CT_PF_PRE2", current) { }

        protected override IPickReceiptPickedItems At(int index) => new PickReceiptPickedItems(Owner, index);

        public string U_ItemCode { get => Get(); set => Set(value); }
        /// <summary>
        /// Number reads 0 for an empty field.
        /// </summary>
        public double U_Quantity { get => Number(); set => Set(value); }
        public int U_ReqItmLn { get => Int(); set => Set(value); }
        public string U_Receipted { get => Get(); set => Set(value); }
        public string U_Revision { get => Get(); set => Set(value); }
        public string U_BnDistNumber { get => Get(); set => Set(value); }
        public string U_SnDistNumber { get => Get(); set => Set(value); }
        public string U_SnMnfNumber { get => Get(); set => Set(value); }
        public string U_SnLotNumber { get => Get(); set => Set(value); }
        public string U_BnMnfSerial { get => Get(); set => Set(value); }
        public string U_BnLotNumber { get => Get(); set => Set(value); }
        /// <summary>
        /// Date returns null unless the stored value is a DateTime; setting null hands null to the
        /// field.
        /// </summary>
        public DateTime? U_BnExpDate { get => Date(); set => Set(value); }
        public DateTime? U_BnExpTime { get => Date(); set => Set(value); }
        public DateTime? U_BnMnfDate { get => Date(); set => Set(value); }
        public DateTime? U_BnInDate { get => Date(); set => Set(value); }
        public string U_BnNotes { get => Get(); set => Set(value); }
        public DateTime? U_BnConsDate { get => Date(); set => Set(value); }
        public DateTime? U_BnWConsDate { get => Date(); set => Set(value); }
        public DateTime? U_BnWExpDate { get => Date(); set => Set(value); }
        public DateTime? U_BnInspDate { get => Date(); set => Set(value); }
        public DateTime? U_BnLInspDate { get => Date(); set => Set(value); }
        public DateTime? U_BnNInspDate { get => Date(); set => Set(value); }
        /// <summary>
        /// Stored as the enum's int: Locked writes 2, and an empty field reads 0, Released.
        /// </summary>
        public AdditionalBatchDetails.BatchStatus U_BnStatus { get => (AdditionalBatchDetails.BatchStatus)Int(); set => Set((int)value); }
        /// <summary>
        /// Also stored by position: an empty field reads Pending (0), and Approved writes 1.
        /// </summary>
        public AdditionalBatchDetails.QCStatus U_BnQCStatus { get => (AdditionalBatchDetails.QCStatus)Int(); set => Set((int)value); }
        public string U_SupNumber { get => Get(); set => Set(value); }
        public string U_Location { get => Get(); set => Set(value); }
        public string U_Remarks { get => Get(); set => Set(value); }
        /// <summary>
        /// Read through Date, so a value that is not a date comes back null.
        /// </summary>
        public DateTime? U_BestBefDate { get => Date(); set => Set(value); }
    }
}
