namespace CylaLia.Base.SU
{
    /// Inventory-register document types of the WMS's own documents (negative, beside the ERP object codes).
    public static class DocumentTypeID
    {
        /// The packaging pallets of a sales order.
        public const int Picking23 = -6;
    }
}
