/*
 * Names the values the barcode decoder can return, keyed by number, with many members as aliases
 * of one value. Comparing members therefore compares numbers, and any alias parsed from text maps
 * to the shared value. Turning a shared value back into text gives one of its names, which need
 * not be the one that was used.
 */
namespace CylaLia.Barcode.Decoder
{
    /// Identifiers of scanned values; the value is the GS1 application identifier, or a number above 9000 for those GS1 has none for.
    public enum SupportedApplicationIdentifier
    {
        /// <summary>
        /// -1 lies outside both the GS1 numbers and the 9000+ range.
        /// </summary>
        GS1_128 = -1,
        AI_00 = 0, SSCC = 0, SerialShippingContainerCode = 0, SU = 0, SUCode = 0, USCODE = 0, PalletID = 0,
        GTIN14 = 1, ItemCode = 1,
        AI_10 = 10, Batch = 10, BatchNumber = 10, BatchNumbers = 10, BatchNum = 10, LotNumber = 10, BattchSerial = 10,
        ProductionDate = 11, ProdDate = 11, ApiManufacturingDate = 11,
        BestBeforeDate = 15, BestBefore = 15,
        ExpirationDate = 17, ExpiryDate = 17, ExpDate = 17, UseByDate = 17, ApiExpirationDate = 17,
        AI_21 = 21, SerialNumber = 21, SUPPLIER_SERIAL_NUMBER = 21, AI21_InternalActivityNumber = 21,
        AI_30 = 30,
        AI_91 = 91, NumberOfWorkOrder = 92, SupplierNumber = 93,
        DocumentNumber = 400,
        Customer = 410,
        AI_421 = 421,
        /// <summary>
        /// All eight bin location names share 9001. 9003 stands for warehouse and bin together as
        /// one value.
        /// </summary>
        Location = 9001, LocationNo = 9001, LocationID_7 = 9001, BIN = 9001, Bin = 9001, BinCode = 9001, StandardBinCode = 9001, BinData = 9001,
        Warehouse = 9002,
        WarehouseAndBin = 9003, Bin_Warehouse = 9003
    }
}
