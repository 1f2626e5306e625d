namespace CylaLia.WebAPI.Model
{
    /// The document a pack of a pick list is related to.
    public class PackRelationInfoUpdateRequest
    {
        public int PickListAbsEntry { get; set; }
        public int PackAbsEntry { get; set; }
        public int? UDFRelatedBaseEntry { get; set; }
        public string UDFRelatedType { get; set; }
    }
}
