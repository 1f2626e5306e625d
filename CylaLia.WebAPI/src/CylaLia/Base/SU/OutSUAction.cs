namespace CylaLia.Base.SU
{
    /// How a storage unit leaves a document's stock (header "SUAction", stored as its number).
    public enum OutSUAction
    {
        PartialSUTakeContentFromSU = 3, // "3" as the partial paths set it (SU info addsu, SU pick and pack)
        EntireSUContentOnly = 2,
        EntireSU = 1 // an existing unit added whole: SUActionsEnum.AddExistingSU, as the SU info save reads it
    }
}
