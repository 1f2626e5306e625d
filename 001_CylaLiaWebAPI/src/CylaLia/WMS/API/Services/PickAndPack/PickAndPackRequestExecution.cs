using System;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Adds a quantity (negative: takes it back) to the picked quantity of a pick list line through the DI API.
    public class PickAndPackRequestExecution
    {
        private readonly WMSConnection conn;
        private readonly bool allowOverPick;
        private readonly int pickListAbsEntry, pickEntry;
        private readonly double quantity;

        public PickAndPackRequestExecution(WMSConnection conn, bool allowOverPick, int pickListAbsEntry, int pickEntry, double quantity)
        {
            this.conn = conn;
            this.allowOverPick = allowOverPick;
            this.pickListAbsEntry = pickListAbsEntry;
            this.pickEntry = pickEntry;
            this.quantity = quantity;
        }

        /// The picked quantity may not fall below 0, nor pass the released quantity unless over-picking is allowed ("QuantityTooLarge").
        public void Execute()
        {
            PickLists pickList = conn.Company.GetBusinessObject(BoObjectTypes.oPickLists);
            if (!pickList.GetByKey(pickListAbsEntry)) throw new ApplicationException(conn.Company.GetLastErrorDescription());
            int i = 0;
            for (; i < pickList.Lines.Count; i++)
            {
                pickList.Lines.SetCurrentLine(i);
                if (pickList.Lines.LineNumber == pickEntry) break;
            }
            if (i == pickList.Lines.Count) throw new ApplicationException("PickEntryNotFound");
            double picked = pickList.Lines.PickedQuantity + quantity;
            if (picked < 0 || (!allowOverPick && picked > pickList.Lines.ReleasedQuantity)) throw new ApplicationException("QuantityTooLarge");
            pickList.Lines.PickedQuantity = picked;
            if (pickList.Update() != 0) throw new ApplicationException(conn.Company.GetLastErrorDescription());
        }
    }
}
