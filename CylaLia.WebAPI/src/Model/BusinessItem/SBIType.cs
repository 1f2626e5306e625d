namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// What a plate of a document stands for: a storage unit (it has an SUCode) or a bare SSCC.
    public enum SBIType
    {
        LicensePlate,
        SSCC
    }
}
