namespace CylaLia.Base.ProductionIssue
{
    /// Goods receipts without base document (IGN1) that link a pick order line's items into its warehouse.
    public class DocumentLinkBuilder : MorLineBuilder<DocumentLinkBuilder>
    {
        public DocumentLinkBuilder() : base("IGN1") { }
    }
}
