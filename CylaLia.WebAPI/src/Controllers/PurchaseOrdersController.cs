/*
 * Returns fixed purchase-order data built in memory. Two list actions each yield the same four
 * documents, and a third action answers a numeric id with a constant string.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Collections.Generic;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class PurchaseOrdersController : BaseController
    {
        /// <summary>
        /// Delivery dates are relative to the server clock at call time: 34 days ago, now, in 2
        /// days and in 13 days, so results shift between calls.
        /// </summary>
        public IEnumerable<SAPDocument> Get()
        {
            List<SAPDocument> result = new List<SAPDocument>();
            result.Add(new SAPDocument()
            {
                DocEntry = 1,
                DocNumber = 1,
                DeliveryDate = DateTime.Now.AddDays(-34)
            });
            result.Add(new SAPDocument()
            {
                DocEntry = 2,
                DocNumber = 2,
                DeliveryDate = DateTime.Now
            });
            result.Add(new SAPDocument()
            {
                DocEntry = 3,
                DocNumber = 3,
                DeliveryDate = DateTime.Now.AddDays(2)
            });
            result.Add(new SAPDocument()
            {
                DocEntry = 4,
                DocNumber = 4,
                DeliveryDate = DateTime.Now.AddDays(13)
            });

            return result;
        }

        /// <summary>
        /// The orderId query value is not read; any value yields the same four documents as the
        /// parameterless Get.
        /// </summary>
        [Route("api/purchaseorders/details")]
        public IEnumerable<SAPDocument> Get([FromUri]string orderId)
        {
            List<SAPDocument> result = new List<SAPDocument>();
            result.Add(new SAPDocument()
            {
                DocEntry = 1,
                DocNumber = 1,
                DeliveryDate = DateTime.Now.AddDays(-34)
            });
            result.Add(new SAPDocument()
            {
                DocEntry = 2,
                DocNumber = 2,
                DeliveryDate = DateTime.Now
            });
            result.Add(new SAPDocument()
            {
                DocEntry = 3,
                DocNumber = 3,
                DeliveryDate = DateTime.Now.AddDays(2)
            });
            result.Add(new SAPDocument()
            {
                DocEntry = 4,
                DocNumber = 4,
                DeliveryDate = DateTime.Now.AddDays(13)
            });
            return result;
        }
        /// <summary>
        /// The id is ignored and every call returns the same text.
        /// </summary>
        public string Get(int id)
        {
            return "value";
        }
    }
}
