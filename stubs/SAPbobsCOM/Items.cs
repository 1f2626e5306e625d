// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: an item master record (OITM).
namespace SAPbobsCOM
{
    public class Items : BusinessObject
    {
        public string ItemCode { get => G<string>(); set => S(value); }
        public string ItemName { get => G<string>(); set => S(value); }
        public string BarCode { get => G<string>("CodeBars"); set => S(value, "CodeBars"); }
        public BoYesNoEnum ManageBatchNumbers { get => G<BoYesNoEnum>("ManBtchNum"); set => S(value, "ManBtchNum"); }
        public BoYesNoEnum ManageSerialNumbers { get => G<BoYesNoEnum>("ManSerNum"); set => S(value, "ManSerNum"); }
        public BoYesNoEnum InventoryItem { get => G<BoYesNoEnum>("InvntItem"); set => S(value, "InvntItem"); }
        public string InventoryUOM { get => G<string>("InvntryUom"); set => S(value, "InvntryUom"); }
        public int InventoryUoMEntry { get => G<int>("IUoMEntry"); set => S(value, "IUoMEntry"); }
        public int UoMGroupEntry { get => G<int>("UgpEntry"); set => S(value, "UgpEntry"); }

        public bool GetByKey(string ItemCode) => Load(ItemCode);
    }
}
