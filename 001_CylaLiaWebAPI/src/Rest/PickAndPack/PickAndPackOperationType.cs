namespace CylaLia.WebAPI.Rest.PickAndPack
{
    /// How the documents of a pack operation are given.
    public enum PickAndPackOperationType
    {
        Id, List
    }
}
