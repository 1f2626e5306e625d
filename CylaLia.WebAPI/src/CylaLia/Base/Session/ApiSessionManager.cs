using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model;

namespace CylaLia.Base.Session
{
    /// What a document API request works with: the company connection, its SU, the API settings and the user's texts.
    public class ApiSessionManager
    {
        private readonly Translator translator;

        public ApiSessionManager(WMSConnection company, ICustomConfigReaderDB configuration, Translator translator)
        {
            Company = company;
            Configuration = new ApiConfiguration(configuration);
            EnableBarcodeScanning = configuration.ReadBoolValue(nameof(EnableBarcodeScanning), false);
            this.translator = translator;
        }

        public WMSConnection Company { get; }
        public ApiConfiguration Configuration { get; }
        /// The session's own storage unit: none, transfers name theirs.
        public string SUCode { get; set; }
        /// The company is an SAP Business One database (no other ERP here).
        public bool IsSAP => true;
        public bool EnableBarcodeScanning { get; }
        public ExceptionExportType ExportExceptionType => ExceptionExportType.Message;

        public string Localize(string text) => translator.Translate(text);

        /// The given SU code, else the configured default SU.
        public string SUCodeOrDefault(string suCode) => string.IsNullOrEmpty(suCode) ? Configuration.DefaultSU : suCode;
    }
}
