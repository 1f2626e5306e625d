/*
 * Handles a PUT request that fills a serial-number wizard with placeholder ("empty") serials, or
 * reuses serials the caller already chose, and returns the updated object collection as JSON. The
 * request carries two business items: the first is the collection sent back to the client, the
 * second holds the input values. After validating the quantity, the code takes one of three
 * routes: a single stored serial identified by AbsEntry, serials picked from the tail of the
 * input's BinData list, or a batch of new empty serials. In every case the collection's DistNumber
 * ends up holding the chosen serial number or numbers.
 */
using CylaLia.Base;
using CylaLia.Base.Enums;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.WebAPI.Managers;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SerialNumbersController : Base.BaseController
    {
        [HttpPut]
        [Route("api/SerialNumbers/DoWizardCreation")]
        public HttpResponseMessage DoAutomaticCreation(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            // The response starts as 200 OK; validation failures return an error response from
            // ResponseTools instead.
            HttpResponseMessage retVal = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = this.Connection;
            // Index 0 is the collection returned to the client and index 1 holds the input, so the
            // placeholder must contain at least two business items.
            BusinessItem objectCollection = items.BusinessItems[0];
            BusinessItem inputData = items.BusinessItems[1];//Input data
            // Quantity must lie between 1 and OnHandQuantity inclusive, for example 3 with 5 on
            // hand passes and 6 is rejected.
            if (inputData.Header["Quantity"] <= 0)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be greater than zero"));
            }
            if (inputData.Header["Quantity"] > inputData.Header["OnHandQuantity"])
            {
                return ResponseTools.GetErrorResponse(Translator.Translate(String.Format("Quantity must be less or equal to {0}", inputData.Header["OnHandQuantity"])));
            }

            objectCollection["ShowEmptyMethod"] = inputData.GetValue<bool>("ShowEmptyMethod");

            // InDB only records whether the header has that property; its value is not read.
            objectCollection["InDB"] = inputData.Header.Exists(k => k.Name.EqualsICIC("InDB"));
            // A stored record with an AbsEntry and no child lists is answered directly, with a
            // DistNumber built as the empty-serial prefix followed by the AbsEntry.
            if (inputData.Header.Exists(k => k.Name.EqualsICIC("InDB")) && inputData.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")) && inputData.Childs.Count == 0)
            {
                int absEntry = (int)inputData["AbsEntry"];
                objectCollection["DistNumber"] = string.Format("{0}{1}", EmptySerialManager.EmptySerialName, absEntry);
                objectCollection["AbsEntry"] = absEntry;
                // The bin is copied only when the collection itself is flagged as bin-enabled.
                if (objectCollection["BinEnabled"])
                    objectCollection["BinAbsEntry"] = inputData["BinAbsEntry"];

                retVal.Content = new ObjectContent<BusinessItem>(objectCollection, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return retVal;
            }
            var binDataSubItem = inputData.Childs.Where(k => k.Id.EqualsICIC("BinData")).FirstOrDefault();
            List<SubBusinessItemContainer> selectedContainers = null;
            if (binDataSubItem != null)
            {
                var containers = binDataSubItem.Properties;
                // Takes the last Quantity containers of BinData, for example 5 containers with
                // Quantity 2 gives startCount 3 and picks indexes 3 and 4. GetRange needs the list
                // to hold at least Quantity entries.
                var startCount = binDataSubItem.Properties.Count - (int)inputData["Quantity"];
                selectedContainers = containers.GetRange(startCount, (int)inputData["Quantity"]).ToList();
            }
            if (selectedContainers != null && selectedContainers.Count > 0)
            {
                // Guards that the number of picked containers matches the requested quantity
                // before any values are copied.
                if (selectedContainers.Count != inputData.Header["Quantity"])
                {
                    return ResponseTools.GetErrorResponse(Translator.Translate($"Expected {selectedContainers.Count} serials"));
                }
                //Update
                if (inputData.Header.Exists(k => k.Name.EqualsICIC("InDB")))
                {
                    // WMSLineNum selects the child list and Position selects the container inside
                    // it, in both the collection and the input, so both must have the same layout.
                    var childItem = (SubBusinessItem)objectCollection.Childs[inputData["WMSLineNum"]];
                    var childContainer = childItem.Properties[(int)inputData["Position"]];
                    var binItem = (SubBusinessItem)inputData.Childs[inputData["WMSLineNum"]];
                    var lastContainer = binItem.Properties[(int)inputData["Position"]];

                    //change serial number values;
                    childContainer["DistNumber"] = lastContainer["DistNumber"];
                    // Each serial container stands for exactly one unit.
                    childContainer["Quantity"] = 1;

                    objectCollection["DistNumber"] = lastContainer["DistNumber"];
                    objectCollection["AbsEntry"] = (int)lastContainer["AbsEntry"];
                    if (objectCollection["BinEnabled"])
                        objectCollection["BinAbsEntry"] = lastContainer["BinAbs"];
                }
                else
                {
                    // Without InDB, the input's first child list replaces all of the collection's
                    // children.
                    objectCollection.Childs.Clear();
                    objectCollection.Childs.Add(inputData.Childs[0]);
                    // Joins the non-empty DistNumbers of that list with semicolons, for example
                    // "A1;A2".
                    objectCollection["DistNumber"] = string.Join(";", objectCollection.Childs[0].Properties.Where(k => !string.IsNullOrEmpty(k.GetValue<string>("DistNumber")) && (!k.Properties.Exists(q => q.Name.EqualsICIC("InDB")) || !string.IsNullOrEmpty(k.GetValue<string>("DistNumber")))).Select<dynamic, string>(k => k.Properties["DistNumber"]).ToArray());

                    if (inputData["BinEnabled"])
                        objectCollection["BinAbsEntry"] = inputData["BinAbsEntry"];
                }


                retVal.Content = new ObjectContent<BusinessItem>(objectCollection, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

                return retVal;
            }
            else
            {
                int lineNumber = inputData["WMSLineNum"];
                var itemCode = (string)inputData["ItemCode"];
                var type = (string)inputData["Type"];
                var isBinEnabled = inputData["BinEnabled"];
                // Quantity arrives as a double and is truncated to int, so 2.0 becomes 2.
                int quantity = (int)inputData.Header.GetValue<double>("Quantity");
                int newQty = (int)inputData.Header.GetValue<double>("Quantity");
                int newNumberCount = 0;

                var trans = (TransactionWMS)inputData["TransactionWMS"];
                objectCollection["Quantity"] = quantity;
                objectCollection["EmptySerialEdit"] = "";
                SetInfoEmptySerials(inputData);
                if (newQty > quantity)
                {
                    return ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity"));
                }
                var newSerials = new List<SubBusinessItemContainer>();

                // New serials are appended to the collection's BinData list; when there is none, a
                // fresh SubBusinessItem is used.
                var binData = objectCollection.Childs.Where(k => k.Id.EqualsICIC("BinData")).FirstOrDefault();
                binData = binData == null ? new SubBusinessItem() : binData;
                // For a stored AbsEntry, the matching container already in BinData is renamed to
                // the empty-serial form instead of a new one being created.
                if (inputData.Header.Exists(k => k.Name.EqualsICIC("InDB")) && inputData.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")))
                {

                    int absEntry = (int)inputData["AbsEntry"];
                    var serialContainer = binData.Properties.Where(w => ((int)w["AbsEntry"]).Equals(absEntry)).FirstOrDefault();
                    // A missing container stops the request with an exception rather than an error
                    // response.
                    if (serialContainer == null)
                        throw new Exception($"Can not find existing absentry {absEntry}");

                    serialContainer["DistNumber"] = $"{EmptySerialManager.EmptySerialName}{absEntry}";

                }
                else
                {
                    int[] filterByAbs;
                    // ExcludeFromLicensePlates is a comma-separated list of AbsEntries, for
                    // example "3,7" becomes [3, 7]; any part that is not a number makes
                    // Convert.ToInt32 throw.
                    if (inputData.GetValue<string>("ExcludeFromLicensePlates", "") is string excludedAbsEntries && string.IsNullOrEmpty(excludedAbsEntries) == false && excludedAbsEntries.Split(',').Count() >0)
                    {
                        filterByAbs = excludedAbsEntries.Split(',').Select(k=> Convert.ToInt32(k)).ToArray();
                    }
                    else
                    {
                        filterByAbs = new int[0] { };

                    }
                    // Asks for quantity empty-serial AbsEntries while excluding those already in
                    // BinData together with the explicit exclusions, for example BinData 10,11 and
                    // exclusions 3,11 exclude {10, 11, 3}.
                    var emptySerialAbsArray = EmptySerialManager.Manager.GetListEmptySerialAbs(connection,Request,trans,inputData,objectCollection, binData.Properties.Where(q => q.Properties.Exists(w => w.Name.EqualsICIC("AbsEntry"))).Select(k => (int)k.Properties["AbsEntry"]).ToArray().Union(filterByAbs).ToList(),quantity);
                    // Fewer free empty serials than requested rejects the whole request and
                    // creates none.
                    if (emptySerialAbsArray.Count < quantity)
                    {
                        return ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity Empty Serials"));
                    }


                    // Builds one container per requested unit from the fetched AbsEntries in list
                    // order.
                    for (int i = 0; i < quantity; i++)
                    {
                        int lineId = inputData.GetValue<int>("WMSLineNumChild",-1);
                        int emptySerialAbs = emptySerialAbsArray.ElementAt(i);

                        var serialContainer = new SubBusinessItemContainer();
                        string distributionNumber = $"{EmptySerialManager.EmptySerialName}{emptySerialAbs}";

                        serialContainer["Quantity"] = 1.0;
                        serialContainer["OpenQuantity"] = 0;
                        // DisplayQty is 1 formatted with the configured SAP quantity number
                        // format.
                        serialContainer["DisplayQty"] = (1.0).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo);
                        serialContainer["DistNumber"] = distributionNumber;
                        serialContainer["AbsEntry"] = emptySerialAbs;
                        serialContainer["BinAbs"] = inputData["BinAbsEntry"];
                        // Location is the bin code when bins are enabled and the warehouse code
                        // otherwise.
                        serialContainer["Location"] = isBinEnabled ? connection.BinCode(inputData.Header.GetValue<int>("BinAbsEntry")) : inputData["WhsCode"];
                        newSerials.Add(serialContainer);
                        ++newNumberCount;
                    }

                    int newLineId = 0;
                    foreach (var subBusinessItemContainer in newSerials)
                    {
                        binData.Properties.Add(subBusinessItemContainer);

                        // LineId equals the container's index in BinData, so with 3 existing
                        // entries the new ones get 3, 4 and so on.
                        newLineId = binData.Properties.Count - 1;

                        subBusinessItemContainer["LineId"] = newLineId;

                    }


                    // The collection's DistNumber lists only the serials created in this call, for
                    // example the prefix plus 41 and the prefix plus 42 joined by a semicolon.
                    objectCollection["DistNumber"] = string.Join(";", newSerials.Select<dynamic, string>(k => k.Properties["DistNumber"]).ToArray());
                }
                retVal.Content = new ObjectContent<BusinessItem>(objectCollection, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return retVal;
            }
        }

    }
}
