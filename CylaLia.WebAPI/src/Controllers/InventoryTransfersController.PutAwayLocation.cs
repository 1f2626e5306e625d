/*
 * Keeps the put-away bin data and the lines of a cached inventory transfer document up to date,
 * and handles storage unit (SU) removal and scanner-driven item adds. Each endpoint swaps the
 * posted document for its full cached version and edits its lines or license plates. It then
 * writes the document back with UpdateBO and returns the copy from ThinnerBO. The private helpers
 * build a comma-separated list of allowed bin entries and set the target warehouse and bin on an
 * SU's license plate. Setting the bin fails if the target bin matches a bin the SU's lines come
 * from.
 */
using CylaLia.WebAPI.Model.Scanner;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.HttpTools;
using CylaLia.Base.SU;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.Barcoder;
using OpenNETCF.IoC;
using Exception = System.Exception;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// Gets its result by filling a set of allowed bin AbsEntry values and joining them with
        /// commas. The currentPutAwaySelectedBinAbs value is replaced, never merged. For example,
        /// with selectedToBinAbs 12 and one ordinary line allocated from bins 5 and 12, the set
        /// holds -1, 12 and 5.
        /// </summary>
        private string UpdatePutAwaySelectedBinAbs(List<SubBusinessItemContainer> properties, List<LicensePlate> licensePlates, string currentPutAwaySelectedBinAbs, int selectedToBinAbs)
        {

            string ret = currentPutAwaySelectedBinAbs;
            HashSet<int> allowAbsEntries = new HashSet<int>();
            // -1 is always in the result, and selectedToBinAbs is added only when it is not -1.
            allowAbsEntries.Add(-1);
            if (!(selectedToBinAbs == -1))
                allowAbsEntries.Add(selectedToBinAbs);


            bool isSU;
            foreach (var subContainer in properties)
            {
                // A line counts as an SU only when it has an ItemType property equal to "SU",
                // ignoring case. Lines without that property are handled as ordinary items.
                isSU = subContainer.Properties.Exists(k => k.Name.EqualsICIC("ItemType")) && subContainer.GetValue<string>("ItemType").EqualsICIC("SU");


                if (!isSU)
                {
                    if (subContainer.BinAllocations.Any())
                    {
                        foreach (var bin in subContainer.BinAllocations)
                        {
                            if (!allowAbsEntries.Contains((int)bin["BinAbsEntry"]))
                            {
                                allowAbsEntries.Add((int)bin["BinAbsEntry"]);
                            }

                        }
                    }
                }
                else
                {
                    // For an SU line, the license plate is matched by its SUCode against the
                    // line's ItemCode. Only the first match is used.
                    var targetLicensePlate = licensePlates.Where(x => x["SUCode"] == subContainer["ItemCode"]).FirstOrDefault();


                    if (targetLicensePlate != null &&
                        targetLicensePlate.Header.Exists(prp => prp.Name.Equals("ToBinAbs")))
                    {

                        // This runs only when the plate header defines ToBinAbs, so the default 0
                        // applies only if that value cannot be read.
                        var toBinAbs = targetLicensePlate.GetValue("ToBinAbs", 0);
                        if (!allowAbsEntries.Contains(toBinAbs))
                            allowAbsEntries.Add(toBinAbs);
                    }
                }
            }

            ret = string.Join(",", allowAbsEntries);

            return ret;
        }

        /// <summary>
        /// BusinessItems[0] must be the transfer document and BusinessItems[1] must carry the
        /// SUCode. Without ignoreQuestion, the call only returns a Yes/No confirmation and changes
        /// nothing. The client repeats it with ignoreQuestion true to delete.
        /// </summary>
        [HttpPut]
        [Route("api/InventoryTransfers/newsudeletesu")]
        public HttpResponseMessage NewSUDeleteSU([FromBody] BusinessItemPlaceholder items, bool ignoreQuestion = false)
        {
            var toBusinessItem = items.BusinessItems[0];
            var containerObject = items.BusinessItems[1];

            var businessobjectcache =
                OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            // The following edits apply to the full cached document, not to the posted copy.
            toBusinessItem = businessobjectcache.GetCachedBO(toBusinessItem);

            var connection = Request.GetWMSConnection();
            var suCode = containerObject.GetValue<string>("SUCode", null);
            if (!ignoreQuestion)
            {
                var msg= string.Format(Translator.Translate("Are you sure to delete item '{0}' from the list?"), suCode);
                var no = Translator.Translate("No");
                var yes = Translator.Translate("Yes");

	            return ResponseTools.GetConfirmationResponse(msg, yes,no );

            }

            // Picks the first license plate whose first child container holds a line with this
            // item code. Its WMSLineNum values are collected before the plate is removed, so the
            // SU contents can still be deleted per line further down.
            var licensePlateWithSuCode = toBusinessItem.LicensePlates.Where(
                a => a.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode") == suCode).ToList().Count > 0).FirstOrDefault();
            List<int> suLineNums = new List<int>();
            if (licensePlateWithSuCode != null)
            {
                suLineNums.AddRange(licensePlateWithSuCode.Childs[0].Properties.Select(k => k.GetValue<int>("WMSLineNum")).ToList());
                toBusinessItem.LicensePlates.Remove(licensePlateWithSuCode);
                
            }
            // Only the first line with a matching item code is removed here. The RemoveAll below
            // also drops any remaining SU-typed lines with that code, compared without case.
            var suLine = toBusinessItem.Childs[0].Properties
                            .Where(w => w.GetValue<string>("ItemCode") == suCode).FirstOrDefault();
            if (suLine != null)
            {
                toBusinessItem.Childs[0].Properties.Remove(suLine);
            }
            // Area selection is cleared whenever an SU is deleted.
            toBusinessItem.Header["EnableArea"] = false;
            toBusinessItem.Header["AreaInfo"] = string.Empty;
            SUTools suTools = new SUTools();
            // Calls DeleteSUContents once for each collected line number. The list is empty when
            // no license plate matched.
            suLineNums.ForEach(lineid => suTools.DeleteSUContents(toBusinessItem.BaseDocumentId, lineid, true));


            toBusinessItem.Childs[0].Properties.RemoveAll(w => w.ItemType == "SU" && suCode.EqualsICIC(w.GetValue<string>("ItemCode")));
            DocumentsTools.SetTitleInfo(toBusinessItem);
            // The cache keeps the full document, and only the response gets the thinned version.
            businessobjectcache.UpdateBO(toBusinessItem);
            toBusinessItem = businessobjectcache.ThinnerBO(toBusinessItem);
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(toBusinessItem, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Finds the plate through a temporary BusinessItem that holds to's license plates. If no
        /// plate has that SU code, nothing changes. Validation runs before any write, so a thrown
        /// exception leaves ToWhsCode and the bin fields untouched. ToWhsCode is always set, and
        /// the bin fields only when bins are enabled.
        /// </summary>
        private static void SetPutLocationForSU(BusinessItem to, string itemCode, string toWhsCode, bool toBinEnabled, int toBinAbs, string toBinCode, Translator translator)
        {

            var copyTo = new BusinessItem();
            copyTo.LicensePlates.AddRange(to.LicensePlates);
            var licensePlate = DocumentsTools.GetLicensePlateBySUCode(copyTo, itemCode);
            if (licensePlate != null)
            {
                if (toBinEnabled)
                    ValidateFromSameLocation(to, toBinAbs, translator, licensePlate);
                licensePlate["ToWhsCode"] = toWhsCode;
                if (toBinEnabled)
                {
                    licensePlate["ToBinAbs"] = toBinAbs;
                    licensePlate["ToBinCode"] = toBinCode;
                }

            }
            
        }

        private static void ValidateFromSameLocation(BusinessItem to, int toBinAbs, Translator translator, LicensePlate licensePlate)
        {
            var SUcontainSameBinCode = licensePlate.Childs?.FirstOrDefault().Properties
                .FirstOrDefault(w => w.BinAllocations.Any(bin => bin["BinAbsEntry"] == toBinAbs));

            if (SUcontainSameBinCode != null)
            {
                var line = to.Childs[0].Properties.FirstOrDefault(w => w["WMSLineNum"] == SUcontainSameBinCode["WMSLineNum"]);
                var lineNum = (line != null) ? to.Childs[0].Properties.IndexOf(line) + 1 : 0;
                var itemCode = SUcontainSameBinCode["ItemCode"];
                throw new Exception(translator.Translate(string.Format(
                    "From and To Bin Location can not be the same. Line {0} Item code {1}", lineNum, itemCode)));
            }
        }
        [HttpPut]
        [Route("api/inventorytransfer/scanneraddnewitem")]
        [CylaLia.WMS.API.Attributes.Barcoder.SupportedScanningSegments("ItemCode")]
        public BusinessItem ScannerAddNewItem(ScannerPlaceholder scannerData, string whsCode)
        {

            // The barcoder is chosen from the decoder, the scanned data and the connection. The
            // helper then reads the item code from the raw scan string.
            var barcoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var helper = new HelperScanner(barcoder, Connection);

            var itemCode = helper.GetItemCode(scannerData.ScannerData.RawDataString);
            string uomCode = string.Empty;

            if (!string.IsNullOrEmpty(itemCode))
            {
                var item = Connection.GetItemDetails(itemCode);
                if (item != null)
                {
                    // With StockTransferUseSalesUoM true, RealSalesUoM is used, and UoM is the
                    // fallback when it is empty. If GetItemDetails returns null, the unit stays
                    // empty.
                    var useSalesUom = CustomConfigurationManager.GetReader(Connection)
                                .ReadBoolValue("StockTransferUseSalesUoM");

                    if (useSalesUom == true)
                        uomCode = item.Header["RealSalesUoM"];
                    else
                        uomCode = item.Header["UoM"];

                    if (string.IsNullOrEmpty(uomCode))
                        uomCode = item.Header["UoM"];

                }
            }
            else
                throw new Exception(Translator.Translate("Invalid barcode"));

            var businessobjectcache =
                OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();

            var to = scannerData.BusinessItem;
            to = businessobjectcache.GetCachedBO(to);
            // AddNewItem gets the cached document, the scanned item code, the warehouse and the
            // chosen unit. Its result is saved to the cache in full before being thinned for the
            // response.
            var updatedTo = AddNewItem(to, itemCode, whsCode, uomCode);
            businessobjectcache.UpdateBO(updatedTo);
            updatedTo = businessobjectcache.ThinnerBO(updatedTo);
            return updatedTo;
        }
    }
}
