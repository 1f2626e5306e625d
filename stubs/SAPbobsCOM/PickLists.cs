// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a pick list (OPKL with PKL1 lines).
using System;

namespace SAPbobsCOM
{
    public class PickLists : BusinessObject
    {
        public int Absoluteentry { get => G<int>("AbsEntry"); set => S(value, "AbsEntry"); }
        public string Name { get => G<string>(); set => S(value); }
        public int OwnerCode { get => G<int>("OwnerCode"); set => S(value, "OwnerCode"); }
        public DateTime PickDate { get => G<DateTime>(); set => S(value); }
        public string Remarks { get => G<string>(); set => S(value); }
        public string Status => G<string>();
        public PickLists_Lines Lines => Kid<PickLists_Lines>();

        public bool GetByKey(int AbsEntry) => Load(AbsEntry);

        public int Close() => Company.Run(() => Store.Close(this));
    }
}
