// Stand-in for the manufacturing add-on (ProcessForce, not to be had): the work the WMS asks of it, done on the company database
// through the ERP stand-in (its tables @CT_PF_* sit beside the ERP's).
using System;
using System.Collections.Generic;
using System.Linq;
using SAPbobsCOM;

namespace CylaLia.ProcessForce.AddOn
{
    public class ProcessForceAddOn
    {
        private readonly Company company;

        public ProcessForceAddOn(Company company) { this.company = company; }

        /// Gives every batch the document brought in (its inventory log OITL/ITL1) its additional batch details (@CT_PF_OABT), once per batch.
        public void GenerateAdditionalBatchDetails(int docEntry, int objectType) => Run(
            "INSERT INTO \"@CT_PF_OABT\" (\"DocEntry\", \"Code\", \"U_ItemCode\", \"U_DistNumber\") " +
            "SELECT N.\"Next\" + ROW_NUMBER() OVER (ORDER BY B.\"AbsEntry\"), CAST(N.\"Next\" + ROW_NUMBER() OVER (ORDER BY B.\"AbsEntry\") AS VARCHAR(50)), B.\"ItemCode\", B.\"DistNumber\" " +
            "FROM \"OBTN\" B CROSS JOIN (SELECT COALESCE(MAX(\"DocEntry\"), 0) AS \"Next\" FROM \"@CT_PF_OABT\") N " +
            "WHERE B.\"AbsEntry\" IN (SELECT I.\"MdAbsEntry\" FROM \"OITL\" L INNER JOIN \"ITL1\" I ON I.\"LogEntry\" = L.\"LogEntry\" WHERE L.\"DocEntry\" = @doc AND L.\"DocType\" = @type AND L.\"DocQty\" > 0) " +
            "AND NOT EXISTS (SELECT 1 FROM \"@CT_PF_OABT\" A WHERE A.\"U_ItemCode\" = B.\"ItemCode\" AND A.\"U_DistNumber\" = B.\"DistNumber\")",
            new Dictionary<string, object> { ["doc"] = docEntry, ["type"] = objectType });

        /// The item's next serial number: its code and the next free sequence, e.g. "ITEM-0003".
        public string GenerateSerial(string itemCode, string classification, out string id, out string error)
        {
            var rs = Run("SELECT COUNT(*) FROM \"OSRN\" WHERE \"ItemCode\" = @item", new Dictionary<string, object> { ["item"] = itemCode });
            id = itemCode + "-" + (System.Convert.ToInt32(rs.Fields.Item(0).Value) + 1).ToString("0000");
            error = "";
            return id;
        }

        /// Issues what the pick order's material lines (@CT_PF_POR1) have picked as one goods issue to its manufacturing orders: a line per picked
        /// batch/serial line (@CT_PF_POR2, bins @CT_PF_POR3), or the picked quantity where the material has none; the material lines get it as
        /// issued and no longer as picked, and the picked lines are cleared. False when the ERP refuses the goods issue (its error stays on the
        /// company); docEntry 0 when nothing was picked.
        public bool IssuePickOrder(int pickOrder, int series, DateTime docDate, DateTime taxDate, string memo, string journalMemo, out int docEntry)
        {
            docEntry = 0;
            var service = company.GetCompanyService().GetGeneralService("CT_PF_OPOR");
            var key = (GeneralDataParams)service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralDataParams);
            key.SetProperty("DocEntry", pickOrder);
            var pick = service.GetByParams(key);
            GeneralDataCollection required = pick.Child("CT_PF_POR1"), picked = pick.Child("CT_PF_POR2"), bins = pick.Child("CT_PF_POR3");
            double Num(GeneralData d, string name) => Convert.ToDouble(d.GetProperty(name) ?? 0d);
            int Int(GeneralData d, string name) => Convert.ToInt32(d.GetProperty(name) ?? 0);
            string Text(GeneralData d, string name) => Convert.ToString(d.GetProperty(name));
            IEnumerable<GeneralData> Rows(GeneralDataCollection c) => Enumerable.Range(0, c.Count).Select(i => c.Item(i));
            var materials = Rows(required).Where(r => Num(r, "U_PickedQty") > 0).ToList();
            if (materials.Count == 0)
                return true;
            var issue = (Documents)company.GetBusinessObject(BoObjectTypes.oInventoryGenExit);
            issue.Series = series;
            issue.DocDate = docDate;
            issue.TaxDate = taxDate;
            issue.Comments = memo;
            issue.JournalMemo = journalMemo;
            int addedLines = 0;
            foreach (var material in materials)
            {
                var lines = Rows(picked).Where(p => Int(p, "U_ReqItmLn") == Int(material, "U_LineNum") && Num(p, "U_Quantity") > 0).ToList();
                foreach (var p in lines.Count > 0 ? lines : new List<GeneralData> { null })
                {
                    if (addedLines++ > 0) issue.Lines.Add();
                    issue.Lines.ItemCode = Text(material, "U_ItemCode");
                    issue.Lines.Quantity = p == null ? Num(material, "U_PickedQty") : Num(p, "U_Quantity");
                    issue.Lines.WarehouseCode = Text(material, "U_SrcWhsCode");
                    if (!string.IsNullOrEmpty(Text(material, "U_AccCode")))
                        issue.Lines.AccountCode = Text(material, "U_AccCode");
                    issue.Lines.UserFields.Fields.Item("U_PickOrderLineNum").Value = Int(material, "U_LineNum");
                    if (p == null)
                        continue;
                    if (!string.IsNullOrEmpty(Text(p, "U_BnDistNumber")))
                    {
                        issue.Lines.BatchNumbers.BatchNumber = Text(p, "U_BnDistNumber");
                        issue.Lines.BatchNumbers.Quantity = Num(p, "U_Quantity");
                    }
                    else if (!string.IsNullOrEmpty(Text(p, "U_SnDistNumber")))
                    {
                        issue.Lines.SerialNumbers.InternalSerialNumber = Text(p, "U_SnDistNumber");
                        issue.Lines.SerialNumbers.Quantity = 1;
                    }
                    int addedBins = 0;
                    foreach (var bin in Rows(bins).Where(x => Int(x, "U_SnAndBnLine") == Int(p, "U_LineNum") && Int(x, "U_BinAbsEntry") > 0))
                    {
                        if (addedBins++ > 0) issue.Lines.BinAllocations.Add();
                        issue.Lines.BinAllocations.BinAbsEntry = Int(bin, "U_BinAbsEntry");
                        issue.Lines.BinAllocations.Quantity = Num(bin, "U_Quantity");
                        issue.Lines.BinAllocations.SerialAndBatchNumbersBaseLine = 0;
                    }
                }
                material.SetProperty("U_IssuedQty", Num(material, "U_IssuedQty") + Num(material, "U_PickedQty"));
                material.SetProperty("U_PickedQty", 0d);
            }
            if (issue.Add() != 0)
                return false;
            docEntry = int.Parse(company.GetNewObjectKey());
            for (int i = bins.Count - 1; i >= 0; i--)
                bins.Remove(i);
            for (int i = picked.Count - 1; i >= 0; i--)
                picked.Remove(i);
            service.Update(pick);
            return true;
        }

        private Recordset Run(string sql, IDictionary<string, object> parameters)
        {
            var rs = (Recordset)company.GetBusinessObject(BoObjectTypes.BoRecordset);
            rs.DoQuery(sql, parameters);
            return rs;
        }
    }
}
