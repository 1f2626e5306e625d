/*
 * Prepares pick-receipt lines for display and supplies small predicates that match required lines,
 * picked lines, batches and items. PrepareLine works out the quantity to show, writes display and
 * completion values into the line header, then adds a first-location property and loads
 * extra-field values for that same header. AddLineProperties appends a line's header entries to a
 * sub-item as a new container. The static predicates compare line numbers, item codes, receipt
 * status and batch numbers.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : BaseController
    {
        private void PrepareLine(BusinessItem value, BinEnabledCached binEnabledCached, SimpleBusinessItem line)
        {
            // The header quantity is the default and is kept unless the workflow branch below
            // replaces it.
            double quantity = line.Header.GetValue<double>("Quantity");
            if (value.Childs.Count > 0 && value.GetValue<bool>("UpdatePickListLastWorkflow", false))
            {
                // The first child's property with this line's WMSLineNum supplies the quantity; if
                // none matches, the quantity becomes 0 rather than falling back to the header
                // value.
                quantity = value.Childs[0].Properties
                    .FirstOrDefault(prp => prp.GetValue<int>("WMSLineNum") == line.Header.GetValue<int>("WMSLineNum"))
                    ?.GetValue<double>("Quantity") ?? 0d;
            }
            line.Header["QtyShowSU"] = "";
            line.Header["DisplayQty"] = string.Format("{0}/{1}",
                quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
                line.Header["PlannedQty"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
            // Completion compares the formatted strings, so it follows the quantity format: 5
            // against a PlannedQty of 5 gives "1", while any zero or negative quantity gives "0".
            line.Header["Completed"] = (quantity > 0d
                && quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo).Equals(line.Header["PlannedQty"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo))) ? "1" : "0";
            // Whether bins are enabled is looked up per warehouse through the passed cache.
            BusinessItemTools.AddFirstLocationProperty(TransactionWMS.PickReceipt,
                new SubBusinessItemContainer { Properties = line.Header },
                Connection,
                line.Header["ItemCode"],
                line.Header["WhsCode"],
                binEnabledCached.BinEnabled(Connection, line.Header["WhsCode"]));
            ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PickReceipt, value, new SubBusinessItemContainer { Properties = line.Header }, Connection, null, null, "", "");
        }

        private static void AddLineProperties(SubBusinessItem items, SimpleBusinessItem item)
        {
            SubBusinessItemContainer container = new SubBusinessItemContainer();
            // The header's entries are added to a fresh container, which is then appended to the
            // sub-item's properties.
            container.Properties.AddRange(item.Header);
            items.Properties.Add(container);
        }

        private static bool IsRequiredLine(IPickReceiptRequiredItems requiredItem, int baseLineNum)
        {
            // The cast throws InvalidCastException if the required item does not implement
            // IUDOChildBean.
            return ((IUDOChildBean)requiredItem).U_LineNum == baseLineNum;
        }

        private static bool IsOpenPickedLine(IPickReceiptPickedItems pickedLine, IPickReceiptRequiredItems requiredLine, BusinessItem value, string batchNumber)
        {
            // A picked line is open when it belongs to this required line, is not marked "Y" as
            // receipted, and has the same item code and batch, all compared case-insensitively.
            return pickedLine.U_ReqItmLn == ((IUDOChildBean)requiredLine).U_LineNum
                && !pickedLine.U_Receipted.Equals("Y", StringComparison.InvariantCultureIgnoreCase)
                && pickedLine.U_ItemCode.Equals(value["ItemCode"], StringComparison.InvariantCultureIgnoreCase)
                && pickedLine.U_BnDistNumber.Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase);
        }

        private static bool IsBatchProperty(SubBusinessItemContainer property, string batchNumber)
        {
            return property.GetValue<string>("DistNumber").EqualsICIC(batchNumber);
        }

        private static bool IsSameItemLine(SubBusinessItemContainer property, BusinessItem value)
        {
            return property.GetValue<string>("ItemCode").Equals(value.GetValue<string>("ItemCode", null), StringComparison.InvariantCultureIgnoreCase)
                && property.GetValue<int>("LineNum").Equals(value.GetValue<int>("LineNum", 0));
        }
    }
}
