using System.ComponentModel;

namespace CylaLia.Tools.Documents.Enums
{
    /// The batch field a scanned batch number is copied to on a manufacturing receipt.
    public enum PFScannerCopyFieldBatchToEnum
    {
        [Description("Manufacturer serial number")] MnfSerial,
        [Description("Lot number")] LotNumber
    }
}
