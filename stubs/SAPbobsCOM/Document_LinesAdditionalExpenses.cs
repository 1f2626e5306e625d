// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the freight of a document line (table ***2).
namespace SAPbobsCOM
{
    public class Document_LinesAdditionalExpenses : Lines
    {
        public int ExpenseCode { get => G<int>("ExpnsCode"); set => S(value, "ExpnsCode"); }
        public int GroupCode { get => G<int>("GrpNum"); set => S(value, "GrpNum"); }
        public string VatGroup { get => G<string>(); set => S(value); }
        public double LineTotal { get => G<double>(); set => S(value); }
        public string DistributionRule { get => G<string>("OcrCode"); set => S(value, "OcrCode"); }
    }
}
