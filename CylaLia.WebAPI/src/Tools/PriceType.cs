namespace CylaLia.WebAPI.Tools
{
    /// How a document line with a zero price gets its price: the item's last purchase price, or it stays zero.
    public enum PriceType
    {
        LastPurchasePrice,
        KeepZero
    }
}
