using System;

namespace CylaLia.WMS.API.Attributes.Barcoder
{
    /// Names the parts of a scan (ItemCode, BinOrWhs, DocNumber ...) an action accepts.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SupportedScanningSegmentsAttribute : Attribute
    {
        public SupportedScanningSegmentsAttribute(params string[] segments) { Segments = segments; }

        public string[] Segments { get; }
    }
}
