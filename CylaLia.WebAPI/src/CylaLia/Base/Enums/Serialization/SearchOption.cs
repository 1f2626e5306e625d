namespace CylaLia.Base.Enums.Serialization
{
    /// How the serialization master data are matched: every given attribute, at least one of them; DeliveryOnly/AllBaseDocuments match all attributes too.
    public enum SearchOption
    {
        Equal,
        AtLeastOne,
        DeliveryOnly,
        AllBaseDocuments
    }
}
