/*
 * Exposes one shared GoodsReceiptPO instance, created on the first read of Manager and returned
 * again on every later read.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class GoodsReceipt
        {
        }

        public partial class GoodsReceiptPO
        {
            /// <summary>
            /// Null until Manager is first read; after that, the getter returns this same object.
            /// </summary>
            private static GoodsReceiptPO _manager;

            public static GoodsReceiptPO Manager
            {
                get
                {
                    if (_manager == null)
                        _manager = new GoodsReceiptPO();
                    return _manager;
                }
            }
        }
    }
}
