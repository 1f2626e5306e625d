namespace CylaLia.WebAPI.Model
{
    /// A new pack (storage unit) for a pick list.
    public class PackCreationRequest
    {
        public int PickListAbsEntry { get; set; }
        public int PackTypeAbsEntry { get; set; }
        /// The pack (its AbsEntry) the new one goes into, if any.
        public int? RelatedToId { get; set; }
        public string WarehouseCode { get; set; }
        public string BinCode { get; set; }
        public int? BinAbsEntry { get; set; }
    }
}
