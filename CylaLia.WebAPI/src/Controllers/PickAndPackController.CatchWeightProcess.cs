/*
 * For lines whose manage type is "B" or "BN", runs the catch-weight document executer with code
 * "156" on a copy of the line that keeps only sub-lines not flagged InDB. If the company then
 * reports an error, any open transaction is rolled back and an exception is thrown.
 */
#region using
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using CylaLia.Tools;
using System.Net.Http;
using System.Web.Http;
using Tools = CylaLia.Tools;
using CylaLia.BaseLayer.DI;
using CylaLia.WMS.API;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.CatchWeight;
#endregion
namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        #region local methods
        private void CatchWeightProcess(WMSConnection conn, BusinessItem bi, double quantityDelta, string manageType, SubBusinessItemContainer line, string distNumber)
        {
            // Calls that get the same lock object for their request run one at a time.
            lock (LockObject(Request))
            {
                if (manageType.Equals("B") || manageType.Equals("BN"))
                {
                    BusinessItem catchWeightBatchBi = new BusinessItem();
                    catchWeightBatchBi.Childs.Add(new SubBusinessItem());
                    var conditionLocal = (SubBusinessItemContainer)line.Clone();
                    // Sub-lines already flagged InDB are dropped, so only the rest reach the
                    // executer.
                    conditionLocal.SubLines.RemoveAll(k => k["InDB"]);
                    catchWeightBatchBi.Childs[0].Properties.Add(conditionLocal);
                    catchWeightBatchBi["TransactionWMS"] = TransactionWMS.PickOid;
                    CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, catchWeightBatchBi, "156").Execute();
                    var errCode = conn.Company.GetLastErrorCode();
                    // A non-zero code rolls back an open transaction before throwing, so earlier
                    // work in it is not committed.
                    if (errCode != 0)
                    {
                        if (conn.InTransaction)
                            conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                        throw new Exception("Error when updating pick: " + conn.Company.GetLastErrorCode() + " - " + conn.Company.GetLastErrorDescription());
                    }
                }
            }
        }
        #endregion
    }

}
