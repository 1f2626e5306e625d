/*
 * Carries a document's entry key, number and delivery date.
 */
using System;
namespace CylaLia.WebAPI.Model
{
    public class SAPDocument
    {
        public int DocEntry { get; set; }
        public int DocNumber { get; set; }
        public DateTime DeliveryDate { get; set; }
    }
}
