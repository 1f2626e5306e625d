/*
 * Builds the serial-number records for a goods-receipt line when the incoming item is flagged as
 * serialized and carries a serialization template attribute list. AddSerializationData checks the
 * serial number, the batch serialization and the batch. It then appends one sub-line holding the
 * template attributes, the serial, its code and the base document entry. GetBaseDocEntry finds
 * that entry from the item's DistNumber. Every check throws before anything is added, so a failure
 * leaves the container unchanged.
 */
using CylaLia.Base;
using System.Web.Mvc;
using CylaLia.Base.Extensions;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System;
using System.Linq;
using System.Net.Http;
using System.Web;
using HttpGetAttribute = System.Web.Http.HttpGetAttribute;
using HttpPostAttribute = System.Web.Http.HttpPostAttribute;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Web.SessionState;
using CylaLia.WebAPI.Model;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        private static void AddSerializationData(WMSConnection conn, WMSSession session, BusinessItem from, SubBusinessItemContainer subItem)
        {
            // Both conditions must hold; otherwise the method returns without touching subItem.
            if (from.Header.Exists(k => k.Name.EqualsICIC("SerializedItem") && (bool)from["SerializedItem"]) && from.Childs.Where(k => k.Id.EqualsICIC("SerializationTemplateAttributeList")).FirstOrDefault() is SubBusinessItem subItemAttributes)
            {
                // A null or empty code stops the receipt with a translated error.
                dynamic SN = GoodsReceipt.Manager.ValidateSerialAndGetCode(conn, from, subItem, from["SerialNumber"]);
                if (string.IsNullOrEmpty(SN))
                { throw new Exception(conn.Translator().Translate("Serial number not found")); }
                var validationResult = CylaLia.Base.Serialization.SerializationDocument.Manager.ValidateBatchSerialization(conn, session, from);
                if (!validationResult.EqualsICIC("OK"))
                    throw new Exception(validationResult);
                // Any result not above zero, such as 0 or -1, is treated as a missing batch.
                var baseDocEntry = GetBaseDocEntry(conn, from);
                if (!(baseDocEntry > 0))
                    throw new Exception(conn.Translator().Translate("Batch not found"));
                if (!string.IsNullOrEmpty(SN))
                {
                    GoodsReceipt.Manager.ValidateSerialAndBatch(conn, from["SerialNumber"], from["DistNumber"]);
                }
                SubBusinessItemContainer subItemSerial = new SubBusinessItemContainer();
                // Only the first property group of the template is read, and only attributes also
                // present in the item header are copied, with the header's values.
                subItemAttributes.Properties[0].Properties.ForEach(prop =>
                {
                    if (from.Header.Exists(k => k.Name.EqualsICIC(prop.Name)))
                        subItemSerial.Properties.Add(new BusinessProperty() { Name = prop.Name, Value = from[prop.Name] });
                });
                // The serial number, its validated code and the resolved batch entry are added on
                // top of the copied attributes.
                subItemSerial["SerialNumber"] = from["SerialNumber"];
                subItemSerial["SN"] = SN;
                subItemSerial["BaseDocEntry"] = baseDocEntry;
                subItem.SubLines.Add(subItemSerial);
                if (!string.IsNullOrEmpty(SN))
                {
                    // A separate SerialNumbers entry carries only the code.
                    var subItemSerialNumbers = new SubBusinessItemContainer();
                    subItemSerialNumbers["SN"] = SN;
                    subItem.SerialNumbers.Add(subItemSerialNumbers);
                }

            }

        }
        /// <summary>
        /// Prefers the open batch for the DistNumber and falls back to any existing batch when the
        /// open lookup returns -1. The dynamic result is converted to int on return.
        /// </summary>
        private static int GetBaseDocEntry(WMSConnection conn, BusinessItem from)
        {
            dynamic batch = GoodsReceipt.Manager.GetExistingOpenBatch(conn, from["DistNumber"]);
            if (batch == -1)
            {
                batch = GoodsReceipt.Manager.GetExistingBatch(conn, from["DistNumber"]);
            }
            return batch;
        }
    }
}
