namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    using CylaLia.WebAPI.Model.BusinessItem;

    public partial class PickAndPackUpdater : BusinessObjectUpdater
    {
    }
}
