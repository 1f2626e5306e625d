// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the key of a batch master record.
namespace SAPbobsCOM
{
    public class BatchNumberDetailParams
    {
        public int DocEntry { get; set; }
    }
}
