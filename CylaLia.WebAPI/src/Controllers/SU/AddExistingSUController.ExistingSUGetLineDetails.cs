/*
 * Prepares, for one line of a document of storage units being added, the detail fields the client
 * displays, and checks whether all content of a license plate is fully selected. The PUT action
 * finds the line by WMS line number and master SU code, resets the display flags, and rebuilds a
 * "StorageInfo" child. It then branches on ItemType and ManageType: nested SUs go to
 * PrepareSUContentForDisplay, batch and serial items get one row per sub line, and other items get
 * quantity-edit fields. The selection check walks a license plate's first child and recurses into
 * nested SUs. Both methods locate plates in the same document through
 * DocumentsTools.FindLicencePlate.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
namespace CylaLia.WebAPI.Controllers.SU
{
    /// <summary>
    /// Represents a TransferProcess for addind existing Storage Unit. 
    /// </summary>
    public partial class AddExistingSUController : BaseController
    {
        /// <summary>
        /// Returns true only when every sub line of each non-SU item has a SelectedQty equal to its
        /// Quantity, and every nested SU passes the same check. Non-SU items whose SubLines is null
        /// are not checked, and a plate with no items yields true. Example: sub lines at 3 of 3 and
        /// 2 of 5 return false at the second.
        /// </summary>
        private bool IsAllInLicensePlateSelected(BusinessItem header, string suCode)
        {
            var result = true;
            var lisencePlate = CylaLia.WebAPI.Tools.DocumentsTools.FindLicencePlate(header, suCode);
            // Only the first child collection of the plate is walked.
            foreach (var currentItem in lisencePlate.Childs[0].Properties)
            {
                string currentItemType = currentItem["ItemType"];
                string currentItemManageType = currentItem["ManageType"];
                string currentItemCode = currentItem["ItemCode"];
                if (!currentItemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (currentItem.SubLines != null)
                    {
                        // Every sub line of the item is compared.
                        foreach (var currentSubLine in currentItem.SubLines)
                        {
                            var subLine = currentSubLine as SubBusinessItemContainer;
                            // A sub line with no SelectedQty property counts as unselected, so the
                            // whole check fails at once.
                            if (subLine.Properties.Exists(x => x.Name.EqualsICIC("SelectedQty")))
                            {
                                if (subLine["SelectedQty"] != subLine["Quantity"])
                                    return false;
                            }
                            else
                                return false;
                        }
                    }
                }
                else
                {
                    // The nested plate is looked up by its ItemCode in the same header document,
                    // so the check runs to any depth of nesting.
                    var currentItemIsSelected = IsAllInLicensePlateSelected(header, currentItemCode);
                    if (!currentItemIsSelected)
                        return false;
                }
            }
            return result;
        }

        /// <summary>
        /// Receives the whole document, changes it in place, and sends it back as the response
        /// body.
        /// </summary>
        [HttpPut]
        [Route("api/su/ExistingSUGetLineDetails")]
        public HttpResponseMessage ExistingSUGetLineDetails(BusinessItem value, int WMSLineNum = -1, string MasterSuCode = "")
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // All three flags start false so that only the branch taken below switches its own
            // flag on, and a flag left over from an earlier line is cleared.
            value["ShowBatches"] = false;
            value["ShowEditQty"] = false;
            value["ShowSerialSelection"] = false;
            // Matching on both WMSLineNum and MasterSuCode (case-insensitive) tells apart equal
            // line numbers that sit in different master SUs.
            var selectedContainer = value.Childs[0].Properties.FirstOrDefault(pr => (pr.Properties["WMSLineNum"] == WMSLineNum && (pr.Properties["MasterSuCode"].Equals(MasterSuCode, StringComparison.InvariantCultureIgnoreCase))));
            var storageInfoChild = value.Childs.Where(x => x.Id.Equals("StorageInfo", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            // The StorageInfo child is created on the first call and reused after that.
            if (storageInfoChild == null)
            {
                storageInfoChild = new SubBusinessItem() { Id = "StorageInfo" };
                value.Childs.Add(storageInfoChild);
            }
            // Clearing stops rows from a previously shown line from piling up with the rows added
            // below.
            storageInfoChild.Properties.Clear();
            string currentItemType = selectedContainer["ItemType"];
            string currentItemManageType = selectedContainer["ManageType"];
            string currentItemCode = selectedContainer["ItemCode"];
            value["CurrentItemItemCode"] = currentItemCode;
            value["MasterSuCode"] = MasterSuCode;
            if (currentItemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
            {
                // For a nested SU the client must first handle its content, so AllowNext stays
                // off; item lines turn it on.
                value["AllowNext"] = false;
                LicensePlate loadedSU = CylaLia.WebAPI.Tools.DocumentsTools.FindLicencePlate(value, currentItemCode);
                PrepareSUContentForDisplay(value, loadedSU);
            }
            else
            {
                value["AllowNext"] = true;
                // Batch-managed lines ("B") get one row per sub line, with DisplayQty shown as
                // selected over total, e.g. SelectedQty 2 and Quantity 5 give "2/5".
                if (currentItemManageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var currentSubLine in selectedContainer.SubLines)
                    {
                        var subLineBatch = new SubBusinessItemContainer();
                        subLineBatch.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = currentSubLine["DistNumber"] });
                        subLineBatch.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = String.Format("{0}/{1}", currentSubLine["SelectedQty"], currentSubLine["Quantity"]) });
                        subLineBatch.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = currentSubLine["Quantity"] });
                        // No bin is set yet: BinAbsEntry is -1 and Location is empty.
                        subLineBatch.Properties.Add(new BusinessProperty() { Name = "BinAbsEntry", Value = -1 });
                        subLineBatch.Properties.Add(new BusinessProperty() { Name = "AbsEntry", Value = currentSubLine["AbsEntry"] });
                        subLineBatch.Properties.Add(new BusinessProperty() { Name = "Location", Value = string.Empty });
                        subLineBatch.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = WMSLineNum });
                        // SubLineId carries the sub line's LineId, so each row can be matched back
                        // to its source sub line.
                        subLineBatch.Properties.Add(new BusinessProperty() { Name = "SubLineId", Value = currentSubLine["LineId"] });
                        storageInfoChild.Properties.Add(subLineBatch);
                    }
                    value["ShowBatches"] = true;
                }
                else if (currentItemManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var currentSubLine in selectedContainer.SubLines)
                    {
                        var subLineSerial = new SubBusinessItemContainer();
                        subLineSerial.Properties.Add(new BusinessProperty() { Name = "CurrentItemDistNumber", Value = currentSubLine["DistNumber"] });
                        subLineSerial.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = currentSubLine["Quantity"] });
                        subLineSerial.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = currentSubLine["Quantity"] });
                        subLineSerial.Properties.Add(new BusinessProperty() { Name = "BinAbsEntry", Value = -1 });
                        subLineSerial.Properties.Add(new BusinessProperty() { Name = "AbsEntry", Value = currentSubLine["AbsEntry"] });
                        subLineSerial.Properties.Add(new BusinessProperty() { Name = "Location", Value = string.Empty });
                        subLineSerial.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = WMSLineNum });
                        subLineSerial.Properties.Add(new BusinessProperty() { Name = "SubLineId", Value = currentSubLine["LineId"] });
                        storageInfoChild.Properties.Add(subLineSerial);
                    }
                    // The current serial is reset to empty, and the line's totals are copied to
                    // the top level for the serial selection view.
                    value["CurrentItemDistNumber"] = string.Empty;
                    value["CurrentItemItemCode"] = currentItemCode;
                    value["CurrentItemWMSLineNum"] = WMSLineNum;
                    value["CurrentItemQuantity"] = selectedContainer["Quantity"];
                    value["CurrentItemSelectedQty"] = selectedContainer["SelectedQty"];
                    value["ShowSerialSelection"] = true;
                }
                else
                {
                    // Any other ManageType falls back to direct quantity editing. There are no sub
                    // lines, so CurrentItemSubLineNum is -1.
                    value["ShowEditQty"] = true;
                    value["CurrentItemItemCode"] = currentItemCode;
                    value["CurrentItemQuantity"] = selectedContainer["Quantity"];
                    value["CurrentItemSelectedQty"] = selectedContainer["SelectedQty"];
                    value["CurrentItemDistNumber"] = string.Empty;
                    value["CurrentItemWMSLineNum"] = WMSLineNum;
                    value["CurrentItemSubLineNum"] = -1;
                }
            }
            // The changed document is serialized back as JSON with status 200.
            result.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
    }
}
