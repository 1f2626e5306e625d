namespace CylaLia.WebAPI.Rest.PickAndPack
{
    /// What an edit of pick entries does: add to or take back from the picked quantity.
    public enum PickAndPackPickOperations
    {
        Pick, PutBack
    }
}
