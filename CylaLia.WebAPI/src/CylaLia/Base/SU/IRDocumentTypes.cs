namespace CylaLia.Base.SU
{
    /// Register entries of storage-unit work outside ERP documents (U_TrgDocEnt/U_TrgDocType of @CT_WMS_OIRG).
    public enum IRDocumentTypes
    {
        SUEditDoc = -2,
        InternalRemove = -7
    }
}
