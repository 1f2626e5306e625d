/*
 * Reduces the dispatch lines of a business item by the item quantities held in one storage unit,
 * and can write the item's package number back to that unit. The unit's items and quantities,
 * keyed by item code, are matched against the first child collection by item code and the unit's
 * warehouse. Lines with quantity left are reformatted, and others are removed. The package number
 * is saved last.
 */
using CylaLia.Base.Managers;
using CylaLia.Base.SU;
using CylaLia.BaseLayer;
using CylaLia.Connection;
using CylaLia.Core2;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using NLog;
using NLog.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class DispatchControl
        {
            public void UpdateQtyAndPackageNumberForSU(WMSConnection conn, BusinessItem value, string suCode, bool savePackageNumber = false)
            {
                var itemList = new Dictionary<string, double>();
                var manager = new CylaLia.Base.SU.SUManager(conn);
                var suTools = new SUTools();
                var su = manager.GetSU(suCode, true);
                itemList = suTools.ListItemWithQtyInSU(su, itemList);
                // Read once before the loop; if this property is missing or empty, no package
                // number is saved even when savePackageNumber is true.
                var packageProperty = value.Header.FirstOrDefault(prp => prp.Name.Equals("PackageNumber1", StringComparison.InvariantCultureIgnoreCase));

                foreach (var itm in itemList)
                {
                    // Only the first line with the same item code and the unit's warehouse is
                    // reduced, and items with no such line are skipped.
                    var container = value.Childs[0].Properties.FirstOrDefault(prp =>
                    prp["ItemCode"].Equals(itm.Key, StringComparison.InvariantCultureIgnoreCase) &&
                    prp["WhsCode"].Equals(su["WhsCode"], StringComparison.InvariantCultureIgnoreCase));
                    if (container != null)
                    {
                        container["Quantity"] -= itm.Value;
                        // Example: a line of 10 with 4 in the unit keeps 6 and gets a new
                        // DisplayQty; with 10 or more in the unit it falls to zero or below and is
                        // removed.
                        if (container["Quantity"] > 0)
                        {
                            container["DisplayQty"] = container["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo);

                            ExtraFieldConfigReader.LoadExtraFieldsValueToLine(CylaLia.Tools.Documents.TransactionWMS.DispatchSingle, value, container, conn);

                        }

                        else
                        {
                            value.Childs[0].Properties.Remove(container);

                        }
                    }
                }
                if (savePackageNumber && packageProperty != null && !string.IsNullOrEmpty(packageProperty.Value))
                {
                    // A unit already holding a different package number, compared ignoring case,
                    // is rejected. An empty or equal one passes, and when this throws the line
                    // changes above stay on the item.
                    if (!string.IsNullOrEmpty(su["BPPackageNo"].ToString()) && !su["BPPackageNo"].ToString().Equals(packageProperty.Value, StringComparison.InvariantCultureIgnoreCase))
                        throw new Exception("This SU has already assigned different Package Number");
                    // The storage unit object is loaded by the unit's code, given the header's
                    // package number, updated, and disposed when the using block ends.
                    using (var packageNo = CoreManager.GetUDO(conn.Token, "CT_WMS_OSTU") as CylaLia.WMS.API.BusinessObjects.StorageUnit.IStorageUnit)
                    {
                        packageNo.GetByKey((string)su["Code"].ToString());
                        packageNo.U_BPPackageNo = (string)packageProperty.Value;
                        packageNo.Update();
                    }
                }
            }

        }
    }
}
