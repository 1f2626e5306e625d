using System;
using System.IO;
using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.AppDescription;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.UDF;
using CylaLia.Connection;

namespace CylaLia.Tools.UDF
{
    /// The UDF manager's settings (003) of the transaction a table row belongs to: the fields it shows and those shown on the main screen.
    public class UDFManagerModel
    {
        public UDFManagerModel(UDFTypeLoadModel loadModel, string table, string objectCode, int wmsLineNum, WMSConnection conn, object owner, object line)
        {
            var reader = CustomConfigurationManager.GetReader(conn);
            var transaction = UDFConfigReader.Manager.GetUDFTransactionConfigType(table, objectCode);
            this.transaction = transaction;
            this.wmsLineNum = wmsLineNum;
            parentId = (owner as CylaLia.WebAPI.Model.BusinessItem.BusinessItem)?.WorkflowID;
            var noShow = Path.Combine(Path.GetDirectoryName(typeof(UDFManagerModel).Assembly.Location), "UDFDataNoShow", UDFConfigReader.Manager.GetFileUDFNoShow(transaction));
            ColumnsUDFNoShow = File.Exists(noShow) ? File.ReadAllLines(noShow).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToArray() : new string[0];
            SelectedColumnDisplay = Split(reader.ReadValue(UDFConfigReader.Manager.GetConfigKey(transaction)));
            SelectedColumnsShowInMain = Split(reader.ReadValue(UDFConfigReader.Manager.GetUDFTransactionConfigTypeShowInMain(transaction)));
            Enabled = loadModel == UDFTypeLoadModel.ColumnsSelected ? SelectedColumnsShowInMain.Any() : SelectedColumnDisplay.Any();
        }

        public bool Enabled { get; }
        public string[] SelectedColumnDisplay { get; }
        public string[] SelectedColumnsShowInMain { get; }

        /// The UDFs never shown for the transaction (UDFDataNoShow/<transaction>.txt beside the service, one name a line).
        public string[] ColumnsUDFNoShow { get; }

        private readonly string transaction, parentId;
        private readonly int wmsLineNum;

        /// A UDF with an SQL set for the transaction (UDFConfigReader.GetConfigUDFTypeSQL) gets its list from that SQL (route GetSQLValues).
        public void PrepareEditControlWithSQL(HttpRequestMessage request, WMSConnection conn, Item control, string udfName, BusinessProperty property, BusinessProperties values)
        {
            if (string.IsNullOrWhiteSpace(CustomConfigurationManager.GetReader(conn).ReadValue(UDFConfigReader.Manager.GetConfigUDFTypeSQL(transaction, udfName))))
                return;
            control.Specyfic.Databind.Type = "remote";
            control.Specyfic.Databind.Url = $"api/udf/SQLValues/{transaction}/{udfName}/{wmsLineNum}/{parentId}";
        }

        private static string[] Split(string value) => (value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
