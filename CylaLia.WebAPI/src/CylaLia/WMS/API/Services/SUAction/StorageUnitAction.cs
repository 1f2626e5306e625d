/*
 * One storage-unit action as stored in @CT_WMS_OSUA, written by StorageUnitActionTypeService.Add
 * and read back by its queries.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.SUAction
{
    /// One recorded move of stock into, out of or with a storage unit within a transaction (a pick list, a document).
    public class StorageUnitAction
    {
        /// <summary>
        /// Set by Add to the table's highest Code plus one.
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// The pick list entry for pick-and-pack actions; the transaction queries select by it.
        /// </summary>
        public int TransactionNum { get; set; }
        public SuActionType ActionType { get; set; }
        public string SUCode { get; set; }
        /// <summary>
        /// The push service fills it with SUCode when the delta has no root.
        /// </summary>
        public string RootSU { get; set; }
        public string NewSUMaster { get; set; }
        public string ItemCode { get; set; }
        public string BatchNumber { get; set; }
        public string SerialNumber { get; set; }
        public int AbsEntry { get; set; }
        public int BinAbs { get; set; }
        public double QuantityBaseUnit { get; set; }
        /// <summary>
        /// Grouping keeps the largest value of the group.
        /// </summary>
        public double MaxQuantityBaseUnit { get; set; }
        public int BaseDocEntry { get; set; }
        public int BaseDocLineNum { get; set; }
        public int BaseDocumentType { get; set; }
        public int PickAndPackLineNum { get; set; }
        public string WhsCode { get; set; }
        public string SSCC { get; set; }
        public BusinessProperties BinAllocationProperties { get; set; } = new BusinessProperties();
        public StorageUnitActionStatus ActionStatus { get; set; }
    }
}
