namespace CylaLia.WebAPI.Model.UI.AppDescription
{
    /// A column a list control shows of its rows.
    public class DisplayColumn
    {
        public string Alias { get; set; }
        public int ColumnType { get; set; }
        public bool Visible { get; set; }
        public string Bounds { get; set; }
    }
}
