namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Gives the pick list loader of the request being served.
    public static class WmsPickListFactory
    {
        public static WmsPickListLoader Get() => new WmsPickListLoader(PickAndPackFactory.Connection);
    }
}
