// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the bin allocations of a document line.
namespace SAPbobsCOM
{
    public class DocumentLinesBinAllocations : Lines
    {
        public int BinAbsEntry { get => G<int>("BinAbs"); set => S(value, "BinAbs"); }
        public double Quantity { get => G<double>(); set => S(value); }
        public int SerialAndBatchNumbersBaseLine { get => R.V.ContainsKey("SnBLine") ? G<int>("SnBLine") : -1; set => S(value, "SnBLine"); }
        public int BaseLineNumber { get => G<int>("BaseLinNum"); set => S(value, "BaseLinNum"); }
        public BinActionTypeEnum BinActionType { get => G<BinActionTypeEnum>("ActionType"); set => S(value, "ActionType"); }
        public BoYesNoEnum AllowNegativeQuantity { get => G<BoYesNoEnum>("AllowNegQty"); set => S(value, "AllowNegQty"); }
    }
}
