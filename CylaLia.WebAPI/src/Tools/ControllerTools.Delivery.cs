/*
 * Nested helper classes that each expose one shared instance. Delivery picks one line from a
 * business item's first child collection and passes it, with the item's WMS transaction, to the
 * extra-field loader.
 */
using System;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {

        public partial class GoodsReceiptPO
        {
        }

        public class Delivery
        {
            static Delivery _manager;
            /// <summary>
            /// The instance is created on the first read, and later reads return that same
            /// instance.
            /// </summary>
            public static Delivery Manager
            {
                get
                {
                    if (_manager == null)
                        _manager = new ControllerTools.Delivery();
                    return _manager;
                }
            }
            /// <summary>
            /// The caller must give a value that holds a "TransactionWMS" entry and at least one
            /// child collection. With no itemCode the last line is used. Otherwise the first line
            /// whose ItemCode matches through EqualsICIC is used, after leading spaces are trimmed:
            /// a stored "  A1" is compared as "A1".
            /// </summary>
            public void LoadLineExtraFieldValue(WMSConnection conn, BusinessItem value, BusinessProperties udf = null, string itemCode = "")
            {
                var transactionWMS = (TransactionWMS)value["TransactionWMS"];
                // An empty line collection skips the load entirely.
                if (value.Childs[0].Properties.Count > 0)
                {
                    SubBusinessItemContainer line;
                    if (string.IsNullOrEmpty(itemCode))
                        line = value.Childs[0].Properties.Last();
                    else
                        line = value.Childs[0].Properties.Where(k => k.Properties.GetValue<string>("ItemCode").TrimStart().EqualsICIC(itemCode))
                                .FirstOrDefault();
                    // If no line matches itemCode, nothing is loaded.
                    if (line != null)
                        Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(transactionWMS, value, line, conn, udf);
                }

            }
        }

        public partial class DispatchControl
        {
            static DispatchControl _manager;
            /// <summary>
            /// Created lazily in the same way as Delivery.Manager.
            /// </summary>
            public static DispatchControl Manager
            {
                get
                {
                    if (_manager == null)
                        _manager = new ControllerTools.DispatchControl();
                    return _manager;
                }
            }
        }
    }

}
