/*
 * Handles an HTTP PUT that saves an assembled storage unit from a two-item request: the first item
 * is the working transaction (license plates and an SUList child), and the second is the assembled
 * SU. UDF auto-select, the required-UDF check and checkpoint validation run on the assembled SU
 * first. Its first child's lines are then regrouped into one line per item code, each carrying
 * distribution sub-lines. That SU is saved through SUManager, and the result is passed to
 * IRManager.SaveInventoryRegister. The first item is returned as JSON, with its license plate
 * replaced and its SUList entry marked completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Net.Http;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using LicensePlate = CylaLia.WebAPI.Model.BusinessItem.LicensePlate;
using System.Net.Http.Formatting;
using SubBusinessItem = CylaLia.WebAPI.Model.BusinessItem.SubBusinessItem;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;

using CylaLia.Base.UDF;
using CylaLia.Base.CheckPointValidation;
using CheckPointTypeEnum = CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum;
using CylaLia.Core.DI.Tools;
namespace CylaLia.WebAPI.Controllers
{
    [CylaLia.WebAPI.Model.TimeActionFilter.TimeActionFilter]
    public partial class StorageUnitsController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/su/assembly/save", Name = "saveassemblysu")]
        public HttpResponseMessage SaveAssembledSU(BusinessItemPlaceholder items)
        {
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage();
            // Requires at least two business items: index 0 is the transaction to return and index
            // 1 is the assembled SU.
            var toSaveLine = items.BusinessItems[0];
            var assemblySULine = items.BusinessItems[1];
            // These three steps use the transaction type taken from the first item and run before
            // anything is regrouped or saved.
            UDFAutoSelectManager.Manager.Execute(Request, Connection, assemblySULine, SUTools.GetUDFConfigTransactionTypeForSUHeader((TransactionWMS)toSaveLine["TransactionWMS"]));
            HelperUDF.Manager.CheckRequiredUDF(Connection, SUTools.GetUDFConfigTransactionTypeForSUHeader((TransactionWMS)toSaveLine["TransactionWMS"]), null, assemblySULine.UserFields);
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)toSaveLine["TransactionWMS"], CheckPointTypeEnum.Save, assemblySULine, null, null, toSaveLine.UserFields);

            var suBusiness = new BusinessItem(assemblySULine);
            // Only the first child of the assembled SU is read; Childs is cleared so that the
            // regrouped line built below becomes its only child.
            var suLine = suBusiness.Childs[0];
            suBusiness.Childs.Clear();
            var tempSuLine = new SubBusinessItem();
            foreach (var item in suLine.Properties)
            {
                string itemCode = item["ItemCode"];
                var manageType = ItemUtils.GetItemManageType(this.Connection.Token, itemCode);
                // Item codes are matched ignoring case, so lines ITEM1 qty 3 and item1 qty 2 merge
                // into one line of qty 5 that holds the sub-lines of both.
                var tempSUItem = tempSuLine.Properties.FirstOrDefault(ln => ln.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                if (tempSUItem == null)
                {
                    // The first occurrence of an item code creates the line, using that line's
                    // quantity and the header WhsCode for both warehouse arguments.
                    BusinessItemTools.AddLineToBusinessItem(tempSuLine, itemCode, "", suBusiness["WhsCode"], suBusiness["WhsCode"], "", "0", "", "IT", -1, -1, -1, -1, item.GetValue<double>("Quantity"), "0", "1", manageType);
                    // The last line is taken as the one just added, so the sub-lines below attach
                    // to it.
                    tempSUItem = tempSuLine.Properties.Last();
                }
                else
                {
                    tempSUItem["Quantity"] = tempSUItem.GetValue<double>("Quantity") + item.GetValue<double>("Quantity");
                }
                // For manage type B, each sub-line keeps its DistNumber and quantity, and its
                // AbsEntry is looked up in OBTN by item code and number.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var bNumber in item.SubLines)
                    {
                        var distNumber = new SubBusinessItemContainer();
                        distNumber["DistNumber"] = bNumber["DistNumber"];
                        distNumber["Quantity"] = bNumber.GetValue<double>("Quantity");
                        // Both values pass through QuoteSqlValue before being formatted into the
                        // query text.
                        distNumber["AbsEntry"] = this.Connection.ExecuteScalar<int>(string.Format("SELECT \"AbsEntry\" FROM \"OBTN\" WHERE \"ItemCode\" = '{0}' AND \"DistNumber\" = '{1}'", QuoteSqlValue(itemCode), QuoteSqlValue((object)bNumber["DistNumber"])));
                        tempSUItem.SubLines.Add(distNumber);
                    }
                }
                else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    // For manage type S, the number comes from SerialNumber and each sub-line
                    // counts as quantity 1.
                    foreach (var sNumber in item.SubLines)
                    {
                        var distNumber = new SubBusinessItemContainer();
                        distNumber["DistNumber"] = sNumber["SerialNumber"];
                        distNumber["Quantity"] = 1;
                        distNumber["AbsEntry"] = this.Connection.ExecuteScalar<int>(string.Format("SELECT \"AbsEntry\" FROM \"OSRN\" WHERE \"ItemCode\" = '{0}' AND \"DistNumber\" = '{1}'", QuoteSqlValue(itemCode), QuoteSqlValue((object)sNumber["SerialNumber"])));
                        tempSUItem.SubLines.Add(distNumber);
                    }
                }
                else
                {
                    // For any other manage type, each source line adds one sub-line with an empty
                    // number, the line's full quantity and AbsEntry 0.
                    var distNumber = new SubBusinessItemContainer();
                    distNumber["DistNumber"] = "";
                    distNumber["Quantity"] = item.GetValue<double>("Quantity");
                    distNumber["AbsEntry"] = 0;
                    tempSUItem.SubLines.Add(distNumber);
                }

            }
            suBusiness.Childs.Add(tempSuLine);

            // The plate is matched on SUCode ignoring case. It is replaced by one built from the
            // assembled SU only when it exists; otherwise no plate is added.
            var oldLpn = toSaveLine.LicensePlates.FirstOrDefault(s => s["SUCode"].Equals(assemblySULine["SUCode"], StringComparison.InvariantCultureIgnoreCase));
            if (oldLpn != null)
            {
                toSaveLine.LicensePlates.Remove(oldLpn);
                toSaveLine.LicensePlates.Add(new LicensePlate(assemblySULine));
            }
            var assemblyStatus = toSaveLine.Childs.FirstOrDefault(l => l.Id.Equals("SUList", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault(ln => ln["ItemCode"].Equals(assemblySULine["SUCode"], StringComparison.InvariantCultureIgnoreCase));
            if (assemblyStatus != null)
            {
                // ItemName is overwritten with the SSCC only when that property is already
                // present.
                if (assemblyStatus.Properties.Exists(x => x.Name.Equals("ItemName", StringComparison.InvariantCultureIgnoreCase)))
                    assemblyStatus["ItemName"] = assemblySULine["SSCC"];
                assemblyStatus["Completed"] = 1;
            }
            SUManager suManager = new SUManager(Connection);
            IRManager irManager = new IRManager(Connection);
            List<SimpleBusinessItem> _suBusiness = new List<SimpleBusinessItem>();
            // The items returned by SaveSU, called with execute false, are collected and handed to
            // SaveInventoryRegister together with -1.
            _suBusiness.AddRange(suManager.SaveSU(suBusiness, execute: false));
            irManager.SaveInventoryRegister(_suBusiness, -1);
            // The response body is the updated first item, not the saved SU.
            httpResponseMessage.Content = new ObjectContent<BusinessItem>(toSaveLine, new JsonMediaTypeFormatter());
            return httpResponseMessage;
        }

        private static string QuoteSqlValue(object value)
        {
            // Doubles each single quote, so O'Brien becomes O''Brien. A null value becomes an
            // empty string through Convert.ToString.
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
