// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the freight of a document (table ***3).
namespace SAPbobsCOM
{
    public class DocumentsAdditionalExpenses : Lines
    {
        public int LineNum => G<int>();
        public int ExpenseCode { get => G<int>("ExpnsCode"); set => S(value, "ExpnsCode"); }
        public double LineTotal { get => G<double>(); set => S(value); }
        public string Project { get => G<string>(); set => S(value); }
        public string Remarks { get => G<string>("Comments"); set => S(value, "Comments"); }
        public string TaxCode { get => G<string>(); set => S(value); }
        public string VatGroup { get => G<string>(); set => S(value); }
        public string DistributionRule { get => G<string>("OcrCode"); set => S(value, "OcrCode"); }
        public int BaseDocEntry { get => G<int>("BaseAbsEnt"); set => S(value, "BaseAbsEnt"); }
        public int BaseDocLine { get => G<int>("BaseLnNum"); set => S(value, "BaseLnNum"); }
        public int BaseDocType { get => G<int>("BaseType"); set => S(value, "BaseType"); }
        public BoStatus Status => G<BoStatus>();
    }
}
