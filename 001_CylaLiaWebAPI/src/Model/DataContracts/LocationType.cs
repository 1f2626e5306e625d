namespace CylaLia.WebAPI.Model.DataContracts
{
    /// Where a line's stock is kept: in the warehouse or in its bins.
    public enum LocationType
    {
        Warehouse,
        Bin
    }
}
