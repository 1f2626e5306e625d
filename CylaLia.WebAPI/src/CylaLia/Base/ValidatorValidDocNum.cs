using System.Collections.Generic;
using CylaLia.Connection;

namespace CylaLia.Base
{
    /// A document of the object type exists, open and not cancelled: the one with the number, or without a number the last one.
    public class ValidatorValidDocNum : Validator
    {
        /// The header tables of the document object types.
        private static readonly Dictionary<string, string> Tables = new Dictionary<string, string>
        {
            { "18", "OPCH" }, { "19", "ORPC" }, { "20", "OPDN" }, { "21", "ORPD" }, { "22", "OPOR" }
        };

        private readonly string objType, docNum;

        public ValidatorValidDocNum(string licenseInfo, string objType, WMSConnection connection, AdvancedSettings settings, string docNum = null) : base(licenseInfo, connection, settings)
        {
            this.objType = objType;
            this.docNum = docNum;
        }

        public override ResponseData Validate()
        {
            if (!Tables.TryGetValue(objType ?? "", out var table)) return Failed(1, "ErrInvalidDocType");
            string where = docNum == null ? "" : " WHERE \"DocNum\" = @p0";
            var row = Connection.ExecuteMultiFieldQuery($"SELECT \"DocStatus\", \"CANCELED\" FROM \"{table}\"{where} ORDER BY \"DocNum\" DESC",
                docNum == null ? new Dictionary<string, object>() : WMSConnection.Args(int.TryParse(docNum, out int n) ? n : -1));
            if (row.Header.Count == 0) return Failed(2, "ErrInvalidDocNum");
            if (row.GetValue<string>("DocStatus") != "O" || row.GetValue<string>("CANCELED") == "Y") return Failed(3, "ErrDocNumClosed");
            return Passed();
        }
    }
}
