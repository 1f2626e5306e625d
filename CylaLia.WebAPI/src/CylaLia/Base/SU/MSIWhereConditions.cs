namespace CylaLia.Base.SU
{
    /// A condition a look-up of storage unit line data meets: the column's value.
    public class MSIWhereConditions
    {
        public string ColumnName { get; set; }
        public object Value { get; set; }
    }
}
