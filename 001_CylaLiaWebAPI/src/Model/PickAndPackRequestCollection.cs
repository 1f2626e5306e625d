namespace CylaLia.WebAPI.Model
{
    /// Several pick entries of one pick list edited at once.
    public class PickAndPackRequestCollection
    {
        public int PickListAbsEntry { get; set; }
        public System.Collections.Generic.List<PickAndPackRequest> Requests { get; set; } = new System.Collections.Generic.List<PickAndPackRequest>();
    }
}
