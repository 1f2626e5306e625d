/*
 * Names under which row values are read. Several match the column aliases of the stock, bin and
 * storage unit queries.
 */
namespace CylaLia.Constants
{
    /// Names of the business object's properties.
    public static class BusinessObjectInfo
    {
        public const string prpItemCode = "ItemCode";
        public const string prpWhsCode = "WhsCode";
        public const string prpCardCode = "CardCode";
        public const string prpQuantity = "Quantity";
        public const string prpOpenQuantity = "OpenQuantity";
        public const string prpDisplayQty = "DisplayQty";
        /// <summary>
        /// LicensePlateQuery returns an empty string here, not null, for content without a batch or
        /// serial.
        /// </summary>
        public const string prpDistNumber = "DistNumber";
        public const string prpLocation = "Location";
        public const string prpLineId = "LineId";
        public const string prpInDb = "InDb";
        /// <summary>
        /// The batch and serial queries return BinAbs and BinAbsEntry with the same bin AbsEntry, 0
        /// outside bins.
        /// </summary>
        public const string prpBinAbs = "BinAbs";
        /// <summary>
        /// LicensePlateQuery and LocationQuery return BinAbsEntry but not BinAbs.
        /// </summary>
        public const string prpBinAbsEntry = "BinAbsEntry";
        public const string prpBinCode = "BinCode";
        public const string prpOcrCode = "OcrCode";
        public const string prpBaseDocEntry = "BaseDocEntry";
        public const string prpBaseDocLineNum = "BaseDocLineNum";
        public const string prpSerializationEnabled = "SerializationEnabled";
    }
}
