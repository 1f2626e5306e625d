namespace CylaLia.WebAPI.Model.BusinessItem.Base
{
    /// The header values and user fields of a business item.
    public interface IBusinessItemBase
    {
        BusinessProperties Header { get; set; }
        BusinessProperties UserFields { get; set; }
    }
}
