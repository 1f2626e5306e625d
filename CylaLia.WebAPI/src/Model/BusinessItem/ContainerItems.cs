namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// The Ids of the groups of lines of a posted inventory transfer.
    public static class ContainerItems
    {
        public const string PickItems = "PickItems";
        public const string PutAwayItems = "PutAwayItems";
    }
}
