namespace CylaLia.Base.SU
{
    /// How a storage unit leaves a document's stock (header "SUAction", stored as its number).
    public enum OutSUAction
    {
        PartialSUTakeContentFromSU = 1,
        EntireSUContentOnly = 2,
        EntireSU = 3
    }
}
