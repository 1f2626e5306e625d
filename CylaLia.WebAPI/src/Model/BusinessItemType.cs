namespace CylaLia.WebAPI.Model
{
    /// The places of a placeholder's BusinessItems: the document (header) first, then the content or component.
    public enum BusinessItemType
    {
        None = -1,
        Header = 0,
        ContentOrComponent = 1
    }
}
