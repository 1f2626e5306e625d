namespace CylaLia.WebAPI.Model.BusinessItem.Helpers
{
    /// The form whose values a FormattingUtil scope formats.
    public enum Formatting
    {
        GoodsIssue
    }
}
