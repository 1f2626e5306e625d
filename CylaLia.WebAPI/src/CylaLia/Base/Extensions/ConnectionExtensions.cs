using System.Linq;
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

        /// Adds one row of a master-data UDO from a model: its UdoCode property names the table ("@" + UdoCode); Code and Name
        /// go to those columns, each other property to U_<name>; the values as parameters.
        public static void SaveMasterDataUdo(this WMSConnection conn, object model)
        {
            var props = model.GetType().GetProperties().Where(p => p.CanRead && p.Name != "UdoCode").ToList();
            var columns = props.Select(p => p.Name == "Code" || p.Name == "Name" ? p.Name : "U_" + p.Name);
            var args = props.Select((p, i) => new { i, v = p.GetValue(model) }).ToDictionary(a => "p" + a.i, a => a.v);
            conn.ExecuteNonquery($"INSERT INTO \"@{model.GetType().GetProperty("UdoCode").GetValue(model)}\" ({string.Join(", ", columns.Select(c => "\"" + c + "\""))}) "
                + $"VALUES ({string.Join(", ", args.Keys.Select(k => "@" + k))})", args);
        }
    }
}
