/*
 * Gives the nested Delivery class one shared instance, reached through the static Manager
 * property.
 */
using CylaLia.WMS.API.Tools;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class PFPickReceipt
        {
        }

        internal partial class Delivery
        {
            private static Delivery _manager { get; set; }
            public static Delivery Manager
            {
                get
                {
                    // The first read of Manager creates the instance, and later reads return that
                    // same object.
                    if (_manager == null)
                        _manager = new Delivery();
                    return _manager;
                }
            }
        }
    }
}
