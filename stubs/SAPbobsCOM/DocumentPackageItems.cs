// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the items of a document package (table ***8).
namespace SAPbobsCOM
{
    public class DocumentPackageItems : Lines
    {
        public string ItemCode { get => G<string>(); set => S(value); }
        public double Quantity { get => G<double>(); set => S(value); }
        public int UoMEntry { get => G<int>("UomEntry"); set => S(value, "UomEntry"); }
        public double UnitsOfMeasurement { get => G<double>("NumPerMsr"); set => S(value, "NumPerMsr"); }
    }
}
