namespace CylaLia.ProcessForce.API.Items.Fields.TransactionType
{
    /// The production material transaction type of the add-on's item fields.
    public static class ProductionMaterial
    {
        /// Names of the transaction type's parameters.
        public static class Parameters
        {
            /// On: the transaction adds no bin move.
            public const string IgnoreBins = "IgnoreBins";
        }
    }
}
