namespace CylaLia.WMS.API.BaseInfo
{
    /// A business partner's card type (OCRD.CardType C, S, L).
    public enum CardTypeEnum
    {
        Customer, Supplier, Lead
    }
}
