// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the text lines of a document (table ***10).
namespace SAPbobsCOM
{
    public class Document_SpecialLines : Lines
    {
        public int AfterLineNumber { get => R.V.ContainsKey("AftLineNum") ? G<int>("AftLineNum") : -1; set => S(value, "AftLineNum"); }
        public string LineText { get => G<string>(); set => S(value); }
        public BoDocSpecialLineType LineType { get => G<BoDocSpecialLineType>(); set => S(value); }
    }
}
