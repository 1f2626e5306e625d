// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the key of a serial number master record.
namespace SAPbobsCOM
{
    public class SerialNumberDetailParams
    {
        public int DocEntry { get; set; }
    }
}
