namespace CylaLia.WMS.API.Filters
{
    /// Filter fields of the business partner (OCRD T1) a warehouse is bound to.
    public static class BusinessPartnerFilterConsts
    {
        public const string BusinessPartnerCode = "T1.\"CardCode\"";
        /// The card type under the names of CardTypeEnum.
        public const string CardType = "CASE T1.\"CardType\" WHEN 'C' THEN 'Customer' WHEN 'S' THEN 'Supplier' ELSE 'Lead' END";
    }
}
