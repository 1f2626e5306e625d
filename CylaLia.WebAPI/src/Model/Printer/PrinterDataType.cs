namespace CylaLia.WebAPI.Model.Printer
{
    /// What a printer is given to print: by default the rows of the document's print query.
    public enum PrinterDataType
    {
        Default,
        NoSet,
        pdtText,
        Xml,
        Business,
        DocEntry
    }
}
