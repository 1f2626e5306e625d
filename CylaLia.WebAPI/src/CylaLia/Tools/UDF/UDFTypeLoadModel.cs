namespace CylaLia.Tools.UDF
{
    /// How a UDF manager model is loaded: all fields of the screen, or only the columns selected for the main screen.
    public enum UDFTypeLoadModel
    {
        Normal,
        ColumnsSelected
    }
}
