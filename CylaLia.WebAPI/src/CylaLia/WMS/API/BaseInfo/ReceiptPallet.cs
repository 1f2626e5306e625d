using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.BaseInfo
{
    /// A storage unit a goods receipt PO registered (@CT_WMS_OIRG type 20) that no stock transfer has moved yet: still to be put away.
    public class ReceiptPallet
    {
        /// The condition on @CT_WMS_OSTU T0 that makes its unit a receipt pallet.
        public const string Condition = "T0.\"U_Status\" <> 'C' AND EXISTS (SELECT 1 FROM \"@CT_WMS_IRG1\" R1 JOIN \"@CT_WMS_OIRG\" R0 ON R0.\"Code\" = R1.\"Code\" "
            + "WHERE R1.\"U_LplCode\" = T0.\"U_Code\" AND R0.\"U_TrgDocType\" = 20) AND NOT EXISTS (SELECT 1 FROM \"@CT_WMS_IRG1\" R1 JOIN \"@CT_WMS_OIRG\" R0 "
            + "ON R0.\"Code\" = R1.\"Code\" WHERE R1.\"U_LplCode\" = T0.\"U_Code\" AND R0.\"U_TrgDocType\" = 67)";

        public ReceiptPallet(SimpleBusinessItem row)
        {
            DocEntry = row.GetValue("DocEntry", 0);
            SUCode = row.GetValue("SUCode", "");
            WhsCode = row.GetValue("WhsCode", "");
            BinAbs = row.GetValue("BinAbs", 0);
            BinCode = row.GetValue("BinCode", "");
            CardCode = row.GetValue("CardCode", "");
            BaseEntry = row.GetValue("BaseEntry", 0);
        }

        public int DocEntry { get; }
        public string SUCode { get; }
        public string WhsCode { get; }
        public int BinAbs { get; }
        public string BinCode { get; }
        public string CardCode { get; }
        /// The goods receipt PO that received it.
        public int BaseEntry { get; }
    }
}
