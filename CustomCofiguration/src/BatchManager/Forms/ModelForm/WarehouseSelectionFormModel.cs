using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.BatchManager;
using CylaLia.Connection;
using CylaLia.Tools.Documents;

namespace CustomCofiguration.BatchManager.Forms.ModelForm
{
    /// <summary>Warehouses of the company and the ones the batch queue uses for one transaction.</summary>
    public class WarehouseSelectionFormModel
    {
        private readonly BatchManagerModel _model;
        public TransactionWMS Transaction { get; }
        public List<KeyValuePair<string, string>> Warehouses { get; }

        public WarehouseSelectionFormModel(WMSConnection conn, TransactionWMS transaction, BatchManagerModel model)
        {
            _model = model;
            Transaction = transaction;
            Warehouses = conn.ExecuteList("SELECT \"WhsCode\", \"WhsName\" FROM \"OWHS\" ORDER BY \"WhsCode\"", out int count)
                .Select(w => new KeyValuePair<string, string>(w.Header["WhsCode"], w.Header["WhsName"])).ToList();
        }

        public List<string> SelectedWarehouses => _model.GetWarehouses(Transaction);

        public void Save(List<string> whsCodes)
        {
            _model.SetWarehouses(Transaction, whsCodes);
            _model.Save();
        }
    }
}
