using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Connection.Queries
{
    /// Storage unit (licence plate) contents: one row a unit's item, batch or serial (SubLineId its content line); a unit without content
    /// gives one row without item.
    public class LicensePlateQuery : RowQuery<LicensePlateQuery>
    {
        public LicensePlateQuery(WMSConnection connection) : base(connection)
        {
        }

        protected override string Sql =>
            "SELECT H.\"U_Code\" AS \"SUCode\", H.\"U_Status\" AS \"Status\", L.\"U_ItemCode\" AS \"ItemCode\", COALESCE(L.\"U_DistNumber\", '') AS \"DistNumber\", " +
            "L.\"U_Quantity\" AS \"Quantity\", L.\"U_Quantity\" AS \"OnHandQty\", H.\"U_WhsCode\" AS \"WhsCode\", COALESCE(H.\"U_BinAbs\", 0) AS \"BinAbsEntry\", " +
            "H.\"U_BinCode\" AS \"BinCode\", L.\"LineId\" AS \"SubLineId\", H.\"U_CardCode\" AS \"CardCode\" " +
            "FROM \"@CT_WMS_OSTU\" H LEFT JOIN \"@CT_WMS_STU1\" L ON L.\"Code\" = H.\"Code\" AND COALESCE(L.\"U_ItemType\", 'IT') <> 'SU'";

        protected override string Order => "Q.\"SUCode\", Q.\"SubLineId\"";

        /// The unit of that code.
        public LicensePlateQuery ByTransAbs(string suCode) => Where("UPPER(Q.\"SUCode\") = UPPER({0})", suCode ?? "");

        public LicensePlateQuery ByVendorCode(string cardCode) => WhereEqual("CardCode", cardCode);

        /// Units in the warehouses of the branch (none: no condition).
        public LicensePlateQuery ByBranchId(int bplId) => bplId <= 0 ? this : Where("Q.\"WhsCode\" IN (SELECT \"WhsCode\" FROM \"OWHS\" WHERE \"BPLid\" = {0})", bplId);

        /// Narrows to the units a document registered (ByTransactionType, ByTransactionDocEntry).
        public LicensePlateQuery WithTransaction(System.Action<LicensePlateQuery> filter) => WithFilter(filter);

        /// Units a document of that object type registered (null: no condition).
        public LicensePlateQuery ByTransactionType(int? objType) => objType == null ? this :
            Where("EXISTS (SELECT 1 FROM \"@CT_WMS_OIRG\" R INNER JOIN \"@CT_WMS_IRG1\" RL ON RL.\"Code\" = R.\"Code\" WHERE RL.\"U_LplCode\" = Q.\"SUCode\" AND R.\"U_TrgDocType\" = {0})", objType.Value);

        /// Units the document with that DocEntry registered (null: no condition).
        public LicensePlateQuery ByTransactionDocEntry(int? docEntry) => docEntry == null ? this :
            Where("EXISTS (SELECT 1 FROM \"@CT_WMS_OIRG\" R INNER JOIN \"@CT_WMS_IRG1\" RL ON RL.\"Code\" = R.\"Code\" WHERE RL.\"U_LplCode\" = Q.\"SUCode\" AND R.\"U_TrgDocEnt\" = {0})", docEntry.Value);

        /// The rows as licence plate rows (typed header values).
        public new List<LicensePlateRow> FindBusinessItems(params string[] properties) => base.FindBusinessItems(properties).Select(r => new LicensePlateRow(r)).ToList();

        public new LicensePlateRow FindBusinessItem() => FindBusinessItems().FirstOrDefault();
    }

    /// One storage unit content row, its values typed.
    public class LicensePlateRow
    {
        private readonly SubBusinessItemContainer line;

        public LicensePlateRow(SubBusinessItemContainer line)
        {
            this.line = line;
            Header = BusinessHeader.From(line.Properties);
        }

        public BusinessHeader Header { get; }

        public BusinessValue this[string name] => Header[name];

        public SimpleBusinessItem ToSUCode(decimal quantity) => new SubBusinessItemContainer { Properties = Header }.ToSUCode(quantity);

        public string SU_AlreadyUsedIfNotReturn() => new SubBusinessItemContainer { Properties = Header }.SU_AlreadyUsedIfNotReturn();
    }
}
