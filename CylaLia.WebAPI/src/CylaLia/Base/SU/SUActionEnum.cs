namespace CylaLia.Base.SU
{
    /// What is done with a storage unit's content when it is shown for a document (header "SUAction" of its line).
    public enum SUActionEnum
    {
        CreateEmpty = 0
    }
}
