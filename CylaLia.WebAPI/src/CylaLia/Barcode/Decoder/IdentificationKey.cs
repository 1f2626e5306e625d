namespace CylaLia.Barcode.Decoder
{
    /// A key the decoder recognises in scanned data: its name (as the clients see it) and length (0 = variable, ended by the group separator).
    public class IdentificationKey
    {
        public IdentificationKey(string name, int length) { Name = name; Length = length; }

        public string Name { get; }
        public int Length { get; }
    }
}
