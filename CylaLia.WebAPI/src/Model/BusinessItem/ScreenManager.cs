namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// The details a document's screen shows in its header.
    public class ScreenManager
    {
        private static readonly ScreenManager manager = new ScreenManager();

        public static ScreenManager GetScreenXMLManager() => manager;

        /// After a line change: the header's title details (quantities of the lines and of the storage units on the document).
        public void UpdateSUScreenXMLDetails(BusinessItem header) => CylaLia.WebAPI.Tools.DocumentsTools.SetTitleInfo(header);
    }
}
