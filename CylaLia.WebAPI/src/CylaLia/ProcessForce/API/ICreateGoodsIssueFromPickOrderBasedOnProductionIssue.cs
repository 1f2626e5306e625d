using System;

namespace CylaLia.ProcessForce.API
{
    /// Issues what was picked on a pick order to its manufacturing orders as an ERP goods issue (DoAction: its DocEntry).
    public interface ICreateGoodsIssueFromPickOrderBasedOnProductionIssue : Core.IPFAction
    {
        int PickOrderID { get; set; }
        DateTime DocDate { get; set; }
        DateTime TaxDate { get; set; }
        string DocumentMemo { get; set; }
        string JurnalMemo { get; set; }
        int GeExitSeries { get; set; }
        int JurnalEntrySeries { get; set; }
    }
}
