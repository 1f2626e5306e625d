/*
 * Sends label print requests for warehouse documents to a label-printing web service. The main
 * constructor reads configuration through the connection, pings the service, maps the document
 * name to a type code, and loads the event rows that decide whether printing after add or on
 * change is enabled. The print methods send requests only while the connection test passed
 * (StatusConnect) and, for add-printing, StatusAdd is set. The label rows come from one of two
 * places: a query text stored per transaction type, or raw BusinessProperties supplied by the
 * caller. Each request goes through PrintingItemLabel, which runs the client call on a Task and
 * logs any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using CylaLia.LabelPrinting.WebApiClient;
using CylaLia.LabelPrinting.WebApiData;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;
using NLog;
using CylaLia.Base.CustomConfig;
using System.Net.Http;
using System.Linq;
using CylaLia.WebAPI.Model.Printer.Interface;
using CylaLia.BaseLayer.DI;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Core2.DI.Database;
using System.Threading.Tasks;
using System.IO;

namespace CylaLia.WebAPI.Model.Printer
{
    public partial class Printer : Interface.IPrinter
    {
        //Pole
        //Write is private because return value get is which set is false and setting inside class
        public bool IncludedPrinterWMS { get; private set; }
        /// <summary>
        /// Set by SetStatusPrinter from the event rows, or forced by PrintAfterAddDoc when
        /// dontConsiderSettings is true and the connection test passed; nothing in this class
        /// resets it to false.
        /// </summary>
        public bool StatusAdd { get; private set; }
        public bool StatusChange { get; private set; }
        public bool StatusSend { get; private set; }
        public PrintingClient _printingClient { get; set; }
        private string PrinterName { get; set; }
        /// <summary>
        /// Rows holding U_WMS of the event-trigger table for this document type; SetStatusPrinter
        /// reads them, so they must be loaded before it runs.
        /// </summary>
        private List<SimpleBusinessItem> listRowsEventTrigerForWMS;

        //private
        private bool StatusConnect { get; set; }
        /// <summary>
        /// Sent as the requester argument of every print request.
        /// </summary>
        private string Requester = "WMS";
        private string WebAdressCTLabel { get; set; }
        /// <summary>
        /// Static, so all instances share one logger; it is assigned only in the connection
        /// constructor, and the constructor taking an IUserPrinter leaves it as it is.
        /// </summary>
        private static Logger _log { get; set; }
        private string DocumentType { get; set; }
        private IUserPrinter UserPrinter { get; set; }
        private WMSConnection _WMSConnection { get; set; }

        /// <summary>
        /// Only sets the type code and user; StatusConnect stays false and no client is created, so
        /// the print methods return without sending anything. A null documentType throws in
        /// SetValueDocumentType.
        /// </summary>
        public Printer(string documentType,IUserPrinter userPrinter)
        {
            SetValueDocumentType(documentType);
            this.UserPrinter = userPrinter;
        }
        public Printer(string documentType, WMSConnection conn, string printerName = "", bool considerPrinterSettings = false, BusinessProperties rawValues = null)
        {
            // Stored before the configuration check so GetTemplates and PrintValues still have
            // them when printing is disabled or the service is unreachable.
            GivenDocumentType = documentType;
            RawValues = rawValues;
            try
            {
                _log = LogManager.GetLogger("CylaLia WMS Server");
                _WMSConnection = conn;
                var reader = CustomConfigurationManager.GetReader(conn);
                // Both keys must be non-empty; otherwise the constructor does no setup and logs
                // nothing, and StatusConnect stays false.
                if (!string.IsNullOrEmpty(reader.ReadValue("CommonCheckWebAdressCTLabel")) && !string.IsNullOrEmpty(reader.ReadValue("CommonWebAdressCTLabel")))
                {
                    IncludedPrinterWMS = reader.ReadBoolValue("CommonCheckWebAdressCTLabel");
                    WebAdressCTLabel = reader.ReadValue("CommonWebAdressCTLabel");
                    // The short-circuit means the service is pinged only when the check flag is
                    // on; a successful ping also sets StatusConnect to true.
                    if (IncludedPrinterWMS && TestConnectCTLabel(WebAdressCTLabel))
                    {
                        SetValueDocumentType(documentType);
                        #region [-Selecting in CT-Printing should be trigger event-]
                        // U_WMS should be Add or OnChange to trigger an event print
                        int records;
                        // Needs DocumentType already mapped, so SetValueDocumentType must run
                        // first.
                        listRowsEventTrigerForWMS = _WMSConnection.ExecuteList(String.Format("SELECT \"U_WMS\" FROM \"@CT_LP_ETRG\" WHERE \"U_ObjectType\" = '{0}'", Convert.ToString(this.DocumentType)), out records);
                        #endregion

                        // considerPrinterSettings is passed as printAlways: true turns on both add
                        // and change printing without reading the event rows.
                        SetStatusPrinter(considerPrinterSettings);
                        // UserPrinter must exist before SetPrinterName, which may read its printer
                        // name.
                        this.UserPrinter = new UserPrinter(_WMSConnection);
                        _printingClient = new PrintingClient(WebAdressCTLabel);
                        SetPrinterName(printerName);
                    }
                    // Reached when the check flag is off or the ping failed; both cases leave
                    // StatusConnect false.
                    if (!StatusConnect)
                    {
                        _log.Error("Printer Messsage log - " + "Printer is not available.");
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Printer Messsage log || Printer Class contructor - " + e.Message);
                // Rethrows with the same message and the original exception as the inner one.
                throw new Exception(e.Message, e);
            }
        }
        /// A printer of a given data type, with the raw values its caller has for the labels.
        public Printer(string documentType, WMSConnection conn, string printerName, bool printAlways, PrinterDataType dataType, BusinessProperties rawValues = null)
            : this(documentType, conn, printerName, printAlways, rawValues)
        {
            // Set only after the chained constructor has finished successfully.
            DataType = dataType;
        }

        public PrinterDataType DataType { get; private set; }
        public BusinessProperties RawValues { get; private set; }
        private string GivenDocumentType { get; set; }
        private string Template { get; set; }

        public void SetTemplate(string template) => Template = template;
        public void SetRawValues(BusinessProperties rawValues) => RawValues = rawValues;

        /// The printing templates of the document type (@CT_LP_TMPL), as FldValue/Descr rows.
        public List<SimpleBusinessItem> GetTemplates()
        {
            // Maps lazily for printers built without the mapping step; a null GivenDocumentType
            // becomes "" so the mapping does not throw.
            if (DocumentType == null) SetValueDocumentType(GivenDocumentType ?? "");
            // When the name has no mapping, DocumentType stays null and the raw given name is used
            // as the object type.
            return _WMSConnection.ExecuteList("SELECT \"Code\" AS \"FldValue\", \"Name\" AS \"Descr\" FROM \"@CT_LP_TMPL\" WHERE \"U_ObjectType\" = @p0 ORDER BY \"Code\"",
                WMSConnection.Args(DocumentType ?? GivenDocumentType), out int _);
        }

        /// Prints the labels of the document (or of the key text) the given number of times, also when the settings don't print after adding;
        /// with raw values set, those values are the label instead of the rows of the print query.
        public void PrintAfterAddDoc(int docEntry, string itemInfoCode, int numberOfCopies, bool dontConsiderSettings = false)
        {
            // The forced StatusAdd applies only if the connection test passed, so an unreachable
            // service still prints nothing.
            if (dontConsiderSettings && StatusConnect) StatusAdd = true;
            // Each copy is a full run: three copies run the print query three times, or send the
            // raw values three times.
            for (int i = 0; i < numberOfCopies; i++)
                if (RawValues != null) PrintValues(RawValues, docEntry);
                else PrintAfterAddDoc(docEntry, itemInfoCode);
        }

        /// <summary>
        /// Passes an empty key text, so docEntry is the query parameter when it is non-zero.
        /// </summary>
        public void PrintAfterAddDoc(int docEntry, int numberOfCopies, bool dontConsiderSettings) => PrintAfterAddDoc(docEntry, "", numberOfCopies, dontConsiderSettings);

        /// Prints the values of the business item's header (its DocEntry is the document key).
        public void PrintAfterAddDoc(BusinessItem.BusinessItem businessItem, WMSConnection conn, string documentType, string printerName) =>
            PrintValues(businessItem.Header, businessItem.Header.GetValue<int>("DocEntry", 0));

        /// One print request of the given values when printing after adding is on: the reserved names fill the request, the others go as parameters.
        private void PrintValues(BusinessProperties values, int docKey)
        {
            // Without this check, PrintingItemLabel would still return a completed task, but only
            // after the parameters had been built for nothing.
            if (!StatusConnect || !StatusAdd) return;
            // Reserved names are dropped and null values skipped; the type name comes from the
            // runtime value, so 1.5 becomes ParameterType "Double" and ParameterValue "1.5",
            // formatted with the invariant culture.
            var parameters = values.Where(v => IsExtraFields(v.Name) && v.Value != null)
                .Select(v => new DictionaryKeyValue { ParameterKey = v.Name, ParameterType = ((object)v.Value).GetType().Name, ParameterValue = Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture) }).ToList();
            // Dates are sent as DateTime(1,1,1). The mapped code is passed as the transaction type
            // and the given name as the document type. Wait blocks until the request finishes, and
            // client errors are logged inside the task.
            PrintingItemLabel(values.GetValue<string>("ItemCode", ""), values.GetValue<double>("Quantity", 0), values.GetValue<string>("DistNumber", ""), "", new DateTime(1, 1, 1), new DateTime(1, 1, 1),
                values.GetValue<double>("Weight", 0), values.GetValue<string>("UoM", ""), values.GetValue<string>("CardCode", ""), parameters, docKey, values.GetValue<int>("DocumentSubKey", 0),
                values.GetValue<string>("Header", ""), DocumentType, GivenDocumentType).Wait();
        }

        /// <summary>
        /// Sends two otherwise identical requests whose header argument is "N" and then "Y"; they
        /// run one after the other on a single Task.
        /// </summary>
        public Task PrintingItemLabel(string itemCode, double quantity, string distNumber, string supplierBatch, DateTime expiryDate,DateTime vendorMnfDate, double weight, string UoM, string cardCode)
        {
            // When not connected, returns an already completed task so callers can always await or
            // wait on the result.
            if (StatusConnect)
            {
                return Task.Run(() =>
                {
                    try
                    {
                        _printingClient.InsertARequest(UserPrinter.CompanyName, PrinterName, DocumentType, Requester, UserPrinter.EmployeeId, UserPrinter.UserId, "", 0, 0, cardCode, distNumber, "N", itemCode, quantity, UoM, weight, "", "C");
                        _printingClient.InsertARequest(UserPrinter.CompanyName, PrinterName, DocumentType, Requester, UserPrinter.EmployeeId, UserPrinter.UserId, "", 0, 0, cardCode, distNumber, "Y", itemCode, quantity, UoM, weight, "", "C");
                    }
                    catch (Exception e)
                    {
                        _log.Error("Printer Messsage log || PrinterItemLabel - " + e.Message);
                    }
                });
            }
            return Task.FromResult(0);
        }
        /// <summary>
        /// Sends one request carrying the extra parameters; this is the path both PrintValues and
        /// the query-driven PrintAfterAddDoc use.
        /// </summary>
        public Task PrintingItemLabel(string itemCode, double quantity, string distNumber, string supplierBatch, DateTime expiryDate, DateTime vendorMnfDate, double weight, string UoM, string cardCode, List<DictionaryKeyValue> lista, int docKey, int subDocKey, string header, string transactionType, string documentType)
        {
            if (StatusConnect)
            {
                // The printer name is copied before the task starts, because the query loop may
                // call SetPrinterName for the next row while this request is still pending.
                string printerName = PrinterName;
                return Task.Run(() =>
                {
                    try
                    {
                        // Appends to the caller's list inside the task; a null, empty or "None"
                        // template adds no Template parameter.
                        if (!string.IsNullOrEmpty(Template) && Template != "None") lista.Add(new DictionaryKeyValue { ParameterKey = "Template", ParameterType = "String", ParameterValue = Template });
                        _printingClient.InsertARequest(UserPrinter.CompanyName, printerName, DocumentType, Requester, UserPrinter.EmployeeId, UserPrinter.UserId, documentType, docKey, subDocKey, cardCode, distNumber, header, itemCode, quantity, UoM, weight, "", "C", lista);
                    }
                    catch (Exception e)
                    {
                        _log.Error("Printer Messsage log || PrinterItemLabel - " + e.Message);
                    }
                });
            }
            return Task.FromResult(0);
        }
        /// <summary>
        /// Runs the add-query stored for the mapped transaction type, then sends one label request
        /// per result row and waits for all of them; errors, including missing columns, are logged
        /// and not thrown.
        /// </summary>
        public void PrintAfterAddDoc(int docKey, string docKeyString = "")
        {
            try
            {
                if (StatusConnect && StatusAdd)
                {
                    string query = _WMSConnection.ExecuteScalar<string>(string.Format("SELECT \"U_AddQuery\" FROM \"@CT_LP_RQRY\" WHERE \"U_TransactionType\" = N'{0}' ", DocumentType));
                    if (!string.IsNullOrEmpty(query))
                    {
                        QueryManager _query = new QueryManager();
                        _query.CommandText = query;
                        // A non-zero docKey is used only when no key text is given; for example
                        // docKey 0 with "" passes the empty text as the parameter.
                        if (docKey != 0 && string.IsNullOrEmpty(docKeyString))
                        {
                            _query.AddParameter("list_of_cols_val_tab_del", docKey);
                        }
                        else
                        {
                            _query.AddParameter("list_of_cols_val_tab_del", docKeyString);
                        }

                        // Built once from the column metadata; every column that is not reserved
                        // becomes a parameter in every row.
                        List<Tuple<string, Type>> extraFields = new List<Tuple<string, Type>>();
                        List<Task> list_task = new List<Task>();

                        // These stay at DateTime(1,1,1) for every row; the query does not supply
                        // them.
                        DateTime vendorManufacturingDate = new DateTime(1, 1, 1);
                        DateTime expireDate = new DateTime(1, 1, 1);
                        using (CTRecordset Dataset = _query.Execute(_WMSConnection.Token))
                        {
                            for (int i = 0; i < Dataset.Fields.Count; i++)
                            {
                                if (IsExtraFields(Dataset.Fields.Item(i).Name))
                                {
                                    extraFields.Add(new Tuple<string, Type>(Dataset.Fields.Item(i).Name, GetTypeByColumn(Dataset.Fields.Item(i).Type)));
                                }
                            }

                            for (int i = 0; i < Dataset.RecordCount; i++)
                            {
                                // The configuration is read again for each row; when enabled, the
                                // row's Printer column sets the printer, except when its value is
                                // the literal text "Printer".
                                if (CustomConfigurationManager.GetReader(_WMSConnection).ReadBoolValue("CommonGetPrinterNameFromSQLQueryInCTLabelTransaction"))
                                {
                                    string printerName_ = Dataset.Fields.Item("Printer").Value;
                                    if (!printerName_.Equals("Printer"))
                                    {
                                        SetPrinterName(printerName_);
                                    }
                                }

                                List<DictionaryKeyValue> ConfirmActivity_Param = new List<DictionaryKeyValue>();

                                foreach (var item in extraFields)
                                {
                                    // The type name comes from GetTypeByColumn, and the value is
                                    // the field's ToString, so it follows the current culture.
                                    var _item = new DictionaryKeyValue()
                                    {
                                        ParameterKey = item.Item1,
                                        ParameterType = item.Item2.Name,
                                        ParameterValue = Dataset.Fields.Item(item.Item1).Value.ToString()
                                    };
                                    
                                    ConfirmActivity_Param.Add(_item);
                                }
                                // The query must return every one of these columns; a missing one
                                // fails the row and ends the run through the outer catch.
                                string itemCode = Dataset.Fields.Item("ItemCode").Value;
                                double quantity = Dataset.Fields.Item("Quantity").Value;
                                string distNumber = Dataset.Fields.Item("DistNumber").Value;
                                double Weight = Dataset.Fields.Item("Weight").Value;
                                string UoM = Dataset.Fields.Item("UoM").Value;
                                int DocumentSubKey = Dataset.Fields.Item("DocumentSubKey").Value;
                                string Header = Dataset.Fields.Item("Header").Value;
                                string TransactionType = Dataset.Fields.Item("TransactionType").Value;
                                // This local hides the DocumentType property for the rest of the
                                // loop; it is passed as the documentType argument, while the
                                // request's transaction type is still the property.
                                string DocumentType = Dataset.Fields.Item("DocumentType").Value;
                                string CardCode = Dataset.Fields.Item("CardCode").Value;

                                foreach(var item in ConfirmActivity_Param)
                                {
                                    _log.Trace(item.ParameterValue + " - " + item.ParameterKey);
                                }

                                // Rows are sent in parallel, each on its own task, and are
                                // collected so they can be awaited together.
                                var pr =  PrintingItemLabel(itemCode, quantity, distNumber, "", vendorManufacturingDate, expireDate, Weight, UoM, CardCode, ConfirmActivity_Param, docKey, DocumentSubKey, Header, TransactionType, DocumentType);
                                list_task.Add(pr);

                                // Advances the cursor; without it, every iteration would read the
                                // first row again.
                                Dataset.MoveNext();
                            }
                        }
                        // Runs after the recordset is disposed, which is fine because each task
                        // uses values already copied out of its row.
                        Task.WaitAll(list_task.ToArray());
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e,e.Message);
            }
        }

        #region [-Private Method-]
        /// <summary>
        /// Used only for ParameterType names: integer gives "Int32", date "DateTime", float
        /// "Double", and any other field type "String".
        /// </summary>
        private Type GetTypeByColumn(BoFieldTypes typ)
        {
            switch (typ)
            {
                case BoFieldTypes.ft_Integer:
                    return typeof(int);
                case BoFieldTypes.ft_Date:
                    return typeof(System.DateTime);
                case BoFieldTypes.ft_Float:
                    return typeof(double);
            }
            return typeof(string);
        }
        private bool IsExtraFields(string colname)
        {
            // Case-insensitive: "itemcode" counts as reserved, while a column such as "LotColor"
            // becomes an extra parameter.
            return !(new string[] { "CompanyDatabase", "Printer", "TransactionType", "Requester", "EmpID", "UserSign", "DocumentType", "DocumentKey", "DocumentSubKey", "ItemCode", "Weight", "DistNumber", "CardCode", "Header", "Quantity", "UoM" }).Contains(colname, StringComparer.InvariantCultureIgnoreCase);

        }
        /// <summary>
        /// Pings the service's status endpoint. It is the only place StatusConnect becomes true.
        /// </summary>
        private bool TestConnectCTLabel(string _webAdressCTLabel)
        {
            try
            {
                // A new HttpClient is created on each call, and the blocking .Result makes the
                // constructor wait for the reply.
                HttpClient httpClient = new HttpClient();

                if (Uri.TryCreate(_webAdressCTLabel, UriKind.Absolute, out Uri uri))
                {
                    httpClient.BaseAddress = uri;
                    //0 is a random value for request id. Does not matter.
                    HttpResponseMessage response = httpClient.GetAsync("api/LabelPrint/CheckRequestStatus?requestID=" + 0).Result;
                    // A non-success status throws here; the catch turns that into false without
                    // logging.
                    response.EnsureSuccessStatusCode();
                    StatusConnect = true;
                    return true;
                }
                // Only a malformed or relative address is logged; failures of the request itself
                // are not.
                _log.Error("Printer Messsage log || Test Connect failed  - " + "Check is WebAdress incorrect");
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Flags are only ever switched on here. With printAlways false, the rows are scanned and
        /// values other than Add or OnChange are ignored, matched case-insensitively.
        /// </summary>
        private void SetStatusPrinter(bool printAlways = false)
        {
            #region [Set value StatusAdd and StatusChange for check Add and Change]
            // U_WMS should be Add or OnChange to trigger an event print
            if (printAlways)
            {
                StatusAdd = true;
                StatusChange = true;
                return;
            }
            // Throws if the event rows were never loaded, which is why the constructor loads them
            // first.
            foreach (SimpleBusinessItem row in listRowsEventTrigerForWMS)
            {
                if (row.Header["U_WMS"].ToString().Equals("Add", StringComparison.InvariantCultureIgnoreCase))
                {
                    StatusAdd = true;
                    continue;
                }
                if (row.Header["U_WMS"].ToString().Equals("OnChange", StringComparison.InvariantCultureIgnoreCase))
                {
                    StatusChange = true;
                    continue;
                }
            }
            #endregion
        }
        /// <summary>
        /// When the configuration flag is on, the user's stored printer name replaces the given
        /// one, including names that come from query rows; UserPrinter must already be set.
        /// </summary>
        private void SetPrinterName(string printerName)
        {
            if (CustomConfigurationManager.GetReader(_WMSConnection).ReadBoolValue("CommonPrinterNameForUserSettingsInSAP"))
            {
                PrinterName = UserPrinter.PrinterNameInSAP;
                return;
            }
            PrinterName = printerName;
        }
        /// <summary>
        /// Maps a document name to the code stored in DocumentType, comparing case-insensitively;
        /// the first match wins and returns.
        /// </summary>
        private void SetValueDocumentType(string documentType)
        {
            #region documentType
            if (documentType.Equals("GoodsReceiptPO", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "20";
                return;
            }

            if (documentType.Equals("GoodsReceipt", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "59";
                return;
            }

            if (documentType.Equals("StorageUnit", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_WMS_OSTU";
                return;
            }

            if (documentType.Equals("SUItem", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_WMS_STU1";
                return;
            }

            if (documentType.Equals("Item", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "WMS_Item";
                return;
            }

            if (documentType.Equals("Delivery", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "15";
                return;
            }

            if (documentType.Equals("GoodsIssue", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "60";
                return;
            }

            if(documentType.Equals("StockTransfer", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "67";
                return;
            }

            if(documentType.Equals("AdditonalBatchDetails", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_PF_ADDITONALBATCH";
                return;
            }

            if (documentType.Equals("PickOrder", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_PF_PICKORDER";
                return;
            }

            if (documentType.Equals("PickReceiptLine", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_PF_PICKRECEIPT";
                return;
            }


            if (documentType.Equals("BatchSerialInfoSAP", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_WMS_BATCHSERIALINFOSAP";
                return;
            }

            if (documentType.Equals("SerialInfoSAP", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_WMS_SERIALINFOSAP";
                return;
            }

            if (documentType.Equals("SAPProductionReceipt", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_WMS_SAPPRODUCTIONRECEIPT";
                return;
            }

            if (documentType.Equals("ItemInfoDetails", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_WMS_ITEMINFODETAILS";
                return;
            }

            if (documentType.Equals("Draft", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "112";
                return;
            }

            if(documentType.Equals("SerializationDocStorageUnit", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "CT_SR_ODSU";
                return;
            }

            if (documentType.Equals("Return", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "16";
                return;
            }

            if (documentType.Equals("ReturnPO", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "21";
                return;
            }

            if (documentType.Equals("InventoryTransferRequest", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "1250000001";
                return;
            }

            if(documentType.Equals("PickAndPack", StringComparison.InvariantCultureIgnoreCase))
            {
                DocumentType = "156";
                // An unknown name matches no branch and leaves DocumentType unchanged, which is
                // null if nothing mapped it before.
                return;
            }
            #endregion
        }
        #endregion

    }
}
