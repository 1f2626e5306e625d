/*
 * Wraps the add-on's pick order issue as an action: the properties set before DoAction become the
 * arguments of ProcessForceAddOn.IssuePickOrder.
 */
using System;
using CylaLia.ProcessForce.AddOn;

namespace CylaLia.ProcessForce.API.Actions.CreateGoodsIssueFromPickOrderBasedOnProductionIssue
{
    /// The add-on's action: the pick order's picked lines issued as a goods issue (the add-on does it: stubs/ProcessForce).
    public class CreateGoodsIssueFromPickOrderBasedOnProductionIssueAction : ICreateGoodsIssueFromPickOrderBasedOnProductionIssue
    {
        private readonly ProcessForceAddOn addOn;

        public CreateGoodsIssueFromPickOrderBasedOnProductionIssueAction(ProcessForceAddOn addOn)
        {
            this.addOn = addOn;
        }

        /// <summary>
        /// The pick order whose picked lines are issued.
        /// </summary>
        public int PickOrderID { get; set; }
        public DateTime DocDate { get; set; }
        public DateTime TaxDate { get; set; }
        public string DocumentMemo { get; set; }
        public string JurnalMemo { get; set; }
        public int GeExitSeries { get; set; }
        public int JurnalEntrySeries { get; set; }

        public bool DoAction(out object newDocEntry)
        {
            // GeExitSeries goes in as the series; newDocEntry gets the boxed docEntry whatever the
            // result, and the add-on's success flag is returned as is.
            bool ok = addOn.IssuePickOrder(PickOrderID, GeExitSeries, DocDate, TaxDate, DocumentMemo, JurnalMemo, out int docEntry);
            newDocEntry = docEntry;
            return ok;
        }
    }
}
