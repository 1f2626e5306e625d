// The project's layer over the ERP's DI API: Items, passed through to SAPbobsCOM.Items.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface Items : BusinessObject
    {
        string ItemCode { get; set; }
        string ItemName { get; set; }
        string BarCode { get; set; }
        BoYesNoEnum ManageBatchNumbers { get; set; }
        BoYesNoEnum ManageSerialNumbers { get; set; }
        BoYesNoEnum InventoryItem { get; set; }
        string InventoryUOM { get; set; }
        int InventoryUoMEntry { get; set; }
        int UoMGroupEntry { get; set; }
        bool GetByKey(string ItemCode);
    }
}
