using CylaLia.Connection;

namespace CylaLia.WebAPI.Model.Printer
{
    public partial class Printer
    {
        private int storageUnitDocEntry;

        /// A printer of the labels of the storage unit with that DocEntry.
        public Printer(int docEntry, WMSConnection conn, string printerName) : this(global::CylaLia.WebAPI.Model.Printer.DocumentType.StorageUnit, conn, printerName)
        {
            storageUnitDocEntry = docEntry;
        }

        /// Prints the storage unit's labels the given number of times, also when the settings don't print after adding.
        public void Print(string itemInfoCode, int numberOfCopies) => PrintAfterAddDoc(storageUnitDocEntry, itemInfoCode, numberOfCopies, true);
    }
}
