namespace CylaLia.WebAPI.Model
{
    /// The document (and lines, comma-separated LineNums; all when empty) an allocation works on.
    public class ObjectIdentifier
    {
        public bool DocEntryCanBeEmpty { get; set; }
        public string DocEntry { get; set; }
        public string LineIds { get; set; }
        public int TransactionType { get; set; }
    }

    /// The data of an action is not fit for it (message for the caller).
    public class ActionDataException : System.Exception
    {
        public ActionDataException(string message) : base(message) { }
    }
}
