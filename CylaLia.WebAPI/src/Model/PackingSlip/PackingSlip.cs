/*
 * Plain data classes that nest a packing slip into headers and each header into items, with both
 * lists starting empty so callers can add entries without null checks.
 */
using System;
using System.Collections.Generic;

namespace CylaLia.WebAPI.Model.PackingSlip
{
    public class PackingSlip
    {
        public List<PackingSlipHeader> Headers { get; set; } = new List<PackingSlipHeader>();
    }
    
    public class PackingSlipHeader
    {
        public int Number { get; set; }
        public string Type { get; set; }
        public string U_CTSUCode { get; set; }
        public string U_CTSUParent { get; set; }
        public List<PackingSlipItem> Items { get; set; } = new List<PackingSlipItem>();
        
    }

    public class PackingSlipItem
    {
        public string ItemCode { get; set; }
        public double Quantity { get; set; }
        /// <summary>
        /// A field, not a property, so serializers or reflection that read only properties skip it.
        /// </summary>
        public double UnitsOfMeasurement;
        public int UoMEntry { get; set; }
    }
}
