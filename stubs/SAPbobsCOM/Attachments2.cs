// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: an attachment entry (OATC with ATC1 lines).
namespace SAPbobsCOM
{
    public class Attachments2 : BusinessObject
    {
        public int AbsoluteEntry { get => G<int>("AbsEntry"); set => S(value, "AbsEntry"); }
        public Attachments2_Lines Lines => Kid<Attachments2_Lines>();

        public bool GetByKey(int AbsoluteEntry) => Load(AbsoluteEntry);
    }
}
