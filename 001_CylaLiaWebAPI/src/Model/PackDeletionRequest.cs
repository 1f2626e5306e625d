namespace CylaLia.WebAPI.Model
{
    /// A pack to take off a pick list.
    public class PackDeletionRequest
    {
        public int PickListAbsEntry { get; set; }
        public int PackAbsEntry { get; set; }
    }
}
