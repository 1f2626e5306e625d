using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Extensions;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.Base.Serialization
{
    /// The serialization details of a received item: the serialization step's values, and the add-on's check of the serial against the batch.
    public class SerializationDocument
    {
        public static SerializationDocument Manager { get; } = new SerializationDocument();

        /// "OK", or the error: the serial number is known to the add-on under another batch of the item.
        public string ValidateBatchSerialization(WMSConnection conn, WMSSession session, BusinessItem item)
        {
            var serial = item.Header.GetValue<string>("SerialNumber");
            if (string.IsNullOrEmpty(serial))
                return "OK";
            var known = SerializationExtensions.Manager.SerializationDataForItem(ServiceLayerConnection.GetSericeLayerConnection(conn, session),
                item.Header.GetValue<string>("ItemCode"), "", new Dictionary<string, string> { ["21"] = serial }).FirstOrDefault();
            var batch = item.Header.GetValue<string>("DistNumber");
            return known == null || string.IsNullOrEmpty(known.U_DistNumber) || known.U_DistNumber == batch ? "OK"
                : string.Format(conn.Translator().Translate("Serial number {0} belongs to batch {1}"), serial, known.U_DistNumber);
        }

        /// Puts the receipt's serialization values (document, item, revision, SSCC, base document) on the serialization step's object.
        public void LoadDetailsLineGoodsReceipt(WMSConnection conn, BusinessItem values, BusinessItem target)
        {
            foreach (var property in values.Header.Where(p => new[] { "DocEntry", "ItemCode", "RevisionCode", "SSCC", "BaseDocumentType", "BaseDocEntry" }.Contains(p.Name)))
                target[property.Name] = property.Value;
        }

        /// The DocEntry of the add-on's storage-unit document (CT_SR_ODSU) of that SSCC, the latest; 0 when none or no add-on.
        public int GetStorageUnitOutDocEntry(WMSConnection conn, string sscc) => !conn.IsSerializationInstalled ? 0
            : conn.ExecuteScalar<int>("SELECT COALESCE(MAX(\"DocEntry\"), 0) FROM \"@CT_SR_ODSU\" WHERE \"U_SSCC\" = @p0", WMSConnection.Args(sscc));
    }
}
