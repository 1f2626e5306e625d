namespace CylaLia.WebAPI.ApplicationIdentifiers
{
    /// Names of the values a scan fills in (scanning segments and business item properties).
    public static class ApplicationIdentifierFieldsNamingsConstants
    {
        public const string ItemCode = "ItemCode", BatchNumber = "BatchNumber", DistNumber = "DistNumber", SSCC = "SSCC", SUCode = "SUCode",
            SUCodeOrSSCC = "SUCodeOrSSCC", WMSLineNum = "WMSLineNum";
    }
}
