using System;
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
            SelectedColumnDisplay = Split(reader.ReadValue(UDFConfigReader.Manager.GetConfigKey(transaction)));
            SelectedColumnsShowInMain = Split(reader.ReadValue(UDFConfigReader.Manager.GetUDFTransactionConfigTypeShowInMain(transaction)));
            Enabled = loadModel == UDFTypeLoadModel.ColumnsSelected ? SelectedColumnsShowInMain.Any() : SelectedColumnDisplay.Any();
        }

        public bool Enabled { get; }
        public string[] SelectedColumnDisplay { get; }
        public string[] SelectedColumnsShowInMain { get; }

        private static string[] Split(string value) => (value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
