/*
 * Validates items for the serialization document transaction. AddNewItem requires an ItemCode,
 * checks it with the ValidItemCode custom query for this transaction, then fills ItemName and UoM
 * from the item's details. ValidationLoadLine requires ItemCode and Revision and then runs the
 * transaction's checkpoint validations. Each failed check is raised as a plain Exception carrying
 * the message.
 */
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Net.Http;
namespace CylaLia.WebAPI.Tools.SerializationDocument
{
    using System;

    using CylaLia.Base.CheckPointValidation;
    using CylaLia.Base.CustomQuery;
    using CylaLia.Base.Extensions.Http;
    using CylaLia.Connection;
    using CylaLia.Tools.CheckPointValidation.Configuration;
    using CylaLia.Tools.CustomQuery.Configuration;
    using CylaLia.Tools.Documents;
    using CylaLia.WebAPI.Tools.Extensions;

    public class SerializationDocument
    {
        private static SerializationDocument _manager;

        /// <summary>
        /// Created on first access and reused afterwards through this property.
        /// </summary>
        public static SerializationDocument Manager => _manager ?? (_manager = new SerializationDocument());

        public void AddNewItem(HttpRequestMessage request, BusinessItem value)
        {
            var itemCode = value.Header.GetValue<string>("ItemCode");

            if (string.IsNullOrEmpty(itemCode))
            {
                throw new Exception("ItemCode can not be empty");
            }

            WMSConnection conn = request.GetWMSConnection(true);

            // The custom query decides whether the scanned code is acceptable. When it returns
            // false, nothing is written to value.
            if (!CustomQueryManager.Manager.ValidScannerValue(itemCode, conn, request, TransactionWMS.SerializationDocument, QueryTypeEnum.ValidItemCode, value))
            {
                throw new Exception("Incorrect Item Code");
            }
            
            SimpleBusinessItem newitm = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetItemDetails(conn, itemCode);
            // Only these two fields are copied from the item's detail header onto the incoming
            // item.
            value["ItemName"] = newitm.Header["ItemName"];
            value["UoM"] = newitm.Header["UoM"];
        }

        public void ValidationLoadLine(HttpRequestMessage request, BusinessItem value)
        {
            var itemCode = value.Header.GetValue<string>("ItemCode");

            if (string.IsNullOrEmpty(itemCode))
            {
                throw new Exception("ItemCode can not be empty");
            }

            var revision = value.Header.GetValue<string>("Revision");

            if (string.IsNullOrEmpty(revision))
            {
                throw new Exception("Revision can not be empty");
            }

            WMSConnection conn = request.GetWMSConnection(true);

            // Both required fields are checked before the connection is opened, and validation
            // runs with CheckPointTypeEnum.None over the whole item.
            CheckPointValidationManager.Manager.ExecuteValidation(
                conn, //connection used for check point validation
                request,
                TransactionWMS.SerializationDocument,
                CheckPointTypeEnum.None,
                value
                );
        }
        public void LoadDetailsLine(HttpRequestMessage request, BusinessItem value)
        {
        }
    }
}
