namespace CylaLia.WebAPI.Model
{
    /// Opens or closes a pack of a pick list.
    public class PackStatusUpdateRequest
    {
        public int PickListAbsEntry { get; set; }
        public int PackAbsEntry { get; set; }
        public bool Open { get; set; }
    }
}
