/*
 * Builds, changes and posts stock transfer drafts through the ERP's DI objects and a few direct
 * queries. Scan entry points resolve the scanned code to an item, either by item code or bar code
 * or through a batch or serial table, and then funnel into AddScan. AddScan loads or creates the
 * draft, appends a line with the static AddLine and stores it with Save. The BusinessItem entry
 * points set the header from the item and append its lines the same way. The results of Add,
 * Update, Close and SaveDraftToDocument go through Check, which raises the ERP's last error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Session;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core;
using CylaLia.Tools.CustomConfig;
using CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json.Linq;

namespace CylaLia.WebAPI.Tools
{
    /// The stock transfer document of InventoryTransfersController's convention routes: a transfer draft (ODRF, object 67) that scans and lines
    /// are added to, which is updated, closed, reopened and posted; or a stock transfer (OWTR/WTR1) posted at once through TransferFacade.
    /// Scan values: [0] the draft's DocEntry (0: a new draft), [1] the scanned code, [2] quantity, [3] from warehouse, [4] to warehouse.
    public class StockTransferBusinessLogic
    {
        /// <summary>
        /// Every query and DI object comes from this connection, so after SetMyCompany later calls
        /// work on the new one.
        /// </summary>
        private WMSConnection company;

        public StockTransferBusinessLogic(WMSConnection company) => this.company = company;

        public void SetMyCompany(WMSConnection myCompany) => company = myCompany;

        /// An item scanned by its code or bar code; answers the draft's DocEntry.
        public int AddItemToStockTransfer(dynamic[] values)
        {
            // Matching either column lets a bar code scan find its item; no row gives null, which
            // becomes the exception.
            string itemCode = company.ExecuteScalar<string>("SELECT \"ItemCode\" FROM \"OITM\" WHERE \"ItemCode\" = @p0 OR \"CodeBars\" = @p0", WMSConnection.Args(Value<string>(values, 1)))
                ?? throw new CoreException("Unknown item: " + Value<string>(values, 1));
            // Plain items carry no batch or serial; AddScan rejects a quantity from slot 2 of zero
            // or less.
            return AddScan(values, itemCode, Value<double>(values, 2), null, null);
        }

        /// A serial number (one piece of its item).
        public int AddSerialNumberToStockTransfer(dynamic[] values, ICustomConfigReaderDB whsConfig, ApiSessionManager api) =>
            AddScan(values, DistItem("OSRN", values), 1, null, Value<string>(values, 1));

        /// A batch with the scanned quantity.
        public int AddBatchToStockTransfer(dynamic[] values, ApiSessionManager api) =>
            AddScan(values, DistItem("OBTN", values), Value<double>(values, 2), Value<string>(values, 1), null);

        /// A storage unit: each content row of the unit (@CT_WMS_STU1) from the unit's warehouse to the target warehouse.
        public int AddSingleUnitToStockTransfer(dynamic[] values)
        {
            string code = Value<string>(values, 1);
            // Rows whose item type is SU are left out, so only the unit's item content is moved.
            var rows = company.ExecuteList("SELECT H.\"U_WhsCode\", L.\"U_ItemCode\", L.\"U_Quantity\", L.\"U_ManageType\", L.\"U_DistNumber\" FROM \"@CT_WMS_OSTU\" H JOIN \"@CT_WMS_STU1\" L ON L.\"Code\" = H.\"Code\" WHERE H.\"U_Code\" = @p0 AND L.\"U_ItemType\" <> 'SU'",
                WMSConnection.Args(code), out int count);
            if (count == 0)
                throw new CoreException("Unknown storage unit: " + code);
            int docEntry = Value<int>(values, 0);
            foreach (var row in rows)
            {
                // Rebuilds the scan for each row with the row's quantity and the unit's warehouse
                // as source; slot 4 of the rebuilt array carries the original target warehouse
                // forward to later rows.
                values = new dynamic[] { docEntry, code, row.GetValue<double>("U_Quantity"), row.GetValue<string>("U_WhsCode"), Value<string>(values, 4) };
                string dist = row.GetValue<string>("U_DistNumber"), manage = row.GetValue<string>("U_ManageType");
                // ManageType "B" passes the number as a batch, "S" as a serial, anything else adds
                // a plain line. Feeding the answered DocEntry back means that a scan with DocEntry
                // 0 and three rows yields one new draft with three lines.
                docEntry = AddScan(values, row.GetValue<string>("U_ItemCode"), row.GetValue<double>("U_Quantity"), manage == "B" ? dist : null, manage == "S" ? dist : null);
            }
            return docEntry;
        }

        /// The item's lines added to its draft (a new draft of its header when it has no DocEntry); answers the draft's DocEntry.
        public int AddLine(BusinessItem bi)
        {
            var draft = Draft(bi.GetValue<int>("DocEntry"));
            // The header is set only on a new draft, so adding lines to an existing draft leaves
            // its header as it is.
            if (draft.DocEntry == 0)
                SetHeader(draft, bi);
            foreach (var line in bi.Lines)
                AddLine(draft, line.GetValue<string>("ItemCode"), line.GetValue<double>("Quantity"), line.GetValue<string>("FromWarehouseCode"), line.GetValue<string>("WarehouseCode"), line.GetValue<string>("UoMCode"));
            return Save(draft);
        }

        /// Posts the item as a stock transfer; answers its DocEntry.
        public int Add(BusinessItem bi)
        {
            if (bi.Lines.Count == 0)
                throw new CoreException("The stock transfer has no lines");
            // Rows are added only after Prepare and AddHeaderData, and DocEntry is read after
            // RecordSAPDocument.
            var facade = new TransferFacade();
            facade.Prepare(company);
            var date = bi.GetValue<DateTime>("DocDate");
            // A missing DocDate reads as default(DateTime) and falls back to today.
            facade.AddHeaderData(bi.GetValue<string>("CardCode"), date == default(DateTime) ? DateTime.Today : date, bi.GetValue<string>("JournalMemo"), "0");
            foreach (var line in bi.Lines)
                facade.AddRow("", 0, 0, Or(line.GetValue<string>("FromWarehouseCode"), bi.GetValue<string>("FromWarehouse")), "", Or(line.GetValue<string>("WarehouseCode"), bi.GetValue<string>("ToWarehouse")),
                    line.GetValue<string>("ItemCode"), 0, null, null, line.GetValue<string>("UoMCode"), line.GetValue<double>("Quantity"), null, null, null, null, null, null, "");
            facade.RecordSAPDocument();
            return facade.DocEntry;
        }

        /// The draft (bi's DocEntry) takes the item's header and lines.
        public int Update(BusinessItem bi)
        {
            // With mustExist the draft has to be found, but a closed draft is accepted here.
            var draft = Draft(bi.GetValue<int>("DocEntry"), true);
            SetHeader(draft, bi);
            var lines = draft.Lines;
            // Deletes from the top until one line is left and it has no item code, so bi's lines
            // replace the old ones instead of joining them.
            while (lines.Count > 1 || !string.IsNullOrEmpty(lines.ItemCode))
            {
                lines.SetCurrentLine(0);
                lines.Delete();
            }
            foreach (var line in bi.Lines)
                AddLine(draft, line.GetValue<string>("ItemCode"), line.GetValue<double>("Quantity"), line.GetValue<string>("FromWarehouseCode"), line.GetValue<string>("WarehouseCode"), line.GetValue<string>("UoMCode"));
            return Save(draft);
        }

        /// The item saved as a new draft, for another to post; answers its DocEntry.
        public int Author(BusinessItem bi)
        {
            // A DocEntry of 0 makes AddLine create a new draft even when bi named an existing one.
            bi.SetValue("DocEntry", 0);
            return AddLine(bi);
        }

        /// Posts the draft as the stock transfer; answers the transfer's DocEntry.
        public int SendPostedDocument(int docEntry)
        {
            var draft = (Documents)company.Company.GetBusinessObject(BoObjectTypes.oDrafts);
            if (!draft.GetByKey(docEntry) || draft.DocumentStatus == BoStatus.bost_Close)
                throw new CoreException("No open stock transfer draft " + docEntry);
            // After SaveDraftToDocument the new object key is that of the posted document, not of
            // the draft.
            Check(draft.SaveDraftToDocument());
            return int.Parse(company.Company.GetNewObjectKey());
        }

        public bool CloseDocument(int docEntry)
        {
            // Draft with mustExist also finds a closed draft, so Close is reached for it too.
            Check(Draft(docEntry, true).Close());
            return true;
        }

        public bool ReopenDocument(int docEntry)
        {
            // Called so that an unknown DocEntry throws before either status update runs.
            Draft(docEntry, true);
            company.ExecuteNonquery("UPDATE \"ODRF\" SET \"DocStatus\" = 'O' WHERE \"DocEntry\" = @p0", WMSConnection.Args(docEntry));
            company.ExecuteNonquery("UPDATE \"DRF1\" SET \"LineStatus\" = 'O' WHERE \"DocEntry\" = @p0", WMSConnection.Args(docEntry));
            return true;
        }

        /// <summary>
        /// An empty string counts as missing as well as null.
        /// </summary>
        private static string Or(string value, string otherwise) => string.IsNullOrEmpty(value) ? otherwise : value;

        /// <summary>
        /// Converting through JToken accepts a value of either shape, such as "5" or 5, for an int.
        /// A missing slot or null gives default(T), so an array of length 2 reads as quantity 0,
        /// which AddScan rejects.
        /// </summary>
        private static T Value<T>(dynamic[] values, int index) =>
            values.Length > index && values[index] != null ? ((JToken)JToken.FromObject(values[index])).ToObject<T>() : default(T);

        /// <summary>
        /// Callers pass OSRN for serials and OBTN for batches; the number comes from slot 1.
        /// </summary>
        private string DistItem(string table, dynamic[] values) =>
            company.ExecuteScalar<string>("SELECT \"ItemCode\" FROM \"" + table + "\" WHERE \"DistNumber\" = @p0", WMSConnection.Args(Value<string>(values, 1)))
            ?? throw new CoreException("Unknown batch/serial number: " + Value<string>(values, 1));

        private int AddScan(dynamic[] values, string itemCode, double quantity, string batch, string serial)
        {
            if (quantity <= 0)
                throw new CoreException("Quantity must be greater than 0");
            var draft = Draft(Value<int>(values, 0));
            // Only a new draft takes its header warehouses from slots 3 and 4; an existing draft
            // keeps its own.
            if (draft.DocEntry == 0)
            {
                draft.FromWarehouse = Value<string>(values, 3);
                draft.ToWarehouse = Value<string>(values, 4);
            }
            // A null unit code leaves the line's unit as it is.
            var line = AddLine(draft, itemCode, quantity, Value<string>(values, 3), Value<string>(values, 4), null);
            if (batch != null)
            {
                line.BatchNumbers.BatchNumber = batch;
                line.BatchNumbers.Quantity = quantity;
            }
            if (serial != null)
            {
                // A serial always counts as one piece, whatever the line quantity.
                line.SerialNumbers.InternalSerialNumber = serial;
                line.SerialNumbers.Quantity = 1;
            }
            return Save(draft);
        }

        /// The open draft of that DocEntry, or a new one for 0.
        private StockTransfer Draft(int docEntry, bool mustExist = false)
        {
            var draft = (StockTransfer)company.Company.GetBusinessObject(BoObjectTypes.oStockTransferDraft);
            // DocEntry 0 without mustExist gives a new unsaved object without a lookup. A positive
            // DocEntry has to be found and open. With mustExist the draft only has to be found.
            if ((docEntry > 0 || mustExist) && (!draft.GetByKey(docEntry) || draft.DocumentStatus == BoStatus.bost_Close && !mustExist))
                throw new CoreException("No open stock transfer draft " + docEntry);
            return draft;
        }

        private static void SetHeader(StockTransfer draft, BusinessItem bi)
        {
            // Header fields are overwritten even with null; DocDate only when one is given.
            draft.CardCode = bi.GetValue<string>("CardCode");
            draft.FromWarehouse = bi.GetValue<string>("FromWarehouse");
            draft.ToWarehouse = bi.GetValue<string>("ToWarehouse");
            draft.Comments = bi.GetValue<string>("Comments");
            if (bi.GetValue<DateTime>("DocDate") != default(DateTime))
                draft.DocDate = bi.GetValue<DateTime>("DocDate");
        }

        /// A line at the end of the draft's lines (its lines end on an empty one).
        private static StockTransfer_Lines AddLine(StockTransfer draft, string itemCode, double quantity, string fromWhs, string toWhs, string uomCode)
        {
            var line = draft.Lines;
            // A new draft has Count 1 with an empty line, which gets filled. After that the last
            // line has an item code, so Add appends a second line.
            line.SetCurrentLine(line.Count - 1);
            if (!string.IsNullOrEmpty(line.ItemCode))
                line.Add();
            line.ItemCode = itemCode;
            line.Quantity = quantity;
            // An empty line warehouse falls back to the draft header's warehouse.
            line.FromWarehouseCode = Or(fromWhs, draft.FromWarehouse);
            line.WarehouseCode = Or(toWhs, draft.ToWarehouse);
            if (!string.IsNullOrEmpty(uomCode))
                line.UoMCode = uomCode;
            return line;
        }

        private int Save(StockTransfer draft)
        {
            // A positive DocEntry means the draft was loaded and is updated; otherwise it is added
            // and its key read back.
            if (draft.DocEntry > 0)
            {
                Check(draft.Update());
                return draft.DocEntry;
            }
            Check(draft.Add());
            return int.Parse(company.Company.GetNewObjectKey());
        }

        private void Check(int result)
        {
            // Any result other than 0 is treated as a failure.
            if (result != 0)
                throw new CoreException(company.Company.GetLastErrorDescription());
        }
    }
}
