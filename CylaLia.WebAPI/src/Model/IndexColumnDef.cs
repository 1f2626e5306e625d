namespace CylaLia.WebAPI.Model
{
    /// A column of a browse list: the field, its caption and data type.
    public class IndexColumnDef
    {
        public string Field { get; set; }
        public string Caption { get; set; }
        public string Type { get; set; }
    }
}
