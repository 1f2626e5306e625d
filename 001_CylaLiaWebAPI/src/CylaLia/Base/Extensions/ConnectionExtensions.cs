using CylaLia.Base.Managers;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.Extensions
{
    public static class ConnectionExtensions
    {
        /// The translator for the connection's WMS user language (the untranslated one without a connection).
        public static Translator Translator(this WMSConnection conn) =>
            TranslatorFactory.GetTranslator(conn == null ? null : CylaLia.Configuration.WMSConfigurationHelper.Manager.GetUserLanguager(conn.ServerName, conn.DatabaseName, conn.WMSUserName));

        /// Fills the target line's extra fields (ExtraFieldOne/Two) from the transaction's SQL run on the line's values and the item.
        public static void SetManagerExtraFields(this WMSConnection conn, SubBusinessItem line, SubBusinessItem target, string itemCode, TransactionWMS transaction)
        {
            var values = new SubBusinessItemContainer();
            foreach (var p in ((SubBusinessItemContainer)line)?.Properties ?? new BusinessProperties()) values[p.Name] = p.Value;
            values["ItemCode"] = itemCode;
            ExtraFieldConfigReader.LoadExtraFieldsValueToLine(transaction, null, values, conn);
            foreach (var name in new[] { "ExtraFieldOne", "ExtraFieldTwo" })
                if (values.Properties.ContainsKey(name)) target[name] = values[name];
        }
    }
}
