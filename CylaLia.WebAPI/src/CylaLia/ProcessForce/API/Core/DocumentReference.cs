namespace CylaLia.ProcessForce.API.Core
{
    /// An ERP document the add-on made while it saved one of its documents (e.g. the goods receipt of an auto-receipted pick receipt).
    public class DocumentReference
    {
        public int DocEntry { get; set; }
        public int ObjectType { get; set; }
    }
}
