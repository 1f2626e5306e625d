/*
 * Each member's number is taken from TransactionWMS, so casting between the two enums keeps the
 * number. The member names do not always match the TransactionWMS names they use. ttGoodsReceipt
 * takes GoodsReceiptPO while ttGoodsReceiptEx takes GoodsReceipt. ttTransferRequest takes
 * InventoryTransferRequest while ttTransferRequestFromMOR takes TransferRequest.
 */
namespace CylaLia.Tools.Documents.Enums
{
    /// The transactions the workflow definitions start, with the value of their TransactionWMS.
    public enum WMSTransactionTypeEnum
    {
        ttGoodsReceipt = TransactionWMS.GoodsReceiptPO,
        ttGoodsReceiptEx = TransactionWMS.GoodsReceipt,
        ttReturnDelivery = TransactionWMS.Return,
        ttReturnPO = TransactionWMS.ReturnPO,
        ttInventoryTransfer = TransactionWMS.InventoryTransfer,
        ttTransferRequest = TransactionWMS.InventoryTransferRequest,
        ttTransferRequestFromMOR = TransactionWMS.TransferRequest,
        ttDelivery = TransactionWMS.Delivery,
        ttPickAndPack = TransactionWMS.PickAndPack,
        ttDispatchControl = TransactionWMS.DispatchControl,
        ttGoodsIssue = TransactionWMS.GoodsIssue,
        ttBatchSerialInfo = TransactionWMS.BatchSerialInfo,
        ttPFPickOrder = TransactionWMS.PickOrder,
        ttPFPickReceipt = TransactionWMS.PFPickReceipt,
        ttSapProductionIssue = TransactionWMS.SAPProductionIssue,
        ttSapProductionReceipt = TransactionWMS.SAPProductionReceipt,
        /// <summary>
        /// These three members share one number, so a value cast back from TransactionWMS cannot
        /// tell them apart, and ToString gives only one of the names.
        /// </summary>
        ttSerializationInputDocument = TransactionWMS.SerializationDocument,
        ttSerializationReceiptDocument = TransactionWMS.SerializationDocument,
        ttSerializationVerificationDocument = TransactionWMS.SerializationDocument
    }
}
