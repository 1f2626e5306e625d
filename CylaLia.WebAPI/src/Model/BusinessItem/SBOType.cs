namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// What a line of a document stands for: an item line, or a container (a storage unit line or a line without item).
    public enum SBOType
    {
        SubItem,
        Container
    }
}
