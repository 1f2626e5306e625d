/*
 * Handles a PUT that adds an item to a storage unit by appending new lines to the first child
 * collection of the unit document. The request carries two business items: the unit document
 * first, and a process document second whose header supplies the item code, manage type, quantity
 * and distribution number. Serial items get one line per semicolon-separated number; other items
 * get a single line. Each line carries one nested sub-line and is run through two checkpoint
 * validations after being appended. The updated unit document is returned as JSON, or an error
 * response if the item is catch-weight or the running quantity would exceed the stock quantity.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Core.DI.Tools;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        [HttpPut]
        [Route("api/su/suinfo/additem")]
        public HttpResponseMessage SuInfoAddItem(BusinessItemPlaceholder items, int binAbs, string absEntrys = "")
        {
            var doc = items.BusinessItems[0];
            var ProcessDocument = items.BusinessItems[1];

            var line = doc.Childs[0];

            string manageType = ProcessDocument.Header["ManageType"];
            string itemCode = ProcessDocument.Header["ItemCode"];

            // New lines continue numbering after the highest existing WMSLineNum. Existing lines
            // 1, 2 and 5 give 6, 7 and so on; on a unit without lines yet (a new one) the first gets 0.
            var maxWMSLineNum = line.Properties.Select(ln => ln.GetValue<int>("WMSLineNum")).DefaultIfEmpty(-1).Max() + 1;
            // Every line and sub-line added here gets LineId -2, since the loop never changes this
            // value.
            var maxLineId = -2;
            var absEntryInd = 0;

            // This check comes before any line is built, so a catch-weight item leaves the unit
            // unchanged.
            if (ItemsExtensions.IsCatchWeightItem(Connection, ProcessDocument.Header.GetValue<string>("ItemCode")))
                return ResponseTools.GetErrorResponse(Translator.Translate($"Adding Catch Weight item to SU is forbidden - ({ProcessDocument.Header.GetValue<string>("ItemCode")})"));
            string distNumber = ProcessDocument.Header.GetValue<string>("DistNumber");
            bool isSerial = manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase);
            // For a serial item, "A;B;C" yields three lines. Any other manage type keeps the whole
            // string as one number.
            string[] distNumbs = isSerial ? distNumber.Split(';').ToArray() : new string[] { distNumber };
            // Empty segments are dropped, so "10;;20" gives [10, 20]. A non-numeric segment makes
            // int.Parse throw.
            int[] absEntriesArr = isSerial ? absEntrys.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray() : new int[0];
            var maxQty = ProcessDocument.GetValue<double>("StockQuantity", 0d);
            double SumQqt = 0;

            foreach (var distNumb in distNumbs)
            {
                // The check runs before each line using the running total. With Quantity 1,
                // StockQuantity 3 and serials "A;B;C;D", the fourth pass gives 3 + 1 > 3 and
                // returns an error. The lines already appended are not sent back.
                if (SumQqt + ProcessDocument.Header["Quantity"] > maxQty)
                    return ResponseTools.GetErrorResponse(String.Format(Translator.Translate("Cannot pick more than {0}"), maxQty));
                var subLine = new SubBusinessItemContainer();
                subLine["ItemCode"] = ProcessDocument.Header["ItemCode"];
                subLine["ManageType"] = manageType;
                subLine["Quantity"] = ProcessDocument.Header["Quantity"];
                subLine["LineId"] = maxLineId;
                subLine["Highlighted"] = false;
                subLine["WMSLineNum"] = maxWMSLineNum;
                subLine["FromWhsCode"] = ProcessDocument["WhsCode"];
                subLine["AddedInSuInfo"] = true;
                SumQqt += ProcessDocument.Header["Quantity"];
                maxWMSLineNum++;
                subLine["ItemName"] = ItemUtils.GetItemName(Connection.Token, itemCode);
                string itemUom = ItemsExtensions.GetInventoryUoM(Connection, itemCode);
                subLine["UoM"] = itemUom;
                subLine["DocLineNum"] = -1;
                subLine["BinAbsEntry"] = ProcessDocument["BinAbsEntry"];
                subLine["AbsEntryToSU"] = binAbs;
                subLine["WhsCode"] = ProcessDocument["WhsCode"];
                subLine["DistNumber"] = distNumb;

                // Abs entries pair with serials in order. With serials "A;B;C" and absEntrys
                // "10;20", C falls back to the header AbsEntry, or to 0 if the header has none.
                var absEntry = 0;
                if (absEntriesArr.Length > absEntryInd)
                    absEntry = absEntriesArr[absEntryInd++];
                else if (ProcessDocument.Header.Count(pr => pr.Name.Equals("AbsEntry", StringComparison.InvariantCultureIgnoreCase)) > 0)
                    absEntry = ProcessDocument.Header.GetValue<int>("AbsEntry");

                //add sublines
                var subSubLine = new SubBusinessItemContainer();
                subSubLine["Quantity"] = ProcessDocument.Header["Quantity"];
                subSubLine["DistNumber"] = distNumb;
                subSubLine["AbsEntry"] = absEntry;
                subSubLine["LineId"] = maxLineId;
                subSubLine["AbsEntryToSU"] = subLine["AbsEntryToSU"];
                subLine.SubLines.Add(subSubLine);

                line.Properties.Add(subLine);
                // Both validations run after the line is appended, so the document they receive
                // already contains it. The first always uses the Picked type, and the second uses
                // the type derived from the manage type.
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)doc["TransactionWMS"], CheckPointTypeEnum.Picked, doc, ProcessDocument, subLine, null);
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)doc["TransactionWMS"], CheckPointValidationManager.Manager.GetCheckPointPickedType(manageType), doc, ProcessDocument, subLine, null);
            }

            var content = new ObjectContent<BusinessItem>(doc, new JsonMediaTypeFormatter());
            // A new HttpResponseMessage defaults to status OK, so a successful call returns 200
            // with the document as its body.
            var ret = new HttpResponseMessage();
            ret.Content = content;
            return ret;
        }
    }
}
