namespace CylaLia.WebAPI.Rest
{
    /// How pick lists are searched for (GET api/PickAndPack).
    public enum CollectSearchType
    {
        SSCC
    }
}
