using System;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.Managers
{
    /// The document signature (header "DocSignature": the signature image file the client saved): a transaction whose
    /// custom configuration key "SignatureRequired_" + transaction is on refuses a document without one.
    public class SignatureDocumentManager
    {
        public static SignatureDocumentManager Manager { get; } = new SignatureDocumentManager();

        /// Puts the transaction's signature setting on the document a workflow is bound to (SignatureRequired).
        public void LoadDocumentManagerSettings(WMSConnection conn, BusinessItem value)
        {
            if (value.Header.Any(p => p.Name.Equals("TransactionWMS", StringComparison.InvariantCultureIgnoreCase)))
                value["SignatureRequired"] = CustomConfigurationManager.GetReader(conn).ReadBoolValue("SignatureRequired_" + (TransactionWMS)value.GetValue<int>("TransactionWMS"));
        }

        public void CheckRequiredSignature(WMSConnection conn, BusinessItem value)
        {
            if (!value.Header.Any(p => p.Name.Equals("TransactionWMS", StringComparison.InvariantCultureIgnoreCase)))
                return;
            var transaction = (TransactionWMS)value.GetValue<int>("TransactionWMS");
            if (!CustomConfigurationManager.GetReader(conn).ReadBoolValue("SignatureRequired_" + transaction))
                return;
            var file = value.Header.Any(p => p.Name.Equals("DocSignature", StringComparison.InvariantCultureIgnoreCase)) ? value["DocSignature"]?.ToString().Trim('"') : null;
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
                throw new Exception(conn.Translator().Translate("Document signature is required"));
        }
    }
}
