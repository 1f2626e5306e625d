namespace CylaLia.WebAPI.Model.StorageUnit
{
    /// The kind of a storage unit of the SU document API (kept in @CT_WMS_OSTU.U_Type; without one: a unit inside another is a
    /// container plate, any other a container).
    public enum StorageUnitType
    {
        atCreator,
        atContainer,
        atContainerPlates
    }
}
