namespace CylaLia.WebAPI.Rest.PickAndPack
{
    /// The pick and pack settings readable one by one.
    public enum Constant
    {
        ScanMode, PickItemMode, ShowBinContentMode
    }
}
