namespace CylaLia.Base
{
    /// The names of the values the store API's queries give for each kind of row.
    public class StringConstantsEngine
    {
        private static readonly StringConstantsEngine instance = new StringConstantsEngine();

        public static StringConstantsEngine GetInstance() => instance;

        public string[] LicensePlateProperties { get; } =
            { "SUCode", "Status", "ItemCode", "DistNumber", "Quantity", "OnHandQty", "WhsCode", "BinAbsEntry", "BinCode", "SubLineId", "CardCode" };

        public string[] BatchProperties { get; } =
            { "AbsEntry", "ItemCode", "DistNumber", "Quantity", "OnHandQty", "WhsCode", "BinAbsEntry", "BinCode", "ExpDate" };
    }
}
