/*
 * Persists storage-unit actions in the @CT_WMS_OSUA table. Add inserts a row through the General
 * Service CT_WMS_OSUA. The reads select the non-cancelled rows of one transaction ordered by Code,
 * optionally filtered by root unit and optionally summed per group. Cancelling only sets U_Status
 * to C, so the row stays but no read returns it again. The push service relies on the grouping to
 * net the signed quantities of one unit, item and bin into one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.BaseLayer.DI;

namespace CylaLia.WMS.API.Services.SUAction
{
    /// Storage-unit actions kept in @CT_WMS_OSUA; a cancelled action keeps its row with U_Status C.
    public class StorageUnitActionTypeService : IStorageUnitActionTypeService
    {
        /// <summary>
        /// Writes every field of the action as one new row, with null strings stored as empty
        /// strings.
        /// </summary>
        public StorageUnitAction Add(StorageUnitAction a, WMSConnection conn)
        {
            var service = conn.Company.GetCompanyService().GetGeneralService("CT_WMS_OSUA");
            var row = (GeneralData)service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralData);
            // The next Code is the highest plus one, or 1 for an empty table; it is also set on
            // the passed action, which Add returns.
            a.Code = conn.ExecuteScalar<int>("SELECT COALESCE(MAX(\"Code\"), 0) + 1 FROM \"@CT_WMS_OSUA\"");
            row.SetProperty("Code", a.Code);
            row.SetProperty("U_TrnEntry", a.TransactionNum);
            // Stored as the enum's name, which Read turns back through GetValue<SuActionType>.
            row.SetProperty("U_ActionType", a.ActionType.ToString());
            row.SetProperty("U_SUCode", a.SUCode ?? "");
            row.SetProperty("U_RootSU", a.RootSU ?? "");
            row.SetProperty("U_NewSUMaster", a.NewSUMaster ?? "");
            row.SetProperty("U_ItemCode", a.ItemCode ?? "");
            row.SetProperty("U_BatchNum", a.BatchNumber ?? "");
            row.SetProperty("U_SerialNum", a.SerialNumber ?? "");
            row.SetProperty("U_AbsEntry", a.AbsEntry);
            row.SetProperty("U_BinAbs", a.BinAbs);
            row.SetProperty("U_Quantity", a.QuantityBaseUnit);
            row.SetProperty("U_MaxQty", a.MaxQuantityBaseUnit);
            row.SetProperty("U_BaseEntry", a.BaseDocEntry);
            row.SetProperty("U_WhsCode", a.WhsCode ?? "");
            row.SetProperty("U_BaseLine", a.BaseDocLineNum);
            row.SetProperty("U_BaseType", a.BaseDocumentType);
            row.SetProperty("U_PkLine", a.PickAndPackLineNum);
            row.SetProperty("U_SSCC", a.SSCC ?? "");
            // An action left at its default status is stored as O.
            row.SetProperty("U_Status", Status[(int)a.ActionStatus]);
            service.Add(row);
            return a;
        }

        /// <summary>
        /// Index order matches StorageUnitActionStatus: Open O, Done D, Cancelled C.
        /// </summary>
        private static readonly string[] Status = { "O", "D", "C" };

        /// <summary>
        /// Cancelled rows are excluded; the invariant format keeps the number free of culture
        /// separators.
        /// </summary>
        private static IEnumerable<StorageUnitAction> Read(int transactionNum, WMSConnection conn) =>
            conn.ExecuteList(string.Format(CultureInfo.InvariantCulture, "SELECT * FROM \"@CT_WMS_OSUA\" WHERE \"U_TrnEntry\" = {0} AND \"U_Status\" <> 'C' ORDER BY \"Code\"", transactionNum))
                .Select(r => new StorageUnitAction
                {
                    Code = r.GetValue<int>("Code"), TransactionNum = r.GetValue<int>("U_TrnEntry"), ActionType = r.GetValue<SuActionType>("U_ActionType"),
                    SUCode = r.GetValue<string>("U_SUCode"), RootSU = r.GetValue<string>("U_RootSU"), NewSUMaster = r.GetValue<string>("U_NewSUMaster"),
                    ItemCode = r.GetValue<string>("U_ItemCode"), BatchNumber = r.GetValue<string>("U_BatchNum"), SerialNumber = r.GetValue<string>("U_SerialNum"),
                    AbsEntry = r.GetValue<int>("U_AbsEntry"), BinAbs = r.GetValue<int>("U_BinAbs"), QuantityBaseUnit = r.GetValue<double>("U_Quantity"),
                    MaxQuantityBaseUnit = r.GetValue<double>("U_MaxQty"), BaseDocEntry = r.GetValue<int>("U_BaseEntry"),
                    WhsCode = r.GetValue<string>("U_WhsCode"), BaseDocLineNum = r.GetValue<int>("U_BaseLine"), BaseDocumentType = r.GetValue<int>("U_BaseType"),
                    PickAndPackLineNum = r.GetValue<int>("U_PkLine"), SSCC = r.GetValue<string>("U_SSCC"),
                    ActionStatus = (StorageUnitActionStatus)System.Array.IndexOf(Status, r.GetValue<string>("U_Status"))
                });

        /// <summary>
        /// Root codes compare case-insensitively, so root abc matches ABC.
        /// </summary>
        public IEnumerable<StorageUnitAction> GetByTransactionAll(string rootSU, int transactionNum, WMSConnection conn) =>
            Read(transactionNum, conn).Where(a => string.Equals(a.RootSU, rootSU, StringComparison.InvariantCultureIgnoreCase)).ToList();

        /// The actions summed per unit, item, batch/serial, bin and kind of action; sums of zero left out.
        public IEnumerable<StorageUnitAction> GetByTransactionGroupped(int transactionNum, WMSConnection conn) => Group(Read(transactionNum, conn));

        /// <summary>
        /// Same grouping, limited to one root unit by GetByTransactionAll.
        /// </summary>
        public IEnumerable<StorageUnitAction> GetByTransactionGroupped(string rootSU, int transactionNum, WMSConnection conn) => Group(GetByTransactionAll(rootSU, transactionNum, conn));

        /// <summary>
        /// Rows sharing all key fields, including action type and transaction, become one action
        /// with the summed quantity, the highest MaxQuantityBaseUnit, and the Code and SSCC of the
        /// lowest-Code row. Sums of zero are dropped except for creations: PickFromExistingSU +5
        /// and -5 on one unit, item and bin vanish, while a CreateNewSU of 0 stays.
        /// </summary>
        private static IEnumerable<StorageUnitAction> Group(IEnumerable<StorageUnitAction> actions) =>
            actions.GroupBy(a => new { a.SUCode, a.RootSU, a.NewSUMaster, a.ItemCode, a.BatchNumber, a.SerialNumber, a.AbsEntry, a.BinAbs, a.ActionType, a.BaseDocEntry, a.BaseDocLineNum, a.BaseDocumentType, a.PickAndPackLineNum, a.WhsCode, a.TransactionNum })
                .Select(g => new StorageUnitAction
                {
                    Code = g.First().Code, TransactionNum = g.Key.TransactionNum, ActionType = g.Key.ActionType, SUCode = g.Key.SUCode, RootSU = g.Key.RootSU,
                    NewSUMaster = g.Key.NewSUMaster, ItemCode = g.Key.ItemCode, BatchNumber = g.Key.BatchNumber, SerialNumber = g.Key.SerialNumber,
                    AbsEntry = g.Key.AbsEntry, BinAbs = g.Key.BinAbs, BaseDocEntry = g.Key.BaseDocEntry, BaseDocLineNum = g.Key.BaseDocLineNum,
                    BaseDocumentType = g.Key.BaseDocumentType, PickAndPackLineNum = g.Key.PickAndPackLineNum, WhsCode = g.Key.WhsCode, SSCC = g.First().SSCC,
                    QuantityBaseUnit = g.Sum(a => a.QuantityBaseUnit), MaxQuantityBaseUnit = g.Max(a => a.MaxQuantityBaseUnit)
                })
                .Where(a => a.QuantityBaseUnit != 0 || a.ActionType == SuActionType.Create || a.ActionType == SuActionType.CreateNewSU).ToList();

        /// <summary>
        /// Marks the row cancelled rather than deleting it.
        /// </summary>
        public void Cancel(StorageUnitAction action, WMSConnection conn) =>
            conn.ExecuteQuery(string.Format(CultureInfo.InvariantCulture, "UPDATE \"@CT_WMS_OSUA\" SET \"U_Status\" = 'C' WHERE \"Code\" = {0}", action.Code));

        public void CancelMany(IEnumerable<StorageUnitAction> actions, WMSConnection conn)
        {
            // The input is copied before any update, so it is enumerated only once.
            foreach (var a in actions.ToList()) Cancel(a, conn);
        }
    }
}
