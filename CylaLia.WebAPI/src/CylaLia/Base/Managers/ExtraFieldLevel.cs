namespace CylaLia.Base.Managers
{
    /// Which extra field SQL of a transaction: the item's (1) or the property's (2).
    public enum ExtraFieldLevel
    {
        SubBusinessItem = 1,
        SubBusinessItemContainer = 2
    }
}
