using System;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.SQL;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.PopUpOptions.Timer
{
    /// The pop-up timer of the manufacturing add-on's pick order and pick receipt: at the check point chosen in the custom configuration
    /// (PFPickOrderPopUpTimerCheckPoint / PFPickReceiptPopUpTimerCheckPoint) its SQL (...PopUpTimerSQL, columns Message and Interval)
    /// gives the message the client shows and the interval it waits, counted from the check point's time.
    public class PopUpTimerManager
    {
        public static PopUpTimerManager Manager { get; } = new PopUpTimerManager();

        /// Puts EnableTimer on bi and, when checkPoint is the configured one, PopUpTimerMessage, PopUpTimerInterval and TimerStartTime
        /// (dTime); the SQL's placeholders come from bi, fromItem and line.
        public void PreparingDataToUseTimer(WMSConnection connection, BusinessItem bi, BusinessItem fromItem = null, SubBusinessItemContainer line = null,
            TransactionWMS transaction = default(TransactionWMS), CheckPointTimerEnum checkPoint = CheckPointTimerEnum.NONE, DateTime dTime = default(DateTime))
        {
            string prefix = transaction == TransactionWMS.PickOrder ? "PFPickOrder"
                : transaction == TransactionWMS.PickReceipt || transaction == TransactionWMS.PFPickReceipt ? "PFPickReceipt" : null;
            if (bi == null || prefix == null) return;
            var config = connection.Config();
            var configured = config.ReadEnumValue<CheckPointTimerEnum>(prefix + "PopUpTimerCheckPoint");
            bi["EnableTimer"] = configured != CheckPointTimerEnum.NONE;
            if (configured == CheckPointTimerEnum.NONE || configured != checkPoint) return;
            var sql = config.ReadValue(prefix + "PopUpTimerSQL");
            if (sql.Trim().Length == 0) return;
            var row = connection.ExecuteMultiFieldQuery(SQLTools.Manager.GetSQLQuery(connection, sql, bi, fromItem, line));
            if (row.Header.Count < 2) return;
            bi["PopUpTimerMessage"] = Convert.ToString((object)row.Header[0].Value);
            bi["PopUpTimerInterval"] = Convert.ToInt32((object)row.Header[1].Value);
            bi["TimerStartTime"] = dTime;
        }
    }
}
