namespace CylaLia.WebAPI.Model.UI.AppDescription
{
    /// A control on a client form: its type, place, colours and type-specific settings.
    public class Item
    {
        public string Uid { get; set; }
        public int Type { get; set; }
        public int Enabled { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double FontSize { get; set; }
        public string BackgroundColor { get; set; }
        public int ForeColor { get; set; }
        public string CustomPropertyBinding { get; set; }
        public Specific Specyfic { get; set; }
    }
}
