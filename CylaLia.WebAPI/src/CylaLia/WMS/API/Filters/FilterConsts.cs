namespace CylaLia.WMS.API.Filters
{
    /// Filter fields of the warehouse services: the SQL column each is read from (T0/T1 as the services' queries name their tables).
    public static class FilterConsts
    {
        public static class Warehouse
        {
            public static class Fields
            {
                public const string WhsCode = "T0.\"WhsCode\"";
                public const string WhsName = "T0.\"WhsName\"";
                public const string Obsolete = "T0.\"Inactive\"";
                public const string Reserved = "T0.\"U_Reserved\"";
            }
        }

        public static class BinLocation
        {
            public static class Fields
            {
                public const string DocumentEntry = "T0.\"AbsEntry\"";
                public const string BinCode = "T0.\"BinCode\"";
                public const string WarehouseId = "T0.\"WhsCode\"";
            }
        }

        /// Storage units received on a goods receipt PO (@CT_WMS_OSTU T0).
        public static class ReceiptPallet
        {
            public static class Fields
            {
                public const string DocEntry = "T0.\"DocEntry\"";
                public const string SUCode = "T0.\"U_Code\"";
                public const string WhsCode = "T0.\"U_WhsCode\"";
                public const string CardCode = "T0.\"U_CardCode\"";
            }
        }

        /// The content lines (@CT_WMS_STU1 T1) of a receipt pallet (T0).
        public static class InventoryInPutaway
        {
            public static class Fields
            {
                public const string ReceiptPalletDocEntry = "T0.\"DocEntry\"";
                public const string ItemCode = "T1.\"U_ItemCode\"";
                public const string DistNumber = "T1.\"U_DistNumber\"";
            }
        }
    }
}
