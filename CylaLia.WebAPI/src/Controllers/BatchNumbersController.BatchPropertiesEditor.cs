using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using System.Web.Http;

using CylaLia.ApiSerializationPlugin.Models.EntityModels;
using CylaLia.Base;
using CylaLia.Base.EntityModels.Mapping;
using CylaLia.Base.Extensions;
using CylaLia.Core.Attributes;
using CylaLia.Core.ComponentModel;
using CylaLia.Core.DI;
using CylaLia.Core.DI.Database;
using CylaLia.Core.Helpers;
using CylaLia.Core2.EntityModels.AddOn.Extensions;
using CylaLia.DataFlows.BatchNumbers;
using CylaLia.DataMigration.Tools.Base.BusinessObjects.MasterData.BatchNumbers;
using CylaLia.EntitySyncWithSap.EntityModels.SyncModel;
using CylaLia.IntegraSap;
using CylaLia.IntegraSap.sapServer.Extensions;
using CylaLia.Tools.Core.CSharp.Battleship;
using CylaLia.Tools.Core.CSharp.Battleship.WMS;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Tools.WMSConfiguration.Base;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BatchNumbers;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.BusinessItem.Documents;
using CylaLia.WebAPI.Model.CoreSoft;
using CylaLia.WebAPI.Model.CoreSoft.Extensions;
using CylaLia.WebAPI.Model.DataServices;
using CylaLia.WebAPI.Model.Exceptions;
using CylaLia.WebAPI.Model.FinallizeDocuments;
using CylaLia.WebAPI.Model.Formatting;
using CylaLia.WebAPI.Model.Formatting.Helpers;
using CylaLia.WebAPI.Model.ItemGroup;
using CylaLia.WebAPI.Model.Labels;
using CylaLia.WebAPI.Model.Routing;
using CylaLia.WebAPI.Model.Routing.Extensions;
using CylaLia.WebAPI.Model.Routing.RoutingType;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.Translation;
using CylaLia.WebAPI.Model.UserDefinedFields;
using CylaLia.WebAPI.Model.UserDefinedFields.Extensions;
using CylaLia.WebAPI.Model.WMS.Documents;

using DeepCloner.Core;

using Newtonsoft.Json;

using SAPbobsCOM;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class BatchNumbersController : BaseController
    {
        /// <summary>
        /// Builds a fresh template for the request's DistNumber and ItemCode through the string
        /// overload, which also drops any same-keyed entry from list. It then copies the request's
        /// Status, lets fillBatchProperties fill the property defaults and document fields, and
        /// marks the properties as not an existing number. The returned record is not added to
        /// list; callers add or attach it themselves.
        /// </summary>
        private SimpleBusinessItem putToCopy(List<SimpleBusinessItem> list, BusinessItem value)
        {
            var batch = putToCopy(list, value.Header.GetValue<string>("DistNumber"), value.Header.GetValue<string>("ItemCode"));
            // Status is cast to int, so the request must carry a numeric Status in its properties.
            batch.Properties["Status"] = (int)value.Properties["Status"];
            fillBatchProperties(batch);
            // The string overload writes isExistingNumber = true on the header and lines; here the
            // properties flag is set to false so this record counts as a new number.
            batch.Properties["isExistingNumber"] = false;
            Set(batch.Properties, "Quantity", batch.Properties.GetValue<double>("Quantity"));
            return batch;
        }

        /// <summary>
        /// Creates an empty batch template for one DistNumber/ItemCode pair. Before building it,
        /// the list is formatted and every entry with exactly the same DistNumber and ItemCode
        /// (case-sensitive Equals) is removed, so when the caller later adds the template the pair
        /// appears only once. Each list entry needs a non-null DistNumber, because Equals is called
        /// on it. The template itself is never added to list here.
        /// </summary>
        private SimpleBusinessItem putToCopy(List<SimpleBusinessItem> list, string distNumber, string itemCode)
        {
            BusinessItemFormatting(list);
            list.RemoveAll(sbi => sbi.Header.GetValue<string>("DistNumber").Equals(distNumber) && sbi.Header.GetValue<string>("ItemCode").Equals(itemCode));
            var batch = new SimpleBusinessItem
            {
                Header = new BusinessProperties()
            };

            // The defaults describe a batch with no stock and no base document: type code 78
            // paired with the name 'Opening Balance', entry and number 0, and both dates set to
            // the current local time. Later steps may overwrite these values.
            batch.Header["DistNumber"] = distNumber;
            batch.Header["ItemCode"] = itemCode;
            batch.Header["frgnName"] = "";
            batch.Header["InDate"] = DateTime.Now;
            batch.Header["Status"] = 0;
            batch.Header["BaseDocType"] = 78;
            batch.Header["BaseDocEntry"] = 0;
            batch.Header["BaseDocTypeName"] = "Opening Balance";
            batch.Header["BaseDocNum"] = 0;
            batch.Header["AdmissionDate"] = DateTime.Now;
            batch.Header["PtotUnit"] = "";
            // Quantities start as double 0.0; for a template created inside
            // putBatchAndReturnQtySumOfExisting this 0.0 is the value it returns.
            batch.Header["OnHandQty"] = 0.0;
            batch.Header["PlannQty"] = 0.0;
            batch.Header["WhsCode"] = "";
            batch.Header["WhsName"] = "";

            batch.Header["CatalogNumber"] = "";
            batch.Header["FirmCatalogNumber"] = "";
            batch.Header["SerialNumber"] = "";
            batch.Header["Notes"] = "";
            // Attribute strings start as null and attribute dates as DateTime.MinValue, the same
            // empty markers that findAuthorisationNumberByBatch passes to
            // BatchCalculationHelper.isEqual.
            batch.Header["BatchAttr1Str"] = null;
            batch.Header["BatchAttr2Str"] = null;
            batch.Header["BatchAttr1Date"] = DateTime.MinValue;
            batch.Header["BatchAttr2Date"] = DateTime.MinValue;

            //helper fields
            batch.Header["sysNumber"] = 0;

            // MetaData starts as an empty list instead of null.
            batch.Header["MetaData"] = new List<MetaDataRow>();

            // The WMS yield and per-warehouse limit keys are present on every template, holding
            // null.
            batch.Header["WMSYIELDUOMCODE"] = null;
            batch.Header["WMSYIELDUOMNAME"] = null;
            batch.Header["WMSMAXQTYPERWHS"] = null;
            batch.Header["WMSMINQTYPERWHS"] = null;
            // The template is flagged as an existing number on both the header and the lines, and
            // Lines gains one empty row.
            batch.Header["isExistingNumber"] = true;
            Set(batch.Header, "Quantity", 0.0);
            batch.Lines["isExistingNumber"] = true;
            batch.Lines.Rows.Add(new BusinessProperties());
            return batch;
        }

        /// <summary>
        /// Turns each request sub-line into a batch record through putToNew (new serial number,
        /// from an existing number) and appends it to batch.SubLines. The loop walks from the last
        /// sub-line to the first, so for sub-lines A, B, C the batch ends with C, B, A. When the
        /// default-attribute settings are on, the batch's attribute string and date are replaced by
        /// the sub-line's whenever BatchCalculationHelper.isEqual returns true for the pair with
        /// the given empty marker. Because A is handled last, its value is the one left when
        /// several qualify.
        /// </summary>
        private void findAuthorisationNumberByBatch(Validation validation, SimpleBusinessItem batch, BusinessItem value)
        {
            // Both settings are read once before the loop and apply to every sub-line.
            var BatchDefaultAttribute1Enabled = IntegraSapAddonSettings.Current.BatchDefaultAttribute1Enabled;
            var BatchDefaultAttribute2Enabled = IntegraSapAddonSettings.Current.BatchDefaultAttribute2Enabled;

            for (var i = value.SubLines.Count - 1; i >= 0; i--)
            {
                // With newSerialNumber true, putToNew returns a one-element list, so First takes
                // that record.
                var sbi = putToNew(true, validation, value.SubLines[i], true).First();
                batch.SubLines.Add(sbi);
                if (BatchDefaultAttribute1Enabled)
                {
                    // Strings are compared with null as the empty marker and dates with
                    // DateTime.MinValue, matching the defaults that putToCopy writes.
                    if (BatchCalculationHelper.isEqual(batch.Properties.Get("BatchAttr1Str"), sbi.Properties.Get("BatchAttr1Str"), null))
                        batch.Properties.Set("BatchAttr1Str", sbi.Properties.Get("BatchAttr1Str"));
                    if (BatchCalculationHelper.isEqual(batch.Properties.Get("BatchAttr1Date"), sbi.Properties.Get("BatchAttr1Date"), DateTime.MinValue))
                        batch.Properties.Set("BatchAttr1Date", sbi.Properties.Get("BatchAttr1Date"));
                }
                if (BatchDefaultAttribute2Enabled)
                {
                    if (BatchCalculationHelper.isEqual(batch.Properties.Get("BatchAttr2Str"), sbi.Properties.Get("BatchAttr2Str"), null))
                        batch.Properties.Set("BatchAttr2Str", sbi.Properties.Get("BatchAttr2Str"));
                    if (BatchCalculationHelper.isEqual(batch.Properties.Get("BatchAttr2Date"), sbi.Properties.Get("BatchAttr2Date"), DateTime.MinValue))
                        batch.Properties.Set("BatchAttr2Date", sbi.Properties.Get("BatchAttr2Date"));
                }
            }
        }

        /// <summary>
        /// Gathers all stock entries for the request's DistNumber into one summary record. Each
        /// matching entry's OnHandQty is added to the summary Quantity, then negated in place and
        /// attached as a sub-line; for entries holding 5 and 3, the summary shows 8 and the
        /// sub-lines -5 and -3. ItemCode comes from the first match, and DistNumber and WMSLineNum
        /// come from the request. The result is an empty list when nothing matches, otherwise a
        /// single record.
        /// </summary>
        private List<SimpleBusinessItem> copyBatchesByDistnumber(bool newNumber, Validation validation, BusinessItem value)
        {
            // True is passed as the second argument of getBusinessItemListForBatchNumber;
            // PutBatchList passes its GetByFullScope flag in that position.
            List<SimpleBusinessItem> list = getBusinessItemListForBatchNumber(value, true);
            // The comparison is case-sensitive and calls Equals on each entry's DistNumber, so
            // entries need a non-null DistNumber.
            var distList = list.FindAll(sbi => sbi.Header.GetValue<string>("DistNumber").Equals(value.Header.GetValue<string>("DistNumber")));
            if (distList == null || distList.Count == 0)
            {
                return new List<SimpleBusinessItem>();
            }
            var distTotalBatch = new SimpleBusinessItem();
            // Quantity starts at 0.0 so the running sum below always has a double to add to.
            distTotalBatch.Properties.Set("Quantity", 0.0);
            distTotalBatch.Properties.Set("ItemCode", distList[0].Header.GetValue<string>("ItemCode"));
            distTotalBatch.Properties.Set("DistNumber", value.Header.GetValue<string>("DistNumber"));
            distTotalBatch.Properties.Set("WMSLineNum", value.Header.GetValue<int>("WMSLineNum"));
            distTotalBatch.Properties.Set("WMSSubLineNum", value.Header.GetValue<int>("WMSLineNum"));
            foreach (var sbi in distList)
            {
                distTotalBatch.Properties.Set("Quantity", distTotalBatch.Properties.GetValue<double>("Quantity") + sbi.Header.GetValue<double>("OnHandQty"));
                // The negation happens after the value is summed, so the summary stays positive
                // while the attached sub-lines hold the negative quantity.
                sbi.Header.Set("OnHandQty", sbi.Header.GetValue<double>("OnHandQty") * -1);
                distTotalBatch.SubLines.Add(sbi);
            }
            return new List<SimpleBusinessItem> { distTotalBatch };
        }

        /// <summary>
        /// Splits the quantities requested on the request's sub-lines across the batches that
        /// validation reports for the line, and returns the records filled in by putBatch. Batch
        /// stock is first converted to the document unit, and then each sub-line takes quantities
        /// from the matching batches in turn. With newNumber true, only the first matching batch is
        /// used per sub-line. How much a sub-line may take depends on IsExistingNumber and
        /// OnHandQtyOverflowCurrent.
        /// </summary>
        private List<SimpleBusinessItem> copyItemBatches(bool newNumber, Validation validation, BusinessItem value)
        {
            List<SimpleBusinessItem> list = new List<SimpleBusinessItem>();
            // The unit factor comes from the header's NumPerMsr when present; otherwise
            // getNumPerMeasure is asked for the UoMEntry and ItemCode.
            var numPerMsr = value.Header.Get("NumPerMsr") != null
            ? value.Header.GetValue<double>("NumPerMsr")
            : getNumPerMeasure(value.Header.GetValue<string>("UoMEntry"), value.Header.GetValue<string>("ItemCode"));

            // Second-unit fields are converted only when their unit entry is non-blank: UoMEntry2
            // adds OnHandQty2 and UoMEntry2Planned adds PlannQty2.
            var listFieldsNameToChangeQty2 = new List<string>();
            if (value.Header.Get("UoMEntry2") != null && !string.IsNullOrWhiteSpace(value.Header.GetValue<string>("UoMEntry2")))
                listFieldsNameToChangeQty2.Add("OnHandQty2");
            if (value.Header.Get("UoMEntry2Planned") != null && !string.IsNullOrWhiteSpace(value.Header.GetValue<string>("UoMEntry2Planned")))
                listFieldsNameToChangeQty2.Add("PlannQty2");

            // Both flags default to false when the header lacks them or holds null.
            var isExistingNumber = value.Header.GetValue<bool?>("IsExistingNumber") ?? false;

            var onHandQtyOverflowCurrent = value.Header.GetValue<bool?>("OnHandQtyOverflowCurrent") ?? false;

            // Only batches with a positive Quantity are kept, and each passes through
            // MakeAutoDeepClone before the conversions below change its header.
            List<SimpleBusinessItem> allBatchNumberQuantities =
                validation.getAllBatchNumberQuantities(value)
                .Where(bi => bi.Header.GetValue<double>("Quantity") > 0)
                .Select(x => x.MakeAutoDeepClone())
                .ToList();

            allBatchNumberQuantities.ForEach(item => {
                // Divides stock by the unit factor and rounds to the configured quantity
                // precision, half away from zero. With OnHandQty 25, a factor of 10 and precision
                // 2, the result is 2.5; with a factor of 8 it is 3.13 (3.125 rounded up).
                item.Header["OnHandQty"] = Math.Round(item.Header["OnHandQty"] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                foreach (var filedName in listFieldsNameToChangeQty2)
                {
                    item.Header[filedName] = Math.Round(item.Header[filedName] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                }
            });

            allBatchNumberQuantities.ForEach(batch =>
            {
                // Negative stock values are turned positive, and the second-unit fields are
                // rounded again after their sign change.
                if (batch.Header.GetValue<double>("OnHandQty") < 0)
                    batch.Header.Set("OnHandQty", batch.Header.GetValue<double>("OnHandQty") * -1);

                listFieldsNameToChangeQty2.ForEach(fieldName =>
                {
                    if (batch.Header.GetValue<double>(fieldName) < 0)
                        batch.Header.Set(fieldName, Math.Round(batch.Header.GetValue<double>(fieldName) * -1,
                            FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero));
                });
            });

            var BatchDefaultAttribute1Enabled = IntegraSapAddonSettings.Current.BatchDefaultAttribute1Enabled;
            var BatchDefaultAttribute2Enabled = IntegraSapAddonSettings.Current.BatchDefaultAttribute2Enabled;

            // Name of the user-defined field compared in the overflow branch below, read from WMS
            // configuration with a default.
            var finishedDeleveryDocumentUDF = CylaLiaWMSConfigurationManager.Manager.GetValue(ConfigurationKeys.WMS_WebAPI_ReceiptNumberSerieExistingBatches_FinishedDeleveryDocumentUDF,
                ConfigurationKeys.WMS_WebAPI_ReceiptNumberSerieExisingBatches_UDF_defaultValue);
            foreach (var subLine in value.SubLines)
            {
                var wmsSubLineNum = subLine.GetValue<int>("WMSLineNum");
                var itemCode = value.Header.GetValue<string>("ItemCode");
                // A batch qualifies when its WMSLineNum equals the request's (0 when absent), its
                // ItemCode equals the header ItemCode ignoring case, and it has at least one
                // sub-line.
                foreach (var batch in allBatchNumberQuantities.FindAll(pr => pr.GetValue<int>("WMSLineNum") == value.GetValue<int>("WMSLineNum", 0) &&
                                                                             ((bool)pr.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)
                                                                              && (pr.SubLines.Count > 0)
                                                                             )))
                {
                    //ustawianie ilosci
                    var qty = subLine.GetValue<double>("Quantity");

                    // For a new number, the quantity is capped by the batch's converted stock: a
                    // sub-line asking for 7 from a batch holding 5 takes 5. With an existing
                    // number and no overflow flag, the requested quantity passes through
                    // unchanged.
                    if (!isExistingNumber) //warunek sprawdzenia czy wprowadzony nr na dostawie
                        qty = Math.Min(qty, batch.Header.GetValue<double>("OnHandQty"));
                    else if (onHandQtyOverflowCurrent)
                    {
                            // Finds the list entry with this batch's DistNumber, creating and
                            // adding a template when none exists, and reads its OnHandQty; a newly
                            // created template gives 0.
                            double currentlyAddedQtySum = putBatchAndReturnQtySumOfExisting(list, batch);

                        //jeżeli jest za dużo -> sprawdzam czy jest w partii w aktualnej UDF
                        if (qty > batch.Header.GetValue<double>("OnHandQty") //ilość przekracza ilość w numerze partii
                            && currentlyAddedQtySum < qty) //jeżeli ilość z błędnie dodanymi partiami jest mniejsza niż już wprowadzona ilośc ręcznie
                        {
                            // The batch's user-defined fields are searched for the configured
                            // name. A missing UDFields collection is treated as empty, and
                            // currentUDFValue is null when no field matches.
                            var sbiUfds = (batch.Header.UDFields ?? new CUFValues()).ToList<dynamic>();
                            var currentUDFValue = (sbiUfds.Find(ufds => ((IUserDefinedField)ufds).Name == finishedDeleveryDocumentUDF) as dynamic)?.Value;

                            Func<SimpleBusinessItem, string> wasCurrentlyAddedQty = sbi => ((string)sbi.Header.UDFields.Get((string)finishedDeleveryDocumentUDF));

                            // List entries whose same-named field holds the batch's value are
                            // zeroed, the batch's stock is clamped to at least 0, and qty is
                            // limited to the computed remainder.
                            var wasAddedNow = list.FindAll(sbi => wasCurrentlyAddedQty(sbi) == currentUDFValue);

                            foreach (var sbi in wasAddedNow)
                            {
                                sbi.Header.Set("OnHandQty", 0);
                            }

                            var newBatchQty = batch.Header.GetValue<double>("OnHandQty")
                                - wasAddedNow.Sum(sbi => sbi.GetValue<double>("OnHandQty"));

                            batch.Header.Set("OnHandQty", Math.Max(newBatchQty, 0));
                            qty = Math.Min(newBatchQty, qty);
                        }
                        else
                        {
                            // Otherwise the requested quantity is taken from the batch's remaining
                            // stock, floored at zero: 10 on hand minus 4 leaves 6, and minus 12
                            // leaves 0. qty itself is not capped in this branch.
                            batch.Header.Set("OnHandQty", Math.Max(batch.Header.GetValue<double>("OnHandQty") - qty, 0));
                        }
                    }
                    // putBatch receives the final qty plus the default-attribute settings; the
                    // list it fills is what this method returns.
                    putBatch(list, batch, subLine, qty, BatchDefaultAttribute1Enabled, BatchDefaultAttribute2Enabled);
                    // In new-number mode, the first matching batch ends the work for this
                    // sub-line.
                    if (newNumber)
                        break;
                    // Otherwise the sub-line's Quantity is reduced by what this batch took, so 7
                    // minus 5 leaves 2. The loop does not stop when this reaches zero, so later
                    // matching batches still reach putBatch.
                    if (subLine.Properties.Get("Quantity") != null)
                        subLine.Properties.Set("Quantity", subLine.Properties.GetValue<double>("Quantity") - qty);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the OnHandQty already collected in list for the batch's DistNumber. Entries are
        /// matched on DistNumber alone, entries with a null DistNumber never match, and the first
        /// match wins. When none matches, a putToCopy template for the batch's DistNumber and
        /// ItemCode is appended, so after this call the list holds an entry for that DistNumber and
        /// the return value for a new one is 0.
        /// </summary>
        private double putBatchAndReturnQtySumOfExisting(List<SimpleBusinessItem> list, SimpleBusinessItem batch)
        {
            SimpleBusinessItem batchToAdd = null;
            foreach (var sbi in list)
            {
                if (
                (sbi.Header.GetValue<string>("DistNumber")?.Equals(((BusinessItemBase)batch).Header.GetValue<string>("DistNumber")) ?? false)
                )
                {
                    batchToAdd = sbi;
                    break;
                }
            }

            if (batchToAdd == null)
                list.Add(batchToAdd = putToCopy(list, ((BusinessItemBase)batch).Header.GetValue<string>("DistNumber"), ((BusinessItemBase)batch).Header.GetValue<string>("ItemCode")));

            return batchToAdd.Header.GetValue<double>("OnHandQty");
        }

        /// <summary>
        /// Builds one parent record for a location-mode request, whose sub-lines are the batches
        /// produced by copyItemBatches. The header's Selected text must parse as a boolean: 'False'
        /// returns an empty list at once, and null or other text makes bool.Parse throw.
        /// NewNumberExisting 'n' or a true newNumber runs copyItemBatches without its
        /// first-batch-only rule; any other code with newNumber false runs it with that rule.
        /// </summary>
        private List<SimpleBusinessItem> copyLocationBatches(bool newNumber, Validation validation, BusinessItem value)
        {
            List<SimpleBusinessItem> list;
            if (!bool.Parse(value.Header.GetValue<string>("Selected")))
                return new List<SimpleBusinessItem>();
            // NewNumberExisting is read before newNumber is checked, so it must be present in the
            // header.
            if (value.Header.GetValue<string>("NewNumberExisting").Equals("n") || newNumber)
                list = copyItemBatches(false, validation, value);
            else
                list = copyItemBatches(true, validation, value);

            if (list.Count == 0)
                return list;
            // putToCopy removes entries with the request's DistNumber and ItemCode from list
            // before the loop, so those never become sub-lines of the parent.
            SimpleBusinessItem batch = putToCopy(list, value);
            foreach (var sbi in list)
            {
                batch.SubLines.Add(sbi);
            }
            return new List<SimpleBusinessItem> { batch };
        }

        /// <summary>
        /// Shared builder for the copy endpoints. It picks a copy mode from the request header and
        /// sets warehouse codes. It can then fill base-document, serial and authorisation data,
        /// store the records in the user or system session object and format them. Base-document
        /// data is filled before findAuthorisationNumberByBatch adds sub-lines, and the records are
        /// stored before they are formatted.
        /// </summary>
        private List<SimpleBusinessItem> getCopyObject(bool newNumber, Validation validation, BusinessItem value, bool addedByUser, bool getByFullScope, bool updateBaseDocFields)
        {
            List<SimpleBusinessItem> generatedBatchesObject;

            // The mode is chosen with the first match winning. IsByDistnumber with newNumber sums
            // stock per DistNumber; location mode builds one parent record; without UoM mode, item
            // batches are split directly. In UoM mode, code 'n' or newNumber appends a template
            // for the request to the split batches, and otherwise the first-batch-only split is
            // used.
            if ((value.Header.GetValue<bool?>("IsByDistnumber") ?? false) == true && newNumber)
                generatedBatchesObject = copyBatchesByDistnumber(newNumber, validation, value);
            else if (value.Header.GetValue<bool>("UomBatchModeLocation"))
                generatedBatchesObject = copyLocationBatches(newNumber, validation, value);
            else if (!value.Header.GetValue<bool>("UomBatchMode"))
                generatedBatchesObject = copyItemBatches(newNumber, validation, value);
            else
            {
                if (value.Header.GetValue<string>("NewNumberExisting").Equals("n") || newNumber)
                {
                    generatedBatchesObject = copyItemBatches(false, validation, value);
                    // putToCopy removes any generated entry with the request's DistNumber and
                    // ItemCode before the template is appended, so that pair is represented only
                    // by the template.
                    generatedBatchesObject.Add(putToCopy(generatedBatchesObject, value));
                }
                else
                    generatedBatchesObject = copyItemBatches(true, validation, value);
            }
            // DocumentDescription.ChangeScope receives two alternatives: the first sets every
            // record's WhsCode from the request header (empty string when absent), and the second
            // copies the first record's WhsCode to all records.
            if (generatedBatchesObject.Count > 0)
                DocumentDescription.ChangeScope(
                    () => generatedBatchesObject.ForEach(item => item.Header.Set("WhsCode", value.Header.GetValue("WhsCode", ""))),
                    () => generatedBatchesObject.ForEach(item => item.Header.Set("WhsCode", generatedBatchesObject.First().Header.GetValue("WhsCode", "")))
                );

            foreach (var batch in generatedBatchesObject)
            {
                // The base-document lookup needs updateBaseDocFields and a DistNumber in the
                // record's properties. The serial-number block then replaces SerialNumber,
                // exportedQty (OnHandQty read as int) and WhsCode with values from the batch found
                // by serial number.
                if (updateBaseDocFields && batch.Properties.Get("DistNumber") != null)
                {
                    findBaseDoc(validation, batch);
                    if (IntegraSapAddonSettings.Current.SerialNumberManagingEnabled)
                    {
                        var serialObject = FindBatchBySerialNumber(batch.Properties.GetValue<string>("DistNumber"), batch.Properties.GetValue<string>("ItemCode"));
                        batch.Properties["SerialNumber"] = serialObject.Header.GetValue<string>("SerialNumber");
                        batch.Properties["exportedQty"] = serialObject.Header.GetValue<int>("OnHandQty");
                        batch.Properties["WhsCode"] = serialObject.Header.GetValue<string>("WhsCode");
                    }
                }
            }

            // Only the first record receives the per-sub-line records from
            // findAuthorisationNumberByBatch.
            if (updateBaseDocFields && generatedBatchesObject.Count > 0)
                findAuthorisationNumberByBatch(validation, generatedBatchesObject.First(), value);
            // addedByUser decides the store: user-added records go to the session object and
            // others to the system session object, both with an empty list as the third argument.
            if (addedByUser)
                addToSessionObject(value, generatedBatchesObject, new List<SimpleBusinessItem>());
            else
                addToSystemSessionObject(value, generatedBatchesObject, new List<SimpleBusinessItem>());

            // getByFullScope chooses between full and short formatting of the stored records.
            if (getByFullScope)
                formatBatchProperties(value, generatedBatchesObject);
            else
                formatBatchPropertiesShort(value, generatedBatchesObject);
            return generatedBatchesObject;
        }

        /// <summary>
        /// Copies batches for a request flagged with a wrong number, always with newNumber false.
        /// Outside UoM mode, the copied list serves only as the list argument of putToCopy, so the
        /// response is one template for the request. In UoM mode, the copied records are returned
        /// as they are.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/WrongNumberLoysde")]
        public List<SimpleBusinessItem> PutWrongNumberLoysde([FromBody] BusinessItem value)
        {
            List<SimpleBusinessItem> list;
            // The validation object is created with the serial-number setting and passed through
            // every copy step.
            Validation v = new Validation((bool)IntegraSapAddonSettings.Current.SerialNumberManagingEnabled);

            if (!value.Header.GetValue<bool>("UomBatchMode"))
                list = new List<SimpleBusinessItem> { putToCopy(copyGeneratedSubLinesToSessionObject(false, v, value), value) };
            else
                list = copyGeneratedSubLinesToSessionObject(false, v, value);
            return list;
        }

        /// <summary>
        /// Returns the request unchanged apart from the master-data and serial-number settings
        /// written into its header.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/Prop")]
        public List<SimpleBusinessItem> PutProp([FromBody] BusinessItem value)
        {
            Set(value.Header, "MasterDataManagingEnabled", IntegraSapAddonSettings.Current.MasterDataManagingEnabled);
            Set(value.Header, "SerialNumberManagingEnabled", IntegraSapAddonSettings.Current.SerialNumberManagingEnabled);
            return new List<SimpleBusinessItem> { value };
        }

        /// <summary>
        /// Writes the serial-number setting into the header, then returns only that header, passed
        /// through MakeAutoDeepClone into a new record; the request's sub-lines are not included.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/PropDist")]
        public List<SimpleBusinessItem> PutPropDist([FromBody] BusinessItem value)
        {
            Set(value.Header, "SerialNumberManagingEnabled", IntegraSapAddonSettings.Current.SerialNumberManagingEnabled);
            var response = new List<SimpleBusinessItem> { new SimpleBusinessItem { Header = value.Header.MakeAutoDeepClone() } };

            return response;
        }

        /// <summary>
        /// NewNumberExisting 'b' selects new-number mode, and IsGenerated (default false) chooses
        /// the user session store. GetByFullScope defaults to full formatting, and base-document
        /// fields are filled only when master data managing is on. Helper fields are added only in
        /// that setting combined with IsByDistnumber.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/PropCopy")]
        public List<SimpleBusinessItem> PutPropCopy([FromBody] BusinessItem value)
        {
            var MasterDataManagingEnabled = IntegraSapAddonSettings.Current.MasterDataManagingEnabled;
            var result = getCopyObject(value.Header.GetValue("NewNumberExisting", "").Equals("b"), new Validation(IntegraSapAddonSettings.Current.SerialNumberManagingEnabled),
                value, value.Header.GetValue("IsGenerated", false), value.Header.GetValue("GetByFullScope", true), MasterDataManagingEnabled);
            if (MasterDataManagingEnabled && value.Header.GetValue<bool>("IsByDistnumber"))
                addHelperFields(result);
            return result;
        }

        /// <summary>
        /// Returns the request as the first element. With IsByDistnumber and both distnumber and
        /// master-data managing on, the per-DistNumber summary record is appended and helper fields
        /// are added to the whole list, the request included. Otherwise, in plain item mode with
        /// SelectAll, the copyItemBatches output is handed to formatList with the request's
        /// ItemCode and is not added to the response.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/BatchPropLines")]
        public List<SimpleBusinessItem> PutBatchPropLines([FromBody] BusinessItem value)
        {
            var list = new List<SimpleBusinessItem> { value };
            var distnumberManagingEnabled = IntegraSapAddonSettings.Current.DistnumberManagingEnabled;
            var masterDataManagingEnabled = IntegraSapAddonSettings.Current.MasterDataManagingEnabled;
            var serialNumberManagingEnabled = IntegraSapAddonSettings.Current.SerialNumberManagingEnabled;

            if (value.Header.GetValue<bool>("IsByDistnumber") && distnumberManagingEnabled && masterDataManagingEnabled)
            {
                var vali = new Validation(serialNumberManagingEnabled);
                list.AddRange(copyBatchesByDistnumber(false, vali, value));
                addHelperFields(list);
            }
            else
            {
                if (!(bool)value.Header.GetValue<bool>("UomBatchModeLocation") && !(bool)value.Header.GetValue<bool>("UomBatchMode") && (bool)value.Header.GetValue<bool>("SelectAll"))
                {
                    formatList(list[0].Header.GetValue<string>("ItemCode"), copyItemBatches(false, new Validation(serialNumberManagingEnabled), value));
                }
            }

            return list;
        }

        /// <summary>
        /// Handles posted batch properties for a line, and the result starts as the request itself.
        /// In distnumber mode, an unvalidated request is replaced by freshly generated records. In
        /// the other modes, the request or its sub-lines are stored in the session object according
        /// to the mode flags.
        /// </summary>
        [HttpPost]
        [Route("api/BatchNumbers/BatchPropLines")]
        public List<SimpleBusinessItem> PostBatchPropLines([FromBody] BusinessItem value)
        {
            var vali = new Validation(IntegraSapAddonSettings.Current.SerialNumberManagingEnabled);
            var distnumberManagingEnabled = IntegraSapAddonSettings.Current.DistnumberManagingEnabled;
            var result = new List<SimpleBusinessItem>();

            result.Add(value);

            if (value.Header.GetValue<bool>("IsByDistnumber") && distnumberManagingEnabled)
            {
                // AddedQuantity is converted to stock units: the text goes through putComma and
                // double.Parse and is multiplied by the getNumPerMeasure factor. The product goes
                // through putComma and back to text, so 2 with a factor of 12 becomes 24 before
                // that final formatting.
                if (value.Header.GetValue<string>("AddedQuantity") != null)
                {
                    value.Header.Set("AddedQuantity"
                        , putComma(double.Parse(putComma(value.Header.GetValue<string>("AddedQuantity").ToString()))
                            * getNumPerMeasure(value.Header.GetValue<string>("UoMEntry"), value.Header.GetValue<string>("ItemCode")))
                        .ToString());
                }
                // An unvalidated request drops its sub-lines and the current result, then
                // regenerates records with newNumber false and no base-document update. The first
                // generated record gets the configured shipping-related UDF set to 'true', so
                // getCopyObject must return at least one record here or the index throws.
                if (!(bool)value.Header.GetValue<bool>("validated"))
                {
                    var getByFullScope = value.Header.GetValue<bool>("GetByFullScope");
                    value.SubLines.Clear();
                    result.Clear();
                    result.AddRange(getCopyObject(false, vali, value, value.Header.GetValue<bool>("IsGenerated"), getByFullScope, false));
                    result[0].Header.UDFields.SetValue(CylaLiaWMSConfigurationManager.Manager["CufShippingDocumentRelatedToReceipt"], "true");
                }
            }
            else
            {
                // With sub-lines present, what gets stored depends on the mode. Location mode with
                // 'n', UoM mode and SelectAll store the result list, and UoM with 'n' first
                // appends a template for the request. Any other case stores each sub-line wrapped
                // as its own record.
                if (value.SubLines.Count > 0)
                {
                    if ((bool)value.Header.GetValue<bool>("UomBatchModeLocation") && value.Header.GetValue<string>("NewNumberExisting").Equals("n"))
                        addToSessionObject(value, result, null);
                    else if ((bool)value.Header.GetValue<bool>("UomBatchMode"))
                        if (value.Header.GetValue<string>("NewNumberExisting").Equals("n"))
                        {
                            // A fresh empty list is passed, so putToCopy removes nothing.
                            result.Add(putToCopy(new List<SimpleBusinessItem>(), value));
                            addToSessionObject(value, result, null);
                        }
                        else
                            addToSessionObject(value, result, null);

                    else if ((bool)value.Header.GetValue<bool>("SelectAll"))
                        addToSessionObject(value, result, null);
                    else
                        addToSessionObject(value, getSubLinesFromBusinessItem(value), null);
                }
                else
                {

                    // Without sub-lines, location batches are generated with the global
                    // UomBatchMode setting as newNumber. The response becomes the request followed
                    // by every sub-line of the generated parents, while the full parents are
                    // stored.
                    var list = copyLocationBatches(IntegraSapAddonSettings.Current.UomBatchMode, vali, value);
                    result = toShort(new List<SimpleBusinessItem> { value }, list);

                    addToSessionObject(value, list, new List<SimpleBusinessItem>());
                }
            }
            return result;
        }

        /// <summary>
        /// Stores a simple batch selection, and nothing happens when AddedQuantity is zero or
        /// negative. With sub-lines and a positive SelectedNumPerMeasure, AddedQuantity is scaled
        /// to stock units and stored as text, so 3 with a factor of 6 becomes "18", before the
        /// request is stored with null lists. Otherwise the request is stored with an empty list
        /// and AddedQuantity unchanged.
        /// </summary>
        [HttpPost]
        [Route("api/BatchNumbers/BatchPropLines/Simple")]
        public void PostBatchPropLinesSimple([FromBody] BusinessItem value)
        {
            if (value.Header.GetValue<double>("AddedQuantity") <= 0)
                return;

            if (value.SubLines.Count > 0 && value.Header.GetValue<double>("SelectedNumPerMeasure") > 0)
            {
                value.Header.Set("AddedQuantity"
                    , (value.Header.GetValue<double>("AddedQuantity")
                       * value.Header.GetValue<double>("SelectedNumPerMeasure"))
                    .ToString());
                addToSessionObject(value, null, null);
            }
            else
                addToSessionObject(value, new List<SimpleBusinessItem>(), null);
        }

        /// <summary>
        /// Copies existing batches with newNumber false, clears Generated and returns the request
        /// first, followed by the copied records. showReorder is true only when the select-all
        /// checkbox is not hidden and either UoM mode is on or IsByDistnumber parses as true.
        /// IsByDistnumber is parsed only when UoM mode is off, and then it must be boolean text.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/Existing")]
        public List<SimpleBusinessItem> PutExisting([FromBody] BusinessItem value)
        {
            var vali = new Validation(IntegraSapAddonSettings.Current.SerialNumberManagingEnabled);
            var hiddeSelectAll = IntegraSapAddonSettings.Current.HideSelectAllCheckBox;
            var copiedBatches = copyGeneratedSubLinesToSessionObject(false, vali, value);
            Set(value.Header, "Generated", false);
            Set(value.Header, "showReorder", (!hiddeSelectAll && ((bool)value.Header.GetValue<bool>("UomBatchMode") || bool.Parse(value.Header.GetValue<string>("IsByDistnumber")))));
            copiedBatches.Insert(0, value);
            return copiedBatches;
        }

        /// <summary>
        /// In location mode with master data managing, getCopyObject builds the records using the
        /// system store and base-document update. Helper fields are added, and the records are also
        /// passed to addToSessionObject. Without master data managing, copyLocationBatches output
        /// is stored without the base-document and formatting steps. Outside location mode,
        /// getCopyObject alone builds and stores the records, with helper fields added only for
        /// IsByDistnumber.
        /// </summary>
        private List<SimpleBusinessItem> copyGeneratedSubLinesToSessionObject(bool newnumber, Validation vali, BusinessItem value)
        {
            if (value.Header.GetValue<bool>("UomBatchModeLocation"))
            {
                var masterDataManagingEnabled = IntegraSapAddonSettings.Current.MasterDataManagingEnabled;

                if (masterDataManagingEnabled)
                {
                    var generatedBatchesObject = getCopyObject(newnumber, vali, value, false, value.Header.GetValue<bool>("GetByFullScope"), masterDataManagingEnabled);
                    addHelperFields(generatedBatchesObject);
                    var batches = generatedBatchesObject;
                    addToSessionObject(value, batches, null);
                    return batches;
                }
                var response = copyLocationBatches(newnumber, vali, value);
                addToSessionObject(value, response, null);
                return response;
            }
            else
            {
                var masterDataManagingEnabled = IntegraSapAddonSettings.Current.MasterDataManagingEnabled;
                var result = getCopyObject(newnumber, vali, value, false, value.Header.GetValue<bool>("GetByFullScope"), masterDataManagingEnabled);
                if (masterDataManagingEnabled && value.Header.GetValue<bool>("IsByDistnumber"))
                    addHelperFields(result);
                return result;
            }
        }

        /// <summary>
        /// Builds the records for leaving the batch dialog, always in new-number mode. An
        /// unvalidated, generated request whose IsGeneratedQuantity equals the parsed Quantity
        /// reuses copyGeneratedSubLinesToSessionObject. Every other case goes through getCopyObject
        /// without base-document update. The records are then stored with the request.
        /// </summary>
        [HttpPost]
        [Route("api/BatchNumbers/Exit")]
        public List<SimpleBusinessItem> ExitPost([FromBody] BusinessItem value)
        {
            List<SimpleBusinessItem> generatedBatchesObject;
            Validation v = new Validation(IntegraSapAddonSettings.Current.SerialNumberManagingEnabled);
            if (!value.Header.GetValue<bool>("Validated"))
            {
                // The Quantity text passes through putComma before double.Parse, and the
                // comparison is exact equality on doubles.
                if (value.Header.GetValue<bool>("IsGenerated").Equals(true) && value.Header.GetValue<double>("IsGeneratedQuantity") == double.Parse(putComma(value.Header.GetValue<string>("Quantity"))))
                    generatedBatchesObject = copyGeneratedSubLinesToSessionObject(true, v, value);
                else
                    generatedBatchesObject = getCopyObject(true, v, value, false, value.Header.GetValue<bool>("GetByFullScope"), false);
            }
            else
            {
                generatedBatchesObject = getCopyObject(true, v, value, false, value.Header.GetValue<bool>("GetByFullScope"), false);
            }
            // Unless isFootable is true, the header's OnHandQty is set. In UoM mode it becomes the
            // sum of sub-line quantities, each read as int, so the sum is an integer. Otherwise it
            // becomes AddedQuantity_as_double.
            if (!(value.Header.GetValue<bool?>("isFootable") ?? false))
                value.Header.Set("OnHandQty", IntegraSapAddonSettings.Current.UomBatchMode ? value.SubLines.Sum(x => x.GetValue<int>("Quantity")) : value.AddedQuantity_as_double);
            addToSessionObject(value, generatedBatchesObject, null);
            return generatedBatchesObject;
        }

        /// <summary>
        /// Returns the batch list for a line. In UoM mode with 'n', putToCopy builds a template for
        /// the request and removes the entries with the request's DistNumber and ItemCode from the
        /// list that is later returned; the request header is added to its own sub-lines and the
        /// template is stored. With master data managing and IsByDistnumber, only entries with the
        /// request's ItemCode and WMSLineNum are returned, with helper fields added.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/BatchList")]
        public List<SimpleBusinessItem> PutBatchList([FromBody] BusinessItem value)
        {
            var getByFullScope = value.Header.GetValue<bool>("GetByFullScope");
            var masterDataManagingEnabled = IntegraSapAddonSettings.Current.MasterDataManagingEnabled;
            List<SimpleBusinessItem> list = getBusinessItemListForBatchNumber(value, getByFullScope, false, value.Header.GetValue<bool?>("applyUserFilters") ?? false);
            // A missing AddedQuantity is set to the text '0'.
            if (value.Header.GetValue<string>("AddedQuantity") == null) value.Header.Set("AddedQuantity", "0");
            if (value.Header.GetValue<bool>("UomBatchMode") && (value.Header.GetValue<string>("NewNumberExisting").Equals("n")))
            {
                var subLineList = new List<SimpleBusinessItem> { putToCopy(list, value) };
                if (masterDataManagingEnabled)
                    addHelperFields(subLineList);
                value.SubLines.Add(value.Header);
                addToSessionObject(value, subLineList, new List<SimpleBusinessItem>());
            }
            if (masterDataManagingEnabled && value.Header.GetValue<bool>("IsByDistnumber"))
            {
                var sbiList = list.FindAll(sbi => sbi.Header.GetValue<string>("ItemCode").Equals(value.Header.GetValue("ItemCode", ""))
                && sbi.Header.GetValue<int>("WMSLineNum").Equals(value.Header.GetValue<int>("WMSLineNum")));
                addHelperFields(sbiList);
                return sbiList;
            }
            return list;
        }

        /// <summary>
        /// Narrows a batch list by manufacturer according to the CTSelectedManufacturer2 setting.
        /// In lines mode, a batch is removed when a request sub-line has the same ItemCode but a
        /// different firm catalog number, compared in lower case. In document mode, only batches
        /// whose BatchAttr2Str equals the document's firm code are kept, using the OPOR firm-code
        /// key when the header has it and the OPDN key otherwise.
        /// </summary>
        private void BatchFilterByFirmCatalogNumber(List<SimpleBusinessItem> list, BusinessItem value)
        {
            var selectedBatches = CylaLiaWMSConfigurationManager.Manager["CTSelectedManufacturer2"];
            if (selectedBatches.Equals(GeneralParamsDict.manufacturerSelectedOnLines))
                list.RemoveAll(v => value.SubLines.Exists(p => p.Header.GetValue<string>("ItemCode").Equals(v.Header.GetValue<string>("ItemCode")) &&
                !p.Header.GetValue<string>(ConfigurationKeys.OINV_FirmCatlNum).ToLower().Equals(v.Header.GetValue<string>(ConfigurationKeys.OITM_firmCatalogNumber).ToLower())));

            if (value.Header.GetValue<string>(ConfigurationKeys.OPOR_firmCode) != null)
            {
                if (selectedBatches.Equals(GeneralParamsDict.manufacturerSelectedOnDocument))
                    list.RemoveAll(v => !v.Header.GetValue<string>("BatchAttr2Str").ToLower().Equals(value.Header.GetValue<string>(ConfigurationKeys.OPOR_firmCode).ToLower()));
            }
            else if (selectedBatches.Equals(GeneralParamsDict.manufacturerSelectedOnDocument))
                list.RemoveAll(v => !v.Header.GetValue<string>("BatchAttr2Str").ToLower().Equals(value.Header.GetValue<string>(ConfigurationKeys.OPDN_firmCode).ToLower()));
        }

        /// <summary>
        /// Returns batch info from SimpleBatchNumbersWrapper and sets Quantity on the first record
        /// only. The value is the request's Quantity parsed as double, or that record's OnHandQty
        /// when the request value's text is empty. The request's Quantity must be non-null, because
        /// ToString is called on it.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/BatchList/Simple")]
        public List<SimpleBusinessItem> PutBatchListSimple([FromBody] BusinessItem value)
        {
            SimpleBatchNumbersWrapper wrapper = new SimpleBatchNumbersWrapper();
            List<SimpleBusinessItem> list = wrapper.getBatchesInfo(value);
            if (list.Count > 0)
            {
                if (string.IsNullOrEmpty(value.Header["Quantity"].ToString()))
                    list[0].Header["Quantity"] = list[0].Header.GetValue<double>("OnHandQty");
                else
                    list[0].Header["Quantity"] = double.Parse(value.Header["Quantity"].ToString());
            }
            return list;
        }

        /// <summary>
        /// Wraps each request sub-line as the Header of a new record, one record per sub-line in
        /// the same order.
        /// </summary>
        private List<SimpleBusinessItem> getSubLinesFromBusinessItem(BusinessItem value)
        {
            List<SimpleBusinessItem> list = new List<SimpleBusinessItem>();
            foreach (var sub in value.SubLines)
                list.Add(new SimpleBusinessItem() { Header = sub });
            return list;
        }

        /// <summary>
        /// Appends every sub-line of the full records to short1 and returns short1 itself, so the
        /// caller's list is changed rather than copied.
        /// </summary>
        private List<SimpleBusinessItem> toShort(List<SimpleBusinessItem> short1, List<SimpleBusinessItem> full)
        {
            List<SimpleBusinessItem> list = short1;
            foreach (var item in full)
            {
                list.AddRange(item.SubLines);
            }
            return list;
        }

        /// <summary>
        /// Looks up an ABSEntry for a number in the system session object. Records whose DistNumber
        /// equals the request's are scanned in order, and in each the FindNumber container's
        /// sub-lines are searched for the first line with the same ItemSerial, LocationSerial and
        /// WMSLineNum. The first hit returns its ABSEntry, possibly null, and no hit returns null.
        /// </summary>
        [HttpPost]
        [Route("api/BatchNumbers/Post")]
        public int? FindIdForNumber([FromBody] BusinessItem value)
        {
            string distNumber = value.GetValue<string>("DistNumber");
            var list = getSystemSessionObjectList().FindAll(bi => ((BusinessItemBase)bi).Header.GetValue<string>("DistNumber").Equals(distNumber));
            foreach (var item in list)
            {
                var result = item.Header.GetValue<SubBusinessItemContainer>("FindNumber").SubLines.Find(
                    line => line.GetValue<int>("ItemSerial") == value.GetValue<int>("ItemSerial")
                    && line.GetValue<int>("LocationSerial") == value.GetValue<int>("LocationSerial")
                    && line.GetValue<int>("WMSLineNum") == value.GetValue<int>("WMSLineNum")
                    );
                if (result != null)
                    return result.GetValue<int?>("ABSEntry");
            }
            return null;
        }

        /// <summary>
        /// Stores the request's sub-lines as they are, with an empty list as the third argument.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/Back")]
        public void PutBack([FromBody] BusinessItem value)
        {
            addToSessionObject(value, value.SubLines, new List<SimpleBusinessItem>());
        }

        /// <summary>
        /// Removes matching entries through deleteFromObjectConditionaly. The first delegate maps
        /// true to Continue and false to Break. The predicate matches an entry with the same
        /// ItemSerial, LocationSerial and WMSLineNum as the request, and also any entry whose
        /// Quantity is 0, whatever its keys. The number returned is the value the helper reports,
        /// or 0 when it reports null.
        /// </summary>
        [HttpDelete]
        [Route("api/BatchNumbers/Remove")]
        public int DeleteRemove([FromBody] SubBusinessItem value)
        {
            var response = deleteFromObjectConditionaly((condition) => condition ? Condition.Easy.Types.continueLoop.Continue : Condition.Easy.Types.continueLoop.Break,
                                                        sbi => (value.Properties.GetValue<int>("ItemSerial") == sbi.Header.GetValue<int>("ItemSerial")
                                                                && value.Properties.GetValue<int>("LocationSerial") == sbi.Header.GetValue<int>("LocationSerial")
                                                                && value.Properties.GetValue<int>("WMSLineNum") == sbi.Header.GetValue<int>("WMSLineNum")
                                                                )
                                                            || (sbi.Header.GetValue<double>("Quantity") == 0)
                                                       );

            if (response != null)
                return response.Value;

            return 0;
        }

        /// <summary>
        /// Turns one sub-line into a batch record; with newSerialNumber false, doubleClicked is
        /// cleared and _putToNew does the work. Otherwise, when distnumber managing is on and
        /// ItemCode is not empty, the batch is looked up by DistNumber and ItemCode and its data is
        /// merged with the request's keys. In other cases the sub-line is copied as a new number.
        /// The new-serial path always returns a one-element list built by putToCopy.
        /// </summary>
        private List<SimpleBusinessItem> putToNew(bool newSerialNumber, Validation vali, SubBusinessItem item, bool fromExisting)
        {
            var value = item.Properties;
            if (newSerialNumber)
            {
                SubBusinessItem sbi;
                SimpleBusinessItem batch;
                double batchQty;
                var distnumberManagingEnabled = IntegraSapAddonSettings.Current.DistnumberManagingEnabled;
                var serialNumberManagingEnabled = IntegraSapAddonSettings.Current.SerialNumberManagingEnabled;
                // ItemCode must be non-null here, because Equals is called on it; an empty
                // ItemCode takes the new-number branch.
                if (distnumberManagingEnabled && !value.GetValue<string>("ItemCode").Equals(""))
                {
                    var batchFromList = FindBatchBySerialNumber(value.GetValue<string>("DistNumber"), value.GetValue<string>("ItemCode"));
                    // A missing or empty AllocatedQty is filled from the validation's quantity for
                    // this DistNumber, warehouse and item.
                    if (string.IsNullOrEmpty(value.GetValue<string>("AllocatedQty")))
                        value.Set("AllocatedQty", vali.GetQuantityByDistnumberAndWhsAndItemCode(value.GetValue<string>("DistNumber"), value.GetValue<string>("WhsCode"), value.GetValue<string>("ItemCode")));
                    // When the lookup result is not a SimpleBusinessItem, a record is built from
                    // the sub-line's own properties instead, and find then works on that record.
                    batch = batchFromList as SimpleBusinessItem ?? new SimpleBusinessItem() { Properties = item.ToDictionary() };
                    find(value.GetValue<string>("DistNumber"), value.GetValue<string>("ItemCode"), vali, batch, fromExisting);
                    batchQty = value.GetValue<double>("Quantity");
                    SapBusinessOjects.RestoreStatics();
                    // UomBatchMode is saved and forced to true while the record below is built,
                    // then set back to the saved value.
                    var ubme = IntegraSapAddonSettings.Current.UomBatchMode;
                    IntegraSapAddonSettings.Current.UomBatchMode = true;
                    // The keys mix batch data (item, warehouse, expiry, manufacturing and lot
                    // data, ABSEntry, SerialNumber) with request data (quantity, serial keys, bin,
                    // pallet and flags). AvailableQuantity reads the batch field named by the
                    // FreeBatchFieldName setting.
                    sbi = new SubBusinessItem()
                    {
                        Properties = new BusinessProperties()
                        {
                            ["ItemCode"] = batch.Header.GetValue<string>("ItemCode"),
                            ["WhsCodeShip"] = batch.Header.GetValue<string>("WhsCode"),
                            ["DistNumber"] = batch.Header.GetValue<string>("DistNumber"),
                            ["Quantity"] = batchQty,
                            ["doubleClicked"] = (value.GetValue<bool?>("doubleClicked") ?? false),
                            ["AvailableQuantity"] = (double)(batch.Header.GetValue<double>(IntegraSapAddonSettings.Current.FreeBatchFieldName)),
                            ["Status"] = 0,
                            ["WhsCode"] = value.GetValue<string>("WhsCode"),
                            ["ExpirationDate"] = (DateTime)batch.Header.GetValue<DateTime>("ExpDate"),
                            ["AllocatedQty"] = value.GetValue<string>("AllocatedQty"),
                            ["MnfDate"] = batch.Header.GetValue<DateTime>("MnfDate"),
                            ["InDate"] = batch.Header.GetValue<DateTime>("InDate"),
                            ["MnfSerial"] = batch.Header.GetValue<string>("MnfSerial"),
                            ["LotNumber"] = batch.Header.GetValue<string>("LotNumber"),
                            ["ItemSerial"] = value.GetValue<int>("ItemSerial"),
                            ["LocationSerial"] = value.GetValue<int>("LocationSerial"),
                            ["WMSLineNum"] = value.GetValue<int>("WMSLineNum"),
                            ["WMSSubLineNum"] = value.GetValue<int>("WMSSubLineNum"),
                            ["ABSEntry"] = batch.Properties.Get("ABSEntry"),
                            ["BinCode"] = value.GetValue<string>("BinCode"),
                            ["PalletCode"] = value.GetValue<string>("PalletCode"),
                            ["manager"] = value.GetValue<string>("manager"),
                            ["fIFO"] = value.GetValue<string>("fIFO"),
                            ["isExistingBatch"] = value.GetValue<bool>("isExistingBatch"),
                            ["isExistingNumber"] = value.GetValue<bool>("isExistingNumber"),
                            ["isranged"] = value.GetValue<string>("isranged"),
                            ["SerialNumber"] = batch.Properties.Get("SerialNumber")
                        }
                    };
                    IntegraSapAddonSettings.Current.UomBatchMode = ubme;
                }
                else
                {
                    sbi = new SubBusinessItem()
                    {
                        Properties = item.ToDictionary()
                    };
                    // The copied sub-line is marked as a new number, neither an existing number
                    // nor an existing batch.
                    Set(sbi.Properties, "isExistingNumber", false);
                    Set(sbi.Properties, "newnumber", true);
                    Set(sbi.Properties, "isExistingBatch", false);
                }

                // With distnumber and serial-number managing both on, an empty SerialNumber is
                // looked up by DistNumber and ItemCode through BatchNumbersWrapper.
                if (distnumberManagingEnabled && serialNumberManagingEnabled)
                {
                    string serialnumber = sbi.Properties.Get("SerialNumber");
                    if (string.IsNullOrEmpty(serialnumber))
                    {
                        BatchNumbersWrapper wrapper = new BatchNumbersWrapper();
                        serialnumber = wrapper.getSerialNumberByOItl(sbi.Properties.Get("DistNumber"), sbi.Properties.GetValue<string>("ItemCode"));
                        sbi.Properties.Set("SerialNumber", serialnumber);
                    }
                }

                // An empty list is passed, so putToCopy removes nothing before building the
                // record.
                return new List<SimpleBusinessItem> { putToCopy(new List<SimpleBusinessItem>(), sbi.Properties) };
            }
            else
            {
                value.Set("doubleClicked", false);
                return _putToNew(vali, value);
            }
        }

        /// <summary>
        /// Runs the batch info query for the header's product, batch and firm codes and sorts the
        /// result with no dialog filters. Without a Top value, the limit comes from the configured
        /// default result-limit key, and the text '-1' is parsed when that setting is absent.
        /// </summary>
        [CheckContext]
        public List<SimpleBusinessItem> CheckFilters(BusinessItem value, string searchPhrase)
        {
            int top;
            // The ?? falls back to the Model key only when the configuration key constant is null.
            if (value.Header.Get("Top") == null)
                top = int.Parse(CylaLiaWMSConfigurationManager.Manager.GetValue(ConfigurationKeys.WMS_WebAPI_BatchNumbers_DefaultResultLimit ?? CylaLia.WebAPI.Model.ConfigurationKeys.BatchNumbersDefaultResultLimit, "-1"));
            else
                top = value.Header.GetValue<int>("Top");
            List<SimpleBusinessItem> records = BatchInfoQuery(value.Header.GetValue<string>("ProductCode"), value.Header.GetValue<string>("BatchCode"), value.Header.GetValue<string>("FirmCode"), top, searchPhrase);
            records.Sort((x, y) => BatchNumbersOrderByClauses(x, y, null));
            return records;
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal: a'b becomes
        /// a''b, and null stays null.
        /// </summary>
        private static string escapeSqlValue(string text)
        {
            return text?.Replace("'", "''");
        }

        /// <summary>
        /// Builds a SELECT of item-group codes from OITM joined with OITB and ITM1. The WHERE part
        /// combines an item-code IN clause, an item-group IN clause joined by OR, an item-type
        /// condition on U_SZ_IDTwr, and a U_SZ_BWSer condition when exactly one of ManagedBalser
        /// and ManagedSerial is true. Codes are quoted after escapeSqlValue, and a null or empty
        /// list adds no IN clause.
        /// </summary>
        private string constructQuery(List<OITM> items, Dictionary<String, SByteArray> dict, List<OITB> itemsGroups)
        {
            var inClauseString = items != null ? $"'{string.Join("','", items.Select(item => escapeSqlValue(item.ItemCode)))}'" : null;
            var inClauseGroupString = itemsGroups != null ? $"'{string.Join("','", itemsGroups.Select(item => escapeSqlValue(item.ItemCode)))}'" : null;
            var itemCodesString = items != null && items.Count > 0 ? "T1.ItemCode IN (" + inClauseString + ")" : null;
            var itemsGroupsString = itemsGroups != null && itemsGroups.Count > 0 ? "T2.ItmsGrpCod IN (" + inClauseGroupString + ")" : null;
            var itemTypeIdsList = "";
            // Confectionary contributes type 2 and Material types 1 and 3, so with both the list
            // is '2,1,3'. With no item or group clause this gives 'T2.U_SZ_IDTwr IN ( 2,1,3)', and
            // when only ManagedBalser is set, ' AND U_SZ_BWSer = 'Y'' is appended.
            if (dict[BatchNumberDialog.YesNoValues.Confectionary].IsTrue)
                itemTypeIdsList += "2";
            if (dict[BatchNumberDialog.YesNoValues.Material].IsTrue)
            {
                if (itemTypeIdsList.Length > 0)
                    itemTypeIdsList += ",";
                itemTypeIdsList += "1,3";
            }
            var itemTypeIdsString = itemTypeIdsList.Length > 0 ? "T2.U_SZ_IDTwr IN ( " + itemTypeIdsList + ")" : null;
            var whereString = "";
            if (itemCodesString != null)
                whereString += itemCodesString;
            if (itemsGroupsString != null)
                whereString += !string.IsNullOrWhiteSpace(whereString) ? " OR " + itemsGroupsString : itemsGroupsString;
            // When a clause already exists, the type condition is appended with AND and paired by
            // OR with the group clause.
            if (itemTypeIdsString != null)
                whereString += !string.IsNullOrWhiteSpace(whereString) ? " AND ((" + itemTypeIdsString + ") " + " OR " + "( " + itemsGroupsString + "))" : itemTypeIdsString;
            if (dict[BatchNumberDialog.YesNoValues.ManagedBalser].IsTrue && !dict[BatchNumberDialog.YesNoValues.ManagedSerial].IsTrue)
            {
                whereString = !string.IsNullOrWhiteSpace(whereString) ? whereString + " AND U_SZ_BWSer = 'Y'" : "U_SZ_BWSer = 'Y'";
            }
            if (dict[BatchNumberDialog.YesNoValues.ManagedSerial].IsTrue && !dict[BatchNumberDialog.YesNoValues.ManagedBalser].IsTrue)
            {
                whereString = !string.IsNullOrWhiteSpace(whereString) ? whereString + " AND U_SZ_BWSer = 'N'" : "U_SZ_BWSer = 'N'";
            }
            return "SELECT m.itmsGrpCod " +
                "FROM OITM m " +
                "JOIN OITB t2 ON (m.itmsGrpCod = t2.itmsGrpCod) " +
                "JOIN ITM1 t1 ON (m.ItemCode = t1.ItemCode) " +
                "WHERE " + whereString;
        }
        /// <summary>
        /// Filters batches through the dialog filters. The filters are first normalised, then the
        /// item-code and item-group user filters are mapped to OITM and OITB records. A group-code
        /// query is built, sent through MessageSender under 'MR/QueryBW' and run, and its group
        /// codes replace the saved ItemGroup user filter. Finally the batch info query runs,
        /// zero-quantity rows may be removed, and the result is sorted with the filters.
        /// </summary>
        [CheckContext]
        public List<SimpleBusinessItem> PostCheckFilters(BusinessItem value, string searchPhrase, [FromBody] Dictionary<String, SByteArray> filters)
        {
            GT_CT_FORMAT_SET format = IntegraSapAddonSettings.getFormatSettingsInstance();
            // When neither Material nor Confectionary is set, both are derived from the format
            // settings: each is enabled unless its format id is -1, and the call returns an empty
            // list when both are -1.
            if (!(bool)filters[BatchNumberDialog.YesNoValues.Material].NotNull.IsTrue && !(bool)filters[BatchNumberDialog.YesNoValues.Confectionary].NotNull.IsTrue)
            {
                if (format.U_IDT_Mat.Equals(-1) && format.U_IDT_Ind.Equals(-1)) {
                    return new List<SimpleBusinessItem>();
                }
                if (format.U_IDT_Mat.Equals(-1)) {
                    filters[BatchNumberDialog.YesNoValues.Material].IsTrue = false;
                } else
                {
                    filters[BatchNumberDialog.YesNoValues.Material].IsTrue = true;
                }
                if (format.U_IDT_Ind.Equals(-1)) {
                    filters[BatchNumberDialog.YesNoValues.Confectionary].IsTrue = false;
                } else
                {
                    filters[BatchNumberDialog.YesNoValues.Confectionary].IsTrue = true;
                }
            }
            // If neither managed flag is set, both become true; otherwise an unset one becomes
            // false, so constructQuery adds a U_SZ_BWSer condition only when exactly one was
            // chosen.
            if (!(bool)filters[BatchNumberDialog.YesNoValues.ManagedBalser].NotNull.IsTrue && !(bool)filters[BatchNumberDialog.YesNoValues.ManagedSerial].NotNull.IsTrue)
            {
                filters[BatchNumberDialog.YesNoValues.ManagedBalser].IsTrue = true;
                filters[BatchNumberDialog.YesNoValues.ManagedSerial].IsTrue = true;
            } else
            {
                if (!(bool)filters[BatchNumberDialog.YesNoValues.ManagedBalser].NotNull.IsTrue)
                {
                    filters[BatchNumberDialog.YesNoValues.ManagedBalser].IsTrue = false;
                }
                if (!(bool)filters[BatchNumberDialog.YesNoValues.ManagedSerial].NotNull.IsTrue) {
                    filters[BatchNumberDialog.YesNoValues.ManagedSerial].IsTrue = false;
                }
            }
            // With neither SystemItems nor InventoryItems set, nothing is returned; otherwise an
            // unset one is made false.
            if (!(bool)filters[BatchNumberDialog.YesNoValues.SystemItems].NotNull.IsTrue && !(bool)filters[BatchNumberDialog.YesNoValues.InventoryItems].NotNull.IsTrue)
            {
                return new List<SimpleBusinessItem>();
            } else
            {
                if (!(bool)filters[BatchNumberDialog.YesNoValues.SystemItems].NotNull.IsTrue)
                {
                    filters[BatchNumberDialog.YesNoValues.SystemItems].IsTrue = false;
                }
                if (!(bool)filters[BatchNumberDialog.YesNoValues.InventoryItems].NotNull.IsTrue)
                {
                    filters[BatchNumberDialog.YesNoValues.InventoryItems].IsTrue = false;
                }
            }
            var itemCodes = UserFilters.GetAll().GetSingleOrDefaults(BatchNumberDialog.InputFields.ItemCode)?.Value;
            var itemsGroups = UserFilters.GetAll().GetSingleOrDefaults(BatchNumberDialog.ComboBoxes.ItemGroup)?.Value;
            List<OITM> itemCodesList = null;
            List<OITB> itemsGroupsList = null;
            OITM mapedItemCodes;
            OITB mapedItemGroups;
            if (itemCodes != null)
            {
                // Only the whole string is trimmed, so spaces after commas stay in each code.
                // Codes the UDO handler cannot find under the 'OITM%' key are skipped.
                var codes = itemCodes.Trim().Split(',');
                itemCodesList = new List<OITM>();
                foreach (string code in codes.ToList())
                {
                    if (UDO_BWMaterialAdvisor_Handler.Current.GetByKey("OITM%" + code, out mapedItemCodes))
                    {
                        itemCodesList.Add(mapedItemCodes);
                    }
                }
            }
            // An empty group filter leaves itemsGroupsList null, which constructQuery treats as no
            // group clause.
            if (itemsGroups != null && !(itemsGroups.Equals("")))
            {
                var groups = itemsGroups.Split(',');
                itemsGroupsList = new List<OITB>();
                foreach (string group in groups.ToList())
                {
                    if (UDO_BWMaterialAdvisor_Handler.Current.GetByKey("OITB%" + group, out mapedItemGroups)) {
                        itemsGroupsList.Add(mapedItemGroups);
                    }
                }
            }
            string query = constructQuery(itemCodesList, filters, itemsGroupsList);
            Model.AppEngine.MessageSender.SendMessage("MR/QueryBW", query);

            // No rows means an empty result. Otherwise the returned codes, joined by commas,
            // overwrite or create the ItemGroup user filter and are saved before the batch query
            // runs.
            IEnumerable<long> results = DatabaseContext.SingleQuery<IEnumerable<long>>(query);
            if (results.Count() != 0)
            {
                var groupCodes = new List<string>();
                foreach (long groupCode in results)
                {
                    groupCodes.Add(groupCode.ToString());
                }
                UserFilters newFilters;
                if (UserFilters.GetAll().GetSingleOrDefaults(BatchNumberDialog.ComboBoxes.ItemGroup) != null)
                {
                    newFilters = UserFilters.GetAll().Update(BatchNumberDialog.ComboBoxes.ItemGroup, string.Join(",", groupCodes), null, IfNotExist.Ignore);
                }
                else
                {
                    newFilters = UserFilters.GetAll().Add(BatchNumberDialog.ComboBoxes.ItemGroup, string.Join(",", groupCodes));
                }
                newFilters.Save();
            }
            else
            {
                return new List<SimpleBusinessItem>();
            }
            // The result limit follows the same rule as in CheckFilters.
            int top;
            if (value.Header.Get("Top") == null)
                top = int.Parse(CylaLiaWMSConfigurationManager.Manager.GetValue(ConfigurationKeys.WMS_WebAPI_BatchNumbers_DefaultResultLimit ?? CylaLia.WebAPI.Model.ConfigurationKeys.BatchNumbersDefaultResultLimit, "-1"));
            else
                top = value.Header.GetValue<int>("Top");
            List<SimpleBusinessItem> response = BatchInfoQuery(value.Header.GetValue<string>("ProductCode"), value.Header.GetValue<string>("BatchCode"), value.Header.GetValue<string>("FirmCode"), top, searchPhrase);

            // When zero quantities are hidden and ProductCode parses as an int, each candidate
            // with that item code is checked; when a warehouse is given, the candidate must also
            // match it, ignoring case. If the candidate's Quantity is 0, the rows whose
            // LineNumberPrevoiusFetch equals its LineNumber are removed. FindAll returns a new
            // list, so RemoveAll can change response while the loop runs.
            if (filters[BatchNumberDialog.YesNoValues.ShowZeroQuantity].IsFalse)
            {
                if (int.TryParse(value.Header.GetValue<string>("ProductCode"), out int itemCode))
                {
                    foreach (SimpleBusinessItem sbi in response.FindAll(candidate =>
                            value.Header.GetValue<string>("WhsCode") == null
                            ? candidate.Header.GetValue<int>("ItemCode") == itemCode
                            : candidate.Header.GetValue<int>("ItemCode") == itemCode && candidate.Header.GetValue<string>("WhsCode").ToLower().Equals(value.Header.GetValue<string>("WhsCode").ToLower())
                        ))
                    {
                        response.RemoveAll(x => (sbi.Header.GetValue<int>("LineNumber") == x.Header.GetValue<int>("LineNumberPrevoiusFetch")) && (sbi.Header.GetValue<double>("Quantity") == 0));
                    }
                }
            }
            // Sorting uses BatchNumbersOrderByClauses with the normalised filters.
            response.Sort((x, y) => BatchNumbersOrderByClauses(x, y, filters));
            return response;
        }

        /// <summary>
        /// Same steps as PostCheckFilters, for a PUT request: filter normalisation, item and group
        /// mapping, the group-code query that rewrites the saved ItemGroup filter, the batch info
        /// query, zero-quantity removal and sorting.
        /// </summary>
        [CheckContext]
        public List<SimpleBusinessItem> PutCheckFilters(BusinessItem value, string searchPhrase, [FromBody] Dictionary<String, SByteArray> filters)
        {
            GT_CT_FORMAT_SET format = IntegraSapAddonSettings.getFormatSettingsInstance();
            if (!(bool)filters[BatchNumberDialog.YesNoValues.Material].NotNull.IsTrue && !(bool)filters[BatchNumberDialog.YesNoValues.Confectionary].NotNull.IsTrue)
            {
                if (format.U_IDT_Mat.Equals(-1) && format.U_IDT_Ind.Equals(-1))
                {
                    return new List<SimpleBusinessItem>();
                }
                if (format.U_IDT_Mat.Equals(-1))
                {
                    filters[BatchNumberDialog.YesNoValues.Material].IsTrue = false;
                }
                else
                {
                    filters[BatchNumberDialog.YesNoValues.Material].IsTrue = true;
                }
                if (format.U_IDT_Ind.Equals(-1))
                {
                    filters[BatchNumberDialog.YesNoValues.Confectionary].IsTrue = false;
                }
                else
                {
                    filters[BatchNumberDialog.YesNoValues.Confectionary].IsTrue = true;
                }
            }
            // The managed flags follow the both-or-one rule, which decides whether the query
            // restricts U_SZ_BWSer.
            if (!(bool)filters[BatchNumberDialog.YesNoValues.ManagedBalser].NotNull.IsTrue && !(bool)filters[BatchNumberDialog.YesNoValues.ManagedSerial].NotNull.IsTrue)
            {
                filters[BatchNumberDialog.YesNoValues.ManagedBalser].IsTrue = true;
                filters[BatchNumberDialog.YesNoValues.ManagedSerial].IsTrue = true;
            } else
            {
                if (!(bool)filters[BatchNumberDialog.YesNoValues.ManagedBalser].NotNull.IsTrue)
                {
                    filters[BatchNumberDialog.YesNoValues.ManagedBalser].IsTrue = false;
                }
                if (!(bool)filters[BatchNumberDialog.YesNoValues.ManagedSerial].NotNull.IsTrue)
                {
                    filters[BatchNumberDialog.YesNoValues.ManagedSerial].IsTrue = false;
                }
            }
            if (!(bool)filters[BatchNumberDialog.YesNoValues.SystemItems].NotNull.IsTrue && !(bool)filters[BatchNumberDialog.YesNoValues.InventoryItems].NotNull.IsTrue)
            {
                return new List<SimpleBusinessItem>();
            } else
            {
                if (!(bool)filters[BatchNumberDialog.YesNoValues.SystemItems].NotNull.IsTrue)
                {
                    filters[BatchNumberDialog.YesNoValues.SystemItems].IsTrue = false;
                }
                if (!(bool)filters[BatchNumberDialog.YesNoValues.InventoryItems].NotNull.IsTrue)
                {
                    filters[BatchNumberDialog.YesNoValues.InventoryItems].IsTrue = false;
                }
            }
            var itemCodes = UserFilters.GetAll().GetSingleOrDefaults(BatchNumberDialog.InputFields.ItemCode)?.Value;
            var itemsGroups = UserFilters.GetAll().GetSingleOrDefaults(BatchNumberDialog.ComboBoxes.ItemGroup)?.Value;
            List<OITM> itemCodesList = null;
            List<OITB> itemsGroupsList = null;
            OITM mapedItemCodes;
            OITB mapedItemGroups;
            if (itemCodes != null)
            {
                var codes = itemCodes.Trim().Split(',');
                itemCodesList = new List<OITM>();
                foreach (string code in codes.ToList())
                {
                    if (UDO_BWMaterialAdvisor_Handler.Current.GetByKey("OITM%" + code, out mapedItemCodes))
                    {
                        itemCodesList.Add(mapedItemCodes);
                    }
                }
            }
            if (itemsGroups != null && !(itemsGroups.Equals("")))
            {
                var groups = itemsGroups.Split(',');
                itemsGroupsList = new List<OITB>();
                foreach (string group in groups.ToList())
                {
                    if (UDO_BWMaterialAdvisor_Handler.Current.GetByKey("OITB%" + group, out mapedItemGroups))
                    {
                        itemsGroupsList.Add(mapedItemGroups);
                    }
                }
            }
            // The built query is sent under 'MR/QueryBW' before it is executed.
            string query = constructQuery(itemCodesList, filters, itemsGroupsList);
            Model.AppEngine.MessageSender.SendMessage("MR/QueryBW", query);

            IEnumerable<long> results = DatabaseContext.SingleQuery<IEnumerable<long>>(query);
            if (results.Count() != 0)
            {
                var groupCodes = new List<string>();
                foreach (long groupCode in results)
                {
                    groupCodes.Add(groupCode.ToString());
                }
                UserFilters newFilters;
                if (UserFilters.GetAll().GetSingleOrDefaults(BatchNumberDialog.ComboBoxes.ItemGroup) != null)
                {
                    newFilters = UserFilters.GetAll().Update(BatchNumberDialog.ComboBoxes.ItemGroup, string.Join(",", groupCodes), null, IfNotExist.Ignore);
                } else
                {
                    newFilters = UserFilters.GetAll().Add(BatchNumberDialog.ComboBoxes.ItemGroup, string.Join(",", groupCodes));
                }
                newFilters.Save();
            } else
            {
                return new List<SimpleBusinessItem>();
            }
            int top;
            if (value.Header.Get("Top") == null)
                top = int.Parse(CylaLiaWMSConfigurationManager.Manager.GetValue(ConfigurationKeys.WMS_WebAPI_BatchNumbers_DefaultResultLimit ?? CylaLia.WebAPI.Model.ConfigurationKeys.BatchNumbersDefaultResultLimit, "-1"));
            else
                top = value.Header.GetValue<int>("Top");
            List<SimpleBusinessItem> response = BatchInfoQuery(value.Header.GetValue<string>("ProductCode"), value.Header.GetValue<string>("BatchCode"), value.Header.GetValue<string>("FirmCode"), top, searchPhrase);

            // Zero-quantity rows linked through LineNumberPrevoiusFetch are dropped only when the
            // ShowZeroQuantity filter is false and ProductCode is numeric.
            if (filters[BatchNumberDialog.YesNoValues.ShowZeroQuantity].IsFalse)
            {
                if (int.TryParse(value.Header.GetValue<string>("ProductCode"), out int itemCode))
                {
                    foreach (SimpleBusinessItem sbi in response.FindAll(candidate =>
                            value.Header.GetValue<string>("WhsCode") == null
                            ? candidate.Header.GetValue<int>("ItemCode") == itemCode
                            : candidate.Header.GetValue<int>("ItemCode") == itemCode && candidate.Header.GetValue<string>("WhsCode").ToLower().Equals(value.Header.GetValue<string>("WhsCode").ToLower())
                        ))
                    {
                        response.RemoveAll(x => (sbi.Header.GetValue<int>("LineNumber") == x.Header.GetValue<int>("LineNumberPrevoiusFetch")) && (sbi.Header.GetValue<double>("Quantity") == 0));
                    }
                }
            }

            response.Sort((x, y) => BatchNumbersOrderByClauses(x, y, filters));
            return response;
        }

        /// <summary>
        /// Deletes one record from the session object, identified by CardCode, DocEntry,
        /// DistNumber, ItemCode and both WMS line numbers, and returns whatever
        /// DeleteFromSessionObject returns.
        /// </summary>
        [HttpDelete]
        [Route("api/BatchNumbers/Delete")]
        public SimpleBusinessItem DeleteObject([FromBody] BusinessItem value)
        {
            return DeleteFromSessionObject(value, value.GetValue<string>("CardCode"), value.GetValue<int>("DocEntry"),
                value.GetValue<string>("DistNumber"), value.GetValue<string>("ItemCode"),
                value.GetValue<int>("WMSLineNum"), value.GetValue<int>("WMSSubLineNum"));
        }

        /// <summary>
        /// Rebuilds the request's sub-lines from the batches stored in the system session object
        /// for the same document. The session key is 'DISTNUMBER' or 'BATCH' followed by the
        /// document key from DocEntryFromKey, so a base entry of 15 gives 'BATCHWM_WZ15'. In
        /// distnumber mode every stored sub-line is taken; otherwise only those with the request's
        /// ItemCode and VisOrder are taken. The sub-lines are formatted and replace the request's
        /// sub-lines in the response.
        /// </summary>
        [HttpPatch]
        [Route("api/BatchNumbers/SubTotals")]
        public List<SimpleBusinessItem> SubToTalsPatch([FromBody] BusinessItem value)
        {
            var aggregatedLines = new List<SimpleBusinessItem>();

            string docKey;
            // A key that DocEntryFromKey cannot resolve returns the request unchanged.
            if (DocEntryFromKey(value.Header, out docKey) == null)
                return new List<SimpleBusinessItem> { value };

            // Distnumber processing needs both IsByDistnumber and MasterDataManagingEnabled in the
            // header, with null counting as false.
            var processByDistNumber = (value.Header.GetValue<bool?>("IsByDistnumber") ?? false)
                && (value.Header.GetValue<bool?>("MasterDataManagingEnabled") ?? false);

            var key = (processByDistNumber ? "DISTNUMBER" : "BATCH") + docKey;
            var itemCode = value.Header.GetValue<string>("ItemCode");

            var batchList = getSystemSessionObjectList().FindAll(sbi => key == keyFromObject(sbi.Header));

            foreach (var batch in batchList)
            {
                foreach (var subLine in batch.SubLines)
                {
                    // A null ItemCode on either side is compared as an empty string.
                    if (processByDistNumber || ((itemCode ?? "").Equals(subLine.GetValue<string>("ItemCode") ?? "")
                        && subLine.GetValue<int>("VisOrder").Equals(value.Header.GetValue<int>("VisOrder"))))
                    {
                        // Each taken sub-line passes through MakeAutoDeepClone and receives its
                        // parent batch's ItemCode.
                        var aggregatedLine = subLine.MakeAutoDeepClone();
                        aggregatedLine.Header.Set("ItemCode", batch.Header.GetValue<string>("ItemCode"));

                        // In distnumber mode with UoM mode in the header, a fixed message is
                        // placed in showMessageText; the line is still added.
                        if (processByDistNumber && value.Header.GetValue<bool?>("UomBatchMode").Equals(true))
                        {
                            value.Header.Set("showMessageText", "Konfigruacja metody UOM >>> Wpzeruj sumy częściowe<<< jest niedostępna dla przyjęć z numeracją partii");
                        }
                        aggregatedLines.Add(aggregatedLine);
                    }
                }
            }

            formatList(itemCode, aggregatedLines);

            value.SubLines.Clear();
            value.SubLines.AddRange(aggregatedLines);

            return new List<SimpleBusinessItem> { value };
        }

        /// <summary>
        /// Reads the document type from the header's Key. The part before the first '#' is split on
        /// '%', and the fourth field is parsed and cast to TransactionWMS, so 'a%b%c%17#x' gives
        /// 17. A key with fewer than four fields or a non-numeric fourth field throws.
        /// </summary>
        public TransactionWMS documentTypeFromKey(BusinessProperties Header)
        {
            var lines = Header.GetValue<string>("Key").Split('#')[0].Split('%');
            return (TransactionWMS)int.Parse(lines[3]);
        }

        /// <summary>
        /// Builds docKey for the session lookup and returns the number after the last '#' in Key.
        /// Inventory 431 uses 'Inventory431%' plus DocEntry, and inventory 701 and 702 use the enum
        /// name, '%' and DocEntry. Other types use 'WM_WZ' plus BaseDocEntry, or DocEntry when no
        /// BaseDocEntry can be read. Null is returned only when neither entry can be read, and for
        /// Key 'a%b%c%17#x#42' the return value is 42.
        /// </summary>
        public int? DocEntryFromKey(BusinessProperties Header, out string docKey)
        {
            var documentType = documentTypeFromKey(Header);
            if (documentType == TransactionWMS.INVENTORY_431)
                docKey = "Inventory431%" + Header.GetValue<int>("DocEntry");
            else if (documentType == TransactionWMS.INVENTORY_701 || documentType == TransactionWMS.INVENTORY_702)
                docKey = $"{documentType}%" + Header.GetValue<int>("DocEntry");
            else if (Header.TryToGet("BaseDocEntry", out docKey) || Header.TryToGet("DocEntry", out docKey))
                docKey = "WM_WZ" + docKey;
            else if (!Header.TryToGet("DocEntry", out docKey)) return null;
            
            string[] keyVals = Header.Get("Key").Split('#');
            return int.Parse(keyVals[keyVals.Length - 1]);
    }

        /// <summary>
        /// Resets a record's properties to new-batch defaults, then fills them from the current
        /// document, with the header's context cookie manager supplying docEntry. Unless the Key's
        /// document type is GR_PALLETIZED, the base-document type, number, admission date and type
        /// name come from the line table. It then copies WhsCode, fills batch attributes from
        /// warehouse rules when both BatchAttr1 values are null, and clears the manufacturing
        /// fields. Any exception inside the try ends the method with the values set so far.
        /// </summary>
        private void fillBatchProperties(SimpleBusinessItem value)
        {
            var batch = value.Properties;
            var ccm = GetContextCookieManager(value.Header);
            Set(batch, "InDate", DateTime.Now);
            Set(batch, "Status", 0);
            Set(batch, "BaseDocType", 78);
            Set(batch, "BaseDocNum", 0);
            Set(batch, "AdmissionDate", DateTime.Now);
            Set(batch, "PtotUnit", "");
            Set(batch, "OnHandQty", 0);
            Set(batch, "PlannQty", 0);
            Set(batch, "WhsCode", "");
            Set(batch, "WhsName", "");
            Set(batch, "CatalogNumber", "");
            Set(batch, "FirmCatalogNumber", "");
            Set(batch, "SerialNumber", "");
            Set(batch, "Notes", "");
            Set(batch, "BatchAttr1Str", "");
            Set(batch, "BatchAttr2Str", "");
            Set(batch, "BatchAttr1Date", DateTime.MinValue);
            Set(batch, "BatchAttr2Date", DateTime.MinValue);
            Set(batch, "sysNumber", 0);
            // The line table is prepared with docEntry, then again with docEntry or, when that is
            // null, BaseDocEntry.
            checkLineTable((int)ccm.getValue("docEntry"));
            checkLineTable((long?)ccm.getValue("docEntry") ?? ccm.getValue<long?>("BaseDocEntry"));

            try
            {
                var key = documentTypeFromKey(batch);
                if (key != TransactionWMS.GR_PALLETIZED)
                {
                    // When there are no base-document fields the method ends here, so WhsCode, the
                    // attribute rules and the manufacturing fields are left at their reset values.
                    var baseDocFields = lines.getDocumentBaseFieldsFromLine(false);
                    if (baseDocFields == null)
                        return;

                    Set(batch, "BaseDocType", (int)baseDocFields["BaseDocType"]);
                    Set(batch, "BaseDocNum", (int)baseDocFields["BaseDocNum"]);
                    Set(batch, "AdmissionDate", (DateTime)baseDocFields["AdmissionDate"]);
                    Set(batch, "BaseDocEntry", (int)ccm.getValue("docEntry"));
                    // The type name is looked up from the BaseDocType just written.
                    Set(batch, "BaseDocTypeName", BobTransactionTypeMapper.getTransactionTypeFromCode((int)batch.Get("BaseDocType")));

                    var b = batch;
                    string batchAttr;
                    // Blank attribute strings become null; dates already at DateTime.MinValue are
                    // written again unchanged.
                    if (b.TryToGet<string>("BatchAttr1Str", out batchAttr) && (batchAttr ?? "").Trim() == "")
                        Set(batch, "BatchAttr1Str", null);
                    if (b.TryToGet<string>("BatchAttr2Str", out batchAttr) && (batchAttr ?? "").Trim() == "")
                        Set(batch, "BatchAttr2Str", null);
                    if (b.TryToGet<DateTime>("BatchAttr1Date", out DateTime dt) && dt.Equals(DateTime.MinValue))
                        Set(batch, "BatchAttr1Date", DateTime.MinValue);
                    if (b.TryToGet<DateTime>("BatchAttr2Date", out dt) && dt.Equals(DateTime.MinValue))
                        Set(batch, "BatchAttr2Date", DateTime.MinValue);
                }
                // WhsCode comes from the header, so setBatchAttr1 and setBatchAttr2 below work
                // with the document's warehouse.
                Set(batch, "WhsCode", value.Header.Get("WhsCode"));

                // The warehouse attribute rules run only when both BatchAttr1Str and
                // BatchAttr1Date read as null, and attribute 1 is set before attribute 2.
                if (batch.Get("BatchAttr1Str") == null && batch.Get("BatchAttr1Date") == null)
                {
                    setBatchAttr1(batch);
                    setBatchAttr2(batch);
                }

                Set(batch, "MnfDate", DateTime.MinValue);
                Set(batch, "MnfSerial", null);
                Set(batch, "LotNumber", null);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sets BatchAttr2Str to the warehouse code when the warehouse's attribute-2 setting is 1
        /// and batch attributes are enabled for it. With a distribution-rule setting, ODRT is
        /// queried for an OcrCode containing that text, the first hit is stored as CostCenter
        /// (empty when none), and the attribute is set only if such a cost center was found.
        /// Without a distribution-rule setting, the warehouse-code setting must be non-empty.
        /// </summary>
        private void setBatchAttr2(BusinessProperties batch)
        {
            var whsCode = batch.Get("WhsCode");
            // A record without WhsCode gets no attribute.
            if (whsCode == null) return;
            var BatchAttribute2Label = CylaLiaWMSConfigurationManager.Manager.GetValue($"{CylaLia.WebAPI.Model.ConfigurationKeys.BatchWarehouseAttributes}{whsCode}_getBatchAttr2", 0);
            var DefaultBatchWhsCodeProductionEnabled = CylaLiaWMSConfigurationManager.Manager.GetValue($"{CylaLia.WebAPI.Model.ConfigurationKeys.BatchWarehouseAttributesEnabled}{whsCode}", false);
            if (BatchAttribute2Label == 1 && DefaultBatchWhsCodeProductionEnabled)
            {
                string removeIfNotQCZoneWhsCode = $"{CylaLia.WebAPI.Model.ConfigurationKeys.BatchWarehouseAttributesRemoveIfNotQCZoneEnabled}{whsCode}";
                string removeIfNotQCZoneCostCenter = $"{CylaLia.WebAPI.Model.ConfigurationKeys.BatchWarehouseAttributesRemoveIfNotQCZoneEnabled}{whsCode}";

                string removeIfNotQCZoneWhsCodeValue = CylaLiaWMSConfigurationManager.Manager.GetValue(removeIfNotQCZoneWhsCode, "");
                string removeIfNotQCZoneDistRulesValue = CylaLiaWMSConfigurationManager.Manager.GetValue(removeIfNotQCZoneCostCenter, "");

                string costCenter = "";
                if (removeIfNotQCZoneDistRulesValue != "")
                {
                    // The SQL text depends on the database type: SQL Server variants take the
                    // first OcrCode in order, HANA selects all matching rows, and other types give
                    // a null statement. The setting value passes through escapeSqlValue and is
                    // embedded in a LIKE pattern.
                    List<String> costCenters = Sap.GetInvoker(() => SapConnector.GetOdbcSelectInvoker<string>()
                    .SetSelectMethod(dbServerType => {
                        switch (dbServerType)
                        {
                            case SAPbobsCOM.BoDataServerTypes.dst_MSSQL:
                            case SAPbobsCOM.BoDataServerTypes.dst_MSSQL2012:
                            case SAPbobsCOM.BoDataServerTypes.dst_MSSQL2014:
                            case SAPbobsCOM.BoDataServerTypes.dst_MSSQL2016:
                        return $"SELECT TOP 1 OcrCode FROM [{CylaLiaWMSConfigurationManager.Manager["CTSapDatabaseName"]}].[dbo].[ODRT] where OcrCode LIKE '%{escapeSqlValue(removeIfNotQCZoneDistRulesValue)}%' ORDER BY 1";
                            case SAPbobsCOM.BoDataServerTypes.dst_HANADB:
                        return $"SELECT * FROM \"{CylaLiaWMSConfigurationManager.Manager["CTSapDatabaseName"]}\".\"ODRT\" WHERE OcrCode LIKE '%{escapeSqlValue(removeIfNotQCZoneDistRulesValue)}%'";
                }
                        return null;
                    })
                    .Convert<List<String>>(dt => dt.ListFromDataTable<String>()).Invoke())();

                    // costCenter stays empty when the query returns null or no rows, and
                    // CostCenter is written either way.
                    if (costCenters?.Count > 0) costCenter = costCenters[0];
                    batch.Set("CostCenter", costCenter);
                } 
                if (((removeIfNotQCZoneDistRulesValue == "" && removeIfNotQCZoneWhsCodeValue != "") || (removeIfNotQCZoneDistRulesValue != "" && costCenter != "")))
                {
                    batch.Set("BatchAttr2Str", whsCode);
                    return;
                }
            }
        }

        /// <summary>
        /// Sets BatchAttr1Str for a warehouse. When the attribute-1 setting is 2 and batch
        /// attributes are enabled, the same distribution-rule and warehouse-code test as in
        /// setBatchAttr2 decides whether BatchAttr1Str becomes the warehouse code. If that does not
        /// set it, a configured work center for the warehouse is used instead, but only when the
        /// work center's OCRCODE equals costCenter.
        /// </summary>
        private void setBatchAttr1(BusinessProperties batch)
        {
            var whsCode = batch.Get("WhsCode");
            if (whsCode == null) return;

            var BatchAttribute1Label = CylaLiaWMSConfigurationManager.Manager.GetValue($"{CylaLia.WebAPI.Model.ConfigurationKeys.BatchWarehouseAttributes}{whsCode}_getBatchAttr1", 0);

            // costCenter is declared outside the rule block so the work-center check below can
            // compare against it; it stays empty unless the ODRT query ran and returned a row.
            string costCenter = "";

            var DefaultBatchWhsCodeProductionEnabled = CylaLiaWMSConfigurationManager.Manager.GetValue($"{CylaLia.WebAPI.Model.ConfigurationKeys.BatchWarehouseAttributesEnabled}{whsCode}", false);

            if (BatchAttribute1Label == 2 && DefaultBatchWhsCodeProductionEnabled)
            {
                string removeIfNotQCZoneWhsCode = $"{CylaLia.WebAPI.Model.ConfigurationKeys.BatchWarehouseAttributesRemoveIfNotQCZoneEnabled}{whsCode}";
                string removeIfNotQCZoneCostCenter = $"{CylaLia.WebAPI.Model.ConfigurationKeys.BatchWarehouseAttributesRemoveIfNotQCZoneEnabled}{whsCode}";

                string removeIfNotQCZoneWhsCodeValue = CylaLiaWMSConfigurationManager.Manager.GetValue(removeIfNotQCZoneWhsCode, "");
                string removeIfNotQCZoneDistRulesValue = CylaLiaWMSConfigurationManager.Manager.GetValue(removeIfNotQCZoneCostCenter, "");

                if (removeIfNotQCZoneDistRulesValue != "")
                {
                    List<String> costCenters = Sap.GetInvoker(() => SapConnector.GetOdbcSelectInvoker<string>()
                        .SetSelectMethod(dbServerType => {
                            switch (dbServerType)
                            {
                                case SAPbobsCOM.BoDataServerTypes.dst_MSSQL:
                                case SAPbobsCOM.BoDataServerTypes.dst_MSSQL2012:
                                case SAPbobsCOM.BoDataServerTypes.dst_MSSQL2014:
                                case SAPbobsCOM.BoDataServerTypes.dst_MSSQL2016:
                            return $"SELECT TOP 1 OcrCode FROM [{CylaLiaWMSConfigurationManager.Manager["CTSapDatabaseName"]}].[dbo].[ODRT] where OcrCode LIKE '%{escapeSqlValue(removeIfNotQCZoneDistRulesValue)}%' ORDER BY 1";
                                case SAPbobsCOM.BoDataServerTypes.dst_HANADB:
                            return $"SELECT * FROM \"{CylaLiaWMSConfigurationManager.Manager["CTSapDatabaseName"]}\".\"ODRT\" WHERE OcrCode LIKE '%{escapeSqlValue(removeIfNotQCZoneDistRulesValue)}%'";
                    }
                            return null;
                        })
                        .Convert<List<String>>(dt => dt.ListFromDataTable<String>()).Invoke())();

                    // Unlike setBatchAttr2, the found cost center is not written to the record.
                    if (costCenters?.Count > 0) costCenter = costCenters[0];
                }

                if ((costCenter != "" && removeIfNotQCZoneDistRulesValue != "") || (removeIfNotQCZoneDistRulesValue == "" && removeIfNotQCZoneWhsCodeValue != ""))
                {
                    batch.Set("BatchAttr1Str", whsCode);
                    return;
                }
            }


            // The work-center fallback runs whenever the block above did not return, including
            // when the label setting is not 2, as long as attributes are enabled for the
            // warehouse.
            var DefaultBatchWhsCodeProductionWorkCenter = CylaLiaWMSConfigurationManager.Manager.GetValue($"{CylaLia.WebAPI.Model.ConfigurationKeys.BatchWarehouseAttributesWorkCenterPerWarehouse}{whsCode}", "");
            if (DefaultBatchWhsCodeProductionWorkCenter != "" && DefaultBatchWhsCodeProductionEnabled)
            {
                // WorkCenters is built from the configured code, and its OCRCODE must equal
                // costCenter; when the query found nothing, OCRCODE must be empty to match.
                SapToolsOperator.WorkCenters wc = new CylaLia.Tools.WMSConfiguration.SapToolsOperator.WorkCenters(DefaultBatchWhsCodeProductionWorkCenter);
                if (wc.OCRCODE.Equals(costCenter))
                {
                    batch.Set("BatchAttr1Str", DefaultBatchWhsCodeProductionWorkCenter);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the Key part before the first '#'; a key without '#' is returned whole.
        /// </summary>
        private string decodeKey(string key)
        {
            return key.Split('#').First();
        }
    }
}
