/*
 * Handles a PUT from an assembly wizard that adds an item quantity to a storage-unit document
 * carried in the request. It reads a header and a row from the payload and compares the SU count
 * returned by ValidateSelectedQty with the requested one. If they differ and no option was chosen,
 * it returns a choice list, and the client resubmits with suOption. Otherwise it merges the row
 * into the header's first child line, keyed by item code, and adds batch or serial detail. It then
 * runs two checkpoint validations, records the SU choice on the header and returns the updated
 * header as JSON.
 */
using CylaLia.Base;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.WebAPI.Tools;

using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Core.DI.Tools;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
       
        [HttpPut]
        [Route("api/su/assembly/wizard/addnewitem", Name = "suassemblywizardadditem")]
        public HttpResponseMessage SUAssemblyWizardAddItem(BusinessItemPlaceholder bItems, string suOption = "-1")
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

            // The payload must hold at least two items: index 0 is the document header and index 1
            // is the row being added.
            BusinessItem bHeader = bItems.BusinessItems[0];
            BusinessItem bRow = bItems.BusinessItems[1];
            TransactionWMS tr = bHeader.GetTransactionWMS();
            string whsCode = bRow["WhsCode"];
            string itemCode = bRow["ItemCode"];
            double qty = bRow.Header.GetValue<double>("Quantity");
            dynamic manageType = bRow["ManageType"];
            dynamic distNumber = bRow["DistNumber"];
            int suCount = bRow.Header.GetValue<int>("SUCount");
            int binAbsEntry = bRow.Header.GetValue<int>("BinAbs");
            int option = -1;
            // A non-numeric suOption leaves option at 0, because TryParse writes zero on failure,
            // so it acts like choosing option 0 rather than -1.
            int.TryParse(suOption, out option);
            int calcStock = ValidateSelectedQty(tr, Connection, itemCode, whsCode, binAbsEntry, qty, suCount, manageType, distNumber);
            bool isCatchWeight = ItemsExtensions.IsCatchWeightItem(Connection, itemCode);
            bool isSUAssembly = tr == TransactionWMS.SUAssembly;
            // Catch-weight items are rejected only for SUAssembly transactions; both operands are
            // already computed, so the non-short-circuit & changes nothing.
            if (isCatchWeight & isSUAssembly)
                return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));

            // Options are offered only when none was chosen and the counts differ. For example,
            // with suCount 5 and calcStock 3 the choices are 3 SUs, 3 SUs with the surplus in the
            // last one, or 4 SUs with a short last one.
            if (option == -1 && calcStock != suCount)
            {

                List<KeyValuePair<string, string>> options = new List<KeyValuePair<string, string>>(); 
                options.Add(new KeyValuePair<string, string>("0", string.Format("Create {0} SUs", calcStock)));
                options.Add(new KeyValuePair<string, string>("1", string.Format("Create {0} SUs and put more to last SU", calcStock)));
                options.Add(new KeyValuePair<string, string>("2", string.Format("Create {0} SUs(Last will have less qty)", calcStock + 1)));
                options.Add(new KeyValuePair<string, string>("-1", "Cancel"));

                return CylaLia.WebAPI.Tools.ResponseTools.GetOptionsResponse("Not enough stock. It is possible to create less SUs. Please select option.", "suOption", options.ToArray());
            }
            // Option 2 adds one SU, so 3 becomes 4 to match the label shown for that choice.
            if (option == 2)
                calcStock++;

            SubBusinessItem parent = null;
            
            // Guarantees a child container exists, so every line lives in Childs[0].
            if (bHeader.Childs.Count == 0)
                bHeader.Childs.Add(new SubBusinessItem());
            parent = bHeader.Childs[0];

            int wmsLineNum = 0;
            SubBusinessItemContainer lineItem = null;

            // An existing line with the same item code, compared case-insensitively, is reused, so
            // repeated adds build up its quantity and keep its WMSLineNum.
            if (parent.Properties.Count(pp => pp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)) > 0) 
            {
                lineItem = parent.Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                wmsLineNum = lineItem["WMSLineNum"];
            }
            else
            {
                BusinessProperties itemProperties = new BusinessProperties();
                itemProperties.Add(new BusinessProperty() { Name = "Completed", Value = "1" });
                itemProperties.Add(new BusinessProperty() { Name = "DocEntry", Value = -1 });
                itemProperties.Add(new BusinessProperty() { Name = "LineNum", Value = -1 });
                itemProperties.Add(new BusinessProperty() { Name = "ItemCode", Value = itemCode });
                itemProperties.Add(new BusinessProperty() { Name = "ItemName", Value = ItemUtils.GetItemName(Connection.Token ,itemCode) });
                itemProperties.Add(new BusinessProperty() { Name = "Quantity", Value = 0 });
                itemProperties.Add(new BusinessProperty() { Name = "WhsCode", Value = whsCode });
                var uom = ItemsExtensions.GetInventoryUoM(base.Connection, itemCode);
                itemProperties.Add(new BusinessProperty() { Name = "UoM", Value = uom });
                if (parent.Properties.Count > 0)
                {
                    // A new line number is the last line's WMSLineNum plus one; for example, 2
                    // gives 3. The first line keeps 0.
                    wmsLineNum = parent.Properties[parent.Properties.Count - 1]["WMSLineNum"] + 1;
                }
                itemProperties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = wmsLineNum, DataType = PropertyDataType.Integer});

                lineItem = new SubBusinessItemContainer() { Properties = itemProperties };
                parent.Properties.Add(lineItem);
            }
            if (lineItem != null)
            {
                // New lines start at Quantity 0, so in both branches this adds qty to the running
                // total.
                lineItem["Quantity"] += qty;

                // Batch items record the distribution number with this qty, and serial items
                // record only the number. Any other manage type adds no detail.
                if(manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    SubBusinessItemContainer batch = new SubBusinessItemContainer();
                    batch["DistNumber"] = distNumber;
                    batch["Quantity"] = qty;
                    lineItem.BatchNumbers.Add(batch);
                }else if(manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    SubBusinessItemContainer serial = new SubBusinessItemContainer();
                    serial["DistNumber"] = distNumber;
                    lineItem.SerialNumbers.Add(serial);
                }
            }


            // The item-store checkpoint runs first, then the picked checkpoint whose type is
            // derived from manageType; both see the updated line.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)bHeader["TransactionWMS"], CheckPointTypeEnum.ItemStore, bHeader, bRow, lineProperties:lineItem);


            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)bHeader["TransactionWMS"], CheckPointValidationManager.Manager.GetCheckPointPickedType(manageType), bHeader, bRow, lineProperties:lineItem);

            // A chosen option is stored on the header with its line number and the possibly
            // incremented SU count, for use by later wizard steps.
            if(option > -1)
            {
                bHeader["SUParam"] = option;
                bHeader["SUParamLineNum"] = wmsLineNum;
                bHeader["SUCount"] = calcStock;
            }
            else
            {
                // Without a choice, SUParam is written only when the header lacks it, so an
                // earlier choice is not overwritten.
                if(bHeader.Header.Count(pr=>pr.Name.Equals("SUParam", StringComparison.InvariantCultureIgnoreCase)) == 0)
                    bHeader["SUParam"] = option;
            }

            // Only the modified header is returned; the row item is not sent back.
            result.Content = new ObjectContent<BusinessItem>(bHeader, new JsonMediaTypeFormatter());

            return result;
        }
    }
}
