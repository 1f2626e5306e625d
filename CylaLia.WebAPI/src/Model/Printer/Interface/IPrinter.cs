namespace CylaLia.WebAPI.Model.Printer.Interface
{
    /// Prints the labels of a document after it was added.
    public interface IPrinter
    {
        void PrintAfterAddDoc(int docKey, string docKeyString = "");
    }
}
