namespace CylaLia.WebAPI.Model.UI.AppDescription
{
    /// Where a control takes its value: a field of a local data source, or rows from a URL (remote).
    public class DatabindDescription
    {
        public string Type { get; set; }
        public string DatasourceId { get; set; }
        public string BindField { get; set; }
        public string ValueMember { get; set; }
        public string Url { get; set; }
        public DisplayColumn[] DisplayColumns { get; set; }
    }
}
