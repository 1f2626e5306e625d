namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A business item as the factories hand it out (a BusinessItem).
    public interface IBusinessItem
    {
    }
}
