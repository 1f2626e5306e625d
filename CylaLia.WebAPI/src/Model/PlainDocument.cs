namespace CylaLia.WebAPI.Model
{
    /// A document named only by its key: the object it belongs to and its DocEntry.
    public class PlainDocument
    {
        public string ObjectKey { get; set; }
        public int DocEntry { get; set; }
    }
}
