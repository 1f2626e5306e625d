namespace CylaLia.ProcessForce.API.Enumerators
{
    /// A yes/no field of the add-on (stored 'Y' / 'N').
    public enum YesNoType
    {
        ynNo,
        ynYes
    }
}
