// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the lines of a pick list (PKL1).
namespace SAPbobsCOM
{
    public class PickLists_Lines : Lines
    {
        public int AbsoluteEntry { get => G<int>("AbsEntry"); set => S(value, "AbsEntry"); }
        public int LineNumber { get => G<int>("PickEntry"); set => S(value, "PickEntry"); }
        public int OrderEntry { get => G<int>(); set => S(value); }
        public int OrderRowID { get => G<int>("OrderLine"); set => S(value, "OrderLine"); }
        public int BaseObjectType { get => G<int>("BaseObject"); set => S(value, "BaseObject"); }
        public double PickedQuantity { get => G<double>("PickQtty"); set => S(value, "PickQtty"); }
        public double ReleasedQuantity { get => G<double>("RelQtty"); set => S(value, "RelQtty"); }
        public double PreviouslyReleasedQuantity { get => G<double>("PrevReleas"); set => S(value, "PrevReleas"); }
        /// <summary>
        /// This gives the stored status text, whereas the DI API's PickStatus is a BoPickStatus
        /// value.
        /// </summary>
        public string PickStatus => G<string>();
        public BatchNumbers BatchNumbers => Kid<BatchNumbers>();
        public SerialNumbers SerialNumbers => Kid<SerialNumbers>();
        public DocumentLinesBinAllocations BinAllocations => Kid<DocumentLinesBinAllocations>();
    }
}
