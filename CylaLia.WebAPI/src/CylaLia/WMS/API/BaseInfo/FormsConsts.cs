namespace CylaLia.WMS.API.BaseInfo
{
    /// The ERP's Y/N flag values.
    public static class FormsConsts
    {
        public const string YES = "Y";
        public const string NO = "N";
    }
}
