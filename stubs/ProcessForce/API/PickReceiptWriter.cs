// Stand-in for the manufacturing add-on (ProcessForce, not to be had): how it writes a pick receipt (@CT_PF_OPRE) through the ERP stand-in's
// general service: the items to receive (@CT_PF_PRE1), those received with their batch or serial (@CT_PF_PRE2) and their bins (@CT_PF_PRE3).
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.ProcessForce.API.Errors;
using CylaLia.ProcessForce.API.Structures.UDT;
using CylaLia.ProcessForce.API.Structures.UDT.Detail;
using CylaLia.ProcessForce.API.Structures.UDT.Detail.Position;
using SAPbobsCOM;

namespace CylaLia.ProcessForce.API
{
    internal class PickReceiptWriter
    {
        private readonly Company company;

        public PickReceiptWriter(Company company) { this.company = company; }

        private GeneralService Service => company.GetCompanyService().GetGeneralService("CT_PF_OPRE");

        /// The manufacturing order's product goes on the header's pick receipt (a new one when it names none) as an item to receive, with what
        /// the header received of it: each batch, each serial (1 each) or the plain quantity, in their bins. The header's PickReceipt is filled.
        public void Receive(CreatePickReceiptForProductionOrderHeader header)
        {
            var order = Order(header.DocEntry);
            var pick = Open(header.PickReceipt);
            var line = AddRequired(pick, header.DocEntry, order, header.WhsCode);
            double picked = 0;
            foreach (var batch in header.Batches)
                picked += AddPicked(pick, line, (string)order["U_ItemCode"], batch.Quantity, "U_BnDistNumber", batch.DistNumber, batch.Positions);
            foreach (var serial in header.Serials)
                picked += AddPicked(pick, line, (string)order["U_ItemCode"], 1, "U_SnDistNumber", serial.DistNumber, serial.Positions);
            if (header.Batches.Count == 0 && header.Serials.Count == 0 && header.Quantity > 0)
                picked += AddPicked(pick, line, (string)order["U_ItemCode"], header.Quantity, null, null, header.Positions);
            line.SetProperty("U_PickedQty", picked);
            Save(pick, header.PickReceipt);
        }

        /// One new pick receipt for the products of the manufacturing orders the pick order's material lines (@CT_PF_POR1) were picked for.
        public void ReceivePickOrder(CreatePickReceiptForPickListHeader pickList)
        {
            var orders = Rows(@"SELECT DISTINCT ""U_BaseEntry"" FROM ""@CT_PF_POR1"" WHERE ""DocEntry"" = @doc AND ""U_BaseEntry"" IS NOT NULL ORDER BY ""U_BaseEntry""",
                ("doc", pickList.DocEntry));
            if (orders.Count == 0)
                throw new ProcessException(ErrorType.NotFound, -2028, $"Pick order {pickList.DocEntry} has no manufacturing orders");
            var pick = Open(pickList.PickReceipt);
            foreach (var row in orders)
            {
                int docEntry = Convert.ToInt32(row["U_BaseEntry"]);
                AddRequired(pick, docEntry, Order(docEntry), null);
            }
            Save(pick, pickList.PickReceipt);
        }

        /// The manufacturing order (@CT_PF_OMOR), which must be there and not closed.
        private Dictionary<string, object> Order(int docEntry)
        {
            var order = Rows(@"SELECT ""U_Status"", ""U_ItemCode"", ""U_Warehouse"", ""U_PlannedQty"" FROM ""@CT_PF_OMOR"" WHERE ""DocEntry"" = @doc", ("doc", docEntry)).FirstOrDefault();
            if (order == null)
                throw new ProcessException(ErrorType.NotFound, -2028, $"Manufacturing order {docEntry} not found");
            if ((order["U_Status"] as string) == "C")
                throw new ProcessException(ErrorType.Validation, -5002, $"Manufacturing order {docEntry} is closed");
            return order;
        }

        private GeneralData Open(PickReceiptReference reference)
        {
            if (reference.DocEntry <= 0)
                return (GeneralData)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralData);
            var key = (GeneralDataParams)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralDataParams);
            key.SetProperty("DocEntry", reference.DocEntry);
            try
            {
                return Service.GetByParams(key);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                throw new ProcessException(ErrorType.NotFound, -2028, $"Pick receipt {reference.DocEntry} not found");
            }
        }

        private static GeneralData AddRequired(GeneralData pick, int docEntry, Dictionary<string, object> order, string whsCode)
        {
            var line = NewLine(pick.Child("CT_PF_PRE1"));
            line.SetProperty("U_BaseEntry", docEntry);
            line.SetProperty("U_ItemCode", order["U_ItemCode"]);
            line.SetProperty("U_WhsCode", string.IsNullOrEmpty(whsCode) ? order["U_Warehouse"] : whsCode);
            line.SetProperty("U_PlannedQty", Convert.ToDouble(order["U_PlannedQty"] ?? 0d));
            return line;
        }

        /// A received line for the item line (its batch or serial in distField), with a bin line per position; its quantity.
        private static double AddPicked(GeneralData pick, GeneralData required, string itemCode, double quantity, string distField, string distNumber, List<BinPosition> positions)
        {
            var picked = NewLine(pick.Child("CT_PF_PRE2"));
            picked.SetProperty("U_ReqItmLn", required.GetProperty("U_LineNum"));
            picked.SetProperty("U_ItemCode", itemCode);
            picked.SetProperty("U_Quantity", quantity);
            picked.SetProperty("U_Receipted", "N");
            if (distField != null)
                picked.SetProperty(distField, distNumber);
            foreach (var position in positions)
            {
                var bin = NewLine(pick.Child("CT_PF_PRE3"));
                bin.SetProperty("U_BinAbsEntry", position.BinAbsEntry);
                bin.SetProperty("U_SnAndBnLine", picked.GetProperty("U_LineNum"));
                bin.SetProperty("U_Quantity", position.Quantity);
            }
            return quantity;
        }

        /// A new last line, numbered (and keyed) after the others.
        private static GeneralData NewLine(GeneralDataCollection lines)
        {
            var existing = Enumerable.Range(0, lines.Count).Select(i => lines.Item(i)).ToList();
            int Max(string name) => existing.Select(l => Convert.ToInt32(l.GetProperty(name) ?? 0)).DefaultIfEmpty(0).Max();
            int lineNum = Max("U_LineNum") + 1, lineId = Max("LineId") + 1;
            var line = lines.Add();
            line.SetProperty("LineId", lineId);
            line.SetProperty("U_LineNum", lineNum);
            return line;
        }

        private void Save(GeneralData pick, PickReceiptReference reference)
        {
            if (reference.DocEntry <= 0)
                reference.DocEntry = Convert.ToInt32(Service.Add(pick).GetProperty("DocEntry"));
            else
                Service.Update(pick);
            reference.No = Convert.ToInt32(Rows(@"SELECT ""DocNum"" FROM ""@CT_PF_OPRE"" WHERE ""DocEntry"" = @doc", ("doc", reference.DocEntry))[0]["DocNum"]);
        }

        private List<Dictionary<string, object>> Rows(string sql, params (string Name, object Value)[] args)
        {
            var rs = (Recordset)company.GetBusinessObject(BoObjectTypes.BoRecordset);
            rs.DoQuery(sql, args.ToDictionary(a => a.Name, a => a.Value));
            var rows = new List<Dictionary<string, object>>();
            for (; !rs.EoF; rs.MoveNext())
                rows.Add(Enumerable.Range(0, rs.Fields.Count).ToDictionary(i => rs.Fields.Item(i).Name, i => (object)rs.Fields.Item(i).Value));
            return rows;
        }
    }
}
