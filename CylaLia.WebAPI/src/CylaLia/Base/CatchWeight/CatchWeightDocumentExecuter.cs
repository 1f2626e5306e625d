/*
 * Stores per-box catch weights once a document exists. Each sub line of each catch-weight line
 * becomes one row, in @CT_WMS_CWPB for pick lists or in @CT_WMS_CWDL otherwise. Execute must run
 * right after the document is added, because for documents other than pick lists the key is the
 * company connection's last added object key.
 */
using System;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.Base.CatchWeight
{
    /// Saves the catch weights of a document's catch-weight lines once the document is added (@CT_WMS_CWDL), or the boxes picked for pick list lines (@CT_WMS_CWPB).
    public class CatchWeightDocumentExecuter
    {
        private readonly WMSConnection conn;
        private readonly BusinessItem value;
        private readonly string objType;

        public CatchWeightDocumentExecuter(WMSConnection conn, BusinessItem value, string objType)
        {
            this.conn = conn;
            this.value = value;
            this.objType = objType;
        }

        public void Execute()
        {
            // Pick lists ("156") are tied through each line's PickAbsEntry and PickLineNum
            // instead, so no document key is read.
            string docEntry = objType == "156" ? "" : conn.Company.GetNewObjectKey();
            foreach (var line in value.Childs.SelectMany(c => c.Properties))
            {
                string itemCode = line.GetValue("ItemCode", "");
                // A line counts when it is marked CatchWeightItem, or else when its item is a
                // catch-weight item. Lines with no item code and no mark are skipped.
                if (!line.GetValue("CatchWeightItem", false) && (itemCode == "" || !conn.IsCatchWeightItem(itemCode)))
                    continue;
                foreach (var sub in line.SubLines)
                {
                    // Each row's Code and Name get a new GUID as 32 hex digits. The box code falls
                    // back to the sub line's LineId as text (LineId 3 gives "3"). Otherwise
                    // U_LineNum prefers WMSLineNum over LineNum, and a missing box count is stored
                    // as 1.
                    if (objType == "156")
                        conn.ExecuteNonquery(@"INSERT INTO ""@CT_WMS_CWPB"" (""Code"", ""Name"", ""U_PickEntry"", ""U_PickLine"", ""U_DistNumber"", ""U_BoxCode"", ""U_Quantity"")
                            VALUES (@p0, @p0, @p1, @p2, @p3, @p4, @p5)", WMSConnection.Args(Guid.NewGuid().ToString("N"), line.GetValue<int>("PickAbsEntry"),
                            line.GetValue<int>("PickLineNum"), sub.GetValue("DistNumber", ""), sub.GetValue("BoxCode", sub.GetValue("LineId", 0).ToString()), sub.GetValue<double>("Quantity")));
                    else
                        conn.ExecuteNonquery(@"INSERT INTO ""@CT_WMS_CWDL"" (""Code"", ""Name"", ""U_ObjType"", ""U_DocEntry"", ""U_LineNum"", ""U_ItemCode"", ""U_DistNumber"", ""U_Quantity"", ""U_QuantityCW"")
                            VALUES (@p0, @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", WMSConnection.Args(Guid.NewGuid().ToString("N"), objType, docEntry,
                            line.GetValue("WMSLineNum", line.GetValue("LineNum", 0)), itemCode, sub.GetValue("DistNumber", ""), sub.GetValue<double>("Quantity"), sub.GetValue("QuantityCatchWeight", 1d)));
                }
            }
        }
    }
}
