namespace CylaLia.WebAPI.Tools
{
    /// Names and codes the storage-unit tools compare with.
    public static class Const
    {
        /// Fields of a storage unit's content lines.
        public static class WmsLpFilling
        {
            public const string ItemCode = "ItemCode";
            public const string ManageType = "ManageType";
            public const string LineId = "LineId";
        }

        public static class SAP
        {
            public static class BatchSerialSelection
            {
                /// Manage types of a line: batches, serials, none (long and short codes).
                public static class Types
                {
                    public const string BatchManaged = "BN";
                    public const string Batch = "B";
                    public const string SerialManaged = "SN";
                    public const string Serial = "S";
                    public const string NonManaged = "N";
                    public const string None = "None";
                }
            }
        }
    }
}
