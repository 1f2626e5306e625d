/*
 * Holds warehouse code and name plus a bin code and entry.
 */
namespace CylaLia.WebAPI.Model
{
    public class Warehouse
    {
        public string WhsCode { get; set; }
        public string WhsName { get; set; }
        public string BinCode { get; set; }
        public int BinAbsEntry { get; set; }
    }
}
