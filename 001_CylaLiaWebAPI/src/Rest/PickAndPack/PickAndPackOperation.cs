namespace CylaLia.WebAPI.Rest.PickAndPack
{
    /// Operations on the packs of a pick list.
    public enum PickAndPackOperation
    {
        CreatePack
    }
}
