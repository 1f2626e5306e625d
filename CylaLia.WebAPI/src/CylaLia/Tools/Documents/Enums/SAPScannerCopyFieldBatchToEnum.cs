using System.ComponentModel;

namespace CylaLia.Tools.Documents.Enums
{
    /// The batch field a scanned batch number is copied to on an ERP document receipt.
    public enum SAPScannerCopyFieldBatchToEnum
    {
        [Description("Manufacturer serial number")] MnfSerial,
        [Description("Lot number")] LotNumber
    }
}
