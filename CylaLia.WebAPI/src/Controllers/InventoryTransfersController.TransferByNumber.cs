/*
 * Serves inventory transfer documents over HTTP: reading one transfer with its lines and bin
 * allocations, listing recent transfers as encoded reference strings, patching a transfer, and
 * starting packing or receiving allocation for it. Incoming document numbers are first turned into
 * a DocEntry, through a configuration-table query for numbers beginning with "ITR" or through
 * GetDocEntryForDocNum otherwise. Reads by DocEntry run inside this.Execute with a company from
 * ConnectionResolver and the controller's ConnectionSession. The async endpoints move the
 * synchronous work onto the thread pool with Task.Run.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.ModelBinding;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        #region Get
        [HttpGet]
        public virtual BusinessItem GetWithDocumentNumber(string docNum, string orderBy = "", [ModelBinder(typeof(BinFormatModelBinder))] List<object> bins = null)
        {
            // Numbers starting with "ITR" are looked up through the configuration table as a
            // transfer document number. Anything else is the transfer's DocNum, resolved to its
            // DocEntry.
            if (docNum.StartsWith("ITR"))
            {
                string docEntryGeneration = this.Execute(ConnectionResolver.GetCompanyService(), ExecuteMetaDataBag<string>.Create(new Func<SAPbobsCOM.Company, string>((comp) =>
                {
                    SQLQueryBuilder sqlQueryBuilder = new SQLQueryBuilder(comp.DbServerType);
                    // The joined configuration row must match the transfer's FromWhsCod, document
                    // type 67 and the requested number; the same @DocNumArg is bound in both the
                    // join and the outer filter.
                    sqlQueryBuilder.Select("id.\"U_CT_DOCNUM\", t.\"DocEntry\"")
                        .From("\"OIGT\" t")
                        .InnerJoin("\"@CT_PF_CFG1\" id", "t.\"FromWhsCod\"=id.\"U_CT_WHSC\" and id.\"U_CT_DOCTP\"=67 and id.\"U_CT_DOCNUM\"=@DocNumArg");

                    // The built join is placed directly after FROM and filtered again on
                    // U_CT_DOCNUM; each row contributes only its DocEntry, returned as a string.
                    var data = SqlConnectionManager.Instance.Context(comp).Query<string>("SELECT \"DocEntry\" FROM " + sqlQueryBuilder.Build() + " where \"U_CT_DOCNUM\" = @DocNumArg", new { DocNumArg = docNum });

                    string docEntry;
                    // Exactly one row is accepted: both no match and several matches end in
                    // ObjectNotFoundException.
                    if (data.Count() == 1)
                    {
                        docEntry = data.First();
                    }
                    else
                    {
                        throw new SerializationPlugin.Models.Exceptions.ObjectNotFoundException("Inventory transfer with docnum=" + docNum);
                    }
                    return docEntry;
                }), this.ConnectionSession));
                return GetWhitDocEntry(docEntryGeneration, orderBy, bins);
            }
            return GetWhitDocEntry(GetDocEntryForDocNum(docNum), orderBy, bins);
        }


        [HttpGet]
        public virtual BusinessItem GetWhitDocEntry(string docEntry, string orderBy = "", [ModelBinder(typeof(BinFormatModelBinder))] List<object> bins = null)
        {
            // Ordering rules are parsed before the database call so they can be applied to the
            // fetched lines inside it.
            OrderBy order = this.GetOrderByRulers(orderBy);
            BusinessItem result = this.Execute(ConnectionResolver.GetCompanyService(), ExecuteMetaDataBag<BusinessItem>.Create(
            (comp) =>
            {
                // Header and lines are fetched separately by the same DocEntry; int.Parse throws
                // FormatException for a non-numeric key before the header query runs.
                var header = CylaLia.WebAPI.Core.BusinessItemBase.Getter.Header.ByDocEntry(comp, int.Parse(docEntry), IDBusinessObjctSwitcher.GetTransferObjcts());
                var lines = CylaLia.WebAPI.Core.BusinessItemBase.Getter.Lines.ByDocEntry(comp, int.Parse(docEntry), IDBusinessObjctSwitcher.GetTransferObjcts());

                // The WMS status fields are set to the fixed values 1 and 3 on the returned
                // header, and the line-level fields likewise on each line, whatever was loaded.
                header.Properties["U_WMS_Status"] = 1;
                header.Properties["U_WMS_StatInfo"] = 3;

                foreach (SubBusinessItemContainer t in lines)
                {
                    t.Properties["WMSStatus"] = 1;
                    t.Properties["WMSStatInfo"] = 3;
                }

                // Ordering is applied to the lines list before it is attached to the header.
                CylaLia.WebAPI.Core.BusinessItemBase.Filter.Line.OrderBy(lines, IDBusinessObjctSwitcher.GetTransferObjcts().GetBinAllocationObjectType(), order);

                header.Lines.AddRange(lines);

                // Bin handling only runs when at least one bin is supplied; with null or empty
                // bins every allocation is returned as loaded.
                if (bins != null && bins.Count > 0)
                {
                    foreach (var line in lines)
                    {
                        // A line counts as unallocated when its BinCode is empty or its
                        // BinAbsEntry is zero or less; only such lines get an allocation for each
                        // supplied bin.
                        if (line.GetValue<string>("BinCode") == string.Empty
                            || line.GetValue<int>("BinAbsEntry") <= 0)
                        {
                            foreach (var bin in bins)
                            {
                                BusinessItemHelper.SetLineBinAllocation(header, line, bin);
                            }
                        }
                        // Points the line's allocation property at its own rows of the header's
                        // allocation list, so the pruning further down compares against that header list.
                        line[IDBusinessObjctSwitcher.GetTransferObjcts().GetBinAllocationLineProperty()] = ((List<SubBusinessItemContainer>)header[IDBusinessObjctSwitcher.GetTransferObjcts().GetBinAllocationProperty()]).FindAll(allocation => allocation.GetValue<int>("WMSLineNum") == line.GetValue<int>("WMSLineNum"));
                    }
                    // Second pass prunes each line's sub-lines to the requested bins; lines
                    // without sub-lines are skipped.
                    foreach (SubBusinessItemContainer line in lines)
                    {
                        if (line.SubLines == null || line.SubLines.Count == 0)
                        {
                            continue;
                        }

                        string whsCode = line.GetValue<string>("WhsCode");
                        string location = string.Empty;

                        if (!string.IsNullOrEmpty(whsCode))
                        {
                            // Bin strings are split on 'x': the first segment is matched against
                            // the warehouse code and the whole string becomes location. With bins
                            // "01x12" and "02x40" and a line in warehouse "02", location is
                            // "02x40"; with no match it stays empty.
                            location = bins.Find(bin => bin.ToString().Split('x')[0] == whsCode)?.ToString() ?? string.Empty;
                        }

                        // Iterating backwards lets Remove drop sub-lines without shifting the
                        // indexes still to be visited.
                        for (int i = line.SubLines.Count - 1; i >= 0; i--)
                        {
                            SubBusinessItemContainer subLine = line.SubLines[i];

                            // A sub-line stays if some bin's last 'x' segment equals its
                            // BinAbsEntry as text, or its BinCode equals location. With bins
                            // "01x12" and "02x40", a sub-line with BinAbsEntry 40 stays; one with
                            // BinAbsEntry 7 and another BinCode is removed.
                            if (!bins.Exists(bin => bin.ToString().Split('x')[bin.ToString().Split('x').Length - 1] == subLine.GetValue<int>("BinAbsEntry").ToString())
                                && (subLine.GetValue<string>("BinCode") != location))
                            {
                                line.SubLines.Remove(subLine);
                            }
                        }
                    }
                }

                return header;
            }, this.ConnectionSession)
            );

            // Each line's allocation list is cut down to entries whose WMSLineNum and BinAbsEntry
            // pair also occurs in the header's allocation list; nothing is removed when the header
            // lacks that property. The int casts need both fields to hold boxed ints.
            foreach (var item in result.Lines)
            {
                if (result.Properties.Exists(prop =>
                    prop.Name == IDBusinessObjctSwitcher.GetTransferObjcts().GetBinAllocationProperty()))
                    ((List<SubBusinessItemContainer>)item.Properties[IDBusinessObjctSwitcher.GetTransferObjcts().GetBinAllocationLineProperty()])
                        .RemoveAll(p =>
                        !((List<SubBusinessItemContainer>)result.Properties[IDBusinessObjctSwitcher.GetTransferObjcts().GetBinAllocationProperty()])
                        .Exists(s =>
                            (int)s.Properties["WMSLineNum"] == (int)p.Properties["WMSLineNum"]
                            && (int)s.Properties["BinAbsEntry"] == (int)p.Properties["BinAbsEntry"]
                            ));
            }

            return result;
        }

        [HttpGet]
        public virtual async Task<BusinessItem> GetWhitDocEntryAsync(string key, string orderBy = "", [ModelBinder(typeof(BinFormatModelBinder))] List<object> bins = null)
        {
            // The parameter key is passed on as the DocEntry.
            return await Task.Run(() => { return this.GetWhitDocEntry(key, orderBy, bins); });
        }

        public ClaimsPrincipal User { get; set; }

        [HttpGet]
        public virtual List<string> GetTransfersWithSpecifiedLoctation(string toBin = null)
        {
            // A missing or empty location is rejected before any lookup, as a
            // BusinessObjectException carrying a wrapped ConfigurationErrorsException's message.
            if (string.IsNullOrEmpty(toBin))
            {
                ConfigurationErrorsException exc = new ConfigurationErrorsException("Wrond URL! Please specify the location.");
                throw new CylaLia.WebAPI.Model.Exceptions.BusinessObjectException(exc.Message, exc);
            }

            // Only the first absolute entry resolved for the given bin is used as the SEARCHEDBIN
            // argument.
            int toBinAbs = sucCodeResolver.GetBinAbsEntries(toBin).First();

            // Transfers qualify when their status starts with PACKED and their due date lies in
            // the window added below.
            CylaLia.WebAPI.Model.ValueObjects.InventoryTransferSearchArguments searchCriteria = new CylaLia.WebAPI.Model.ValueObjects.InventoryTransferSearchArguments("STATUS LIKE 'PACKED%' AND DueDate between @FROMDATE AND @TODATE",
                                                                                  true,
                                                                                  new OrderBy());

            searchCriteria.Add("SEARCHEDBIN", toBinAbs);
            // The window runs from 14 days before to 14 days after the server's local current
            // date, both sent as yyyy-MM-dd strings.
            searchCriteria.Add("FROMDATE", DateTime.Now.AddDays(-14).ToString(@"yyyy-MM-dd"));
            searchCriteria.Add("TODATE", DateTime.Now.AddDays(14).ToString(@"yyyy-MM-dd"));

            // Items are requested newest DocDate first, and GetParticularData keeps that order
            // while turning each into an ENTRY string.
            return GetParticularData(this.GetItems(null, "orderby=DocDate desc", null, searchCriteria), "ENTRY").ToList();
        }

        /// <summary>
        /// Builds one string per business item from its U_CT_DOCNUM, U_CT_DT and ObjType fields; an
        /// empty container gives an empty list.
        /// </summary>
        private List<string> GetParticularData(BusinessItemDataContainer container, string element)
        {
            string docEntry = null;
            string tranType = null;
            string oCode = null;
            List<string> result = new List<string>();

            if (container.BusinessItems.Count > 0)
            {
                foreach (var transferValue in container.BusinessItems)
                {
                    docEntry = transferValue.GetField("U_CT_DOCNUM").Value.ToString();
                    tranType = transferValue.GetField("U_CT_DT", BusinessItemFieldType.Custom).Value.ToString();
                    oCode = transferValue.GetField("ObjType", BusinessItemFieldType.Custom).Value.ToString();

                    // In multitenant mode, each line's warehouse code is appended to the object
                    // code after a '|', in line order.
                    if(BaseConfigService.GetValue<bool>("IsMultitenant"))
                    {
                        foreach(var line in transferValue.Lines)
                        {
                            oCode += "|" + line.GetField("WhsCode").Value;
                        }
                    }

                    // For ENTRY the result is U_CT_DT + "ME" + object code + U_CT_DOCNUM. With
                    // U_CT_DT "T", ObjType "67", multitenant lines in warehouses 01 and 02, and
                    // U_CT_DOCNUM "100", this gives "TME67|01|02100".
                    if (element == "ENTRY")
                    {
                        tranType = tranType + "ME" + oCode;
                    }
                    if (element == "DOCNUM")
                    {
                        tranType = tranType + "1";
                    }
                    // The replacements act on the whole accumulated string, including the object
                    // code and appended warehouse codes, but not on U_CT_DOCNUM, which is added
                    // afterwards.
                    tranType = tranType.Replace("5E", string.Empty);
                    tranType = tranType.Replace("60E", string.Empty);

                    // Any element other than ENTRY yields the bare U_CT_DOCNUM value.
                    result.Add((element == "ENTRY") ? tranType + docEntry : docEntry);
                }
            }

            return result;
        }

        [HttpGet]
        public virtual List<string> GetTransfers(string transactionTypes = "INVTRANSFER")
        {
            // Same search as the location query, but with no bin argument and also accepting
            // statuses starting with COLLECT.
            CylaLia.WebAPI.Model.ValueObjects.InventoryTransferSearchArguments searchCriteria = new CylaLia.WebAPI.Model.ValueObjects.InventoryTransferSearchArguments("(\"STATUS\" LIKE 'PACKED%' OR \"STATUS\" LIKE 'COLLECT%') AND \"DueDate\" between @FROMDATE AND @TODATE", true, new OrderBy());

            searchCriteria.Add("FROMDATE", DateTime.Now.AddDays(-14).ToString(@"yyyy-MM-dd"));
            searchCriteria.Add("TODATE", DateTime.Now.AddDays(14).ToString(@"yyyy-MM-dd"));

            return GetParticularData(this.GetItems(null, "orderby=DocDate desc", null, searchCriteria), "ENTRY").ToList();
        }

        [HttpPatch]
        public virtual async Task<BusinessItem> PatcheWithDocumentNumber(string docNum)
        {
            // Task.Run unwraps the inner task, so awaiting yields the patched BusinessItem.
            return await Task.Run(() => PatchWithDocNumInternal(docNum));
        }

        [HttpPatch]
        public virtual async Task<WMSInitAllocationResult> InitInventoryTransfer(string docNum)
        {
            // The DocEntry is resolved outside the validation block, so failures there propagate
            // instead of becoming an error result.
            string docEntry = GetDocEntryForDocNum(docNum);
            int wmsStatus;

            #region Validations
            // Any failure while fetching the header or reading U_WMS_Status, including a missing
            // or repeated property under Single or a non-numeric value, is returned as
            // WMSInitAllocationResultError rather than thrown.
            try
            {
                MultiWmsSettings settings = BaseConfigService.GetMultiWMSSettings();
                Company comp = ConnectionResolver.GetCompanyService();

                BusinessItem bi = this.Execute(comp, ExecuteMetaDataBag<BusinessItem>.Create(
                (com) =>
                {
                    return CylaLia.WebAPI.Core.BusinessItemBase.Getter.Header.ByDocEntry(comp, int.Parse(docEntry), IDBusinessObjctSwitcher.GetTransferObjcts());
                }, ConnectionSession)
            );

                wmsStatus = int.Parse(bi.Properties.Single(w => w.Name == "U_WMS_Status").Value.ToString());
            }
            catch (Exception e)
            {
                return new WMSInitAllocationResultError("Error occured during validations on documement number" + docNum + ". " + e.Message);
            }
            #endregion

            return await Task.Run<WMSInitAllocationResult>(async () =>
             {

                 List<SubBusinessItemContainer> itemsForPacking = new List<SubBusinessItemContainer>();

                 // The callback receives the packing allocation items and throws
                 // ActionDataException when no packing allocations result, a warehouse group has
                 // an empty code, or a group's batch resolves to no positive bin entry.
                 bool inventoryTransfer = await PickAllocatorHelper.InitInventoryTransferAsync((packingAllocationItems) =>
                 {
                     itemsForPacking = PickAllocatorHelper.GetWMSPackingTransferAllocations(packingAllocationItems);

                     if (itemsForPacking.Count == 0)
                     {
                         throw new ActionDataException("No available serial/batch");
                     }

                     foreach (var grouping in (from item in itemsForPacking group item by item.GetValue<object>("WhsCode").ToString()))
                     {
                         string whsCode = grouping.Key;
                         if (string.IsNullOrEmpty(whsCode))
                         {
                             throw new ActionDataException("Warehouse code is empty.");
                         }

                         string batch = string.Empty;
                         // The first item in the warehouse group with a non-empty BatchNumber
                         // supplies the value looked up as a bin; FirstOrDefault gives 0 when
                         // nothing resolves, which the check below rejects.
                         batch = grouping.Where(g => !string.IsNullOrEmpty(g.GetValue<object>("BatchNumber")?.ToString())).FirstOrDefault().GetValue<object>("BatchNumber").ToString();

                         int BinAbsEntry = BinResolver.GetBinAbsEntries(new List<string>() { batch }).FirstOrDefault();

                         if (BinAbsEntry <= 0)
                         {
                             throw new ActionDataException("Bin code is empty.");
                         }
                     }
                 },
                  new ObjectIdentifier { DocEntryCanBeEmpty = false, DocEntry = docEntry, LineIds = "", TransactionType = IDBusinessObjctSwitcher.GetTransferType() });

                 if (inventoryTransfer == false)
                 {
                     return new WMSInitAllocationResultError("Cannot update objects with DocEntry = " + docEntry);
                 }
                 return new WMSInitAllocationResultOK();
             });

        }


        [HttpPatch]
        public virtual async Task<AllocationResponse> InitInventoryTransferReceiving(string docNum)
        {
            // Company and DocEntry are resolved before Task.Run; exceptions from the header fetch
            // inside it are not turned into error responses.
            Company comp = ConnectionResolver.GetCompanyService();

            string docEntry = GetDocEntryForDocNum(docNum);

            return await Task.Run<AllocationResponse>(() =>
            {

                BusinessItem bi = this.Execute(comp, ExecuteMetaDataBag<BusinessItem>.Create(
                (cmp) =>
                {
                    return CylaLia.WebAPI.Core.BusinessItemBase.Getter.Header.ByDocEntry(cmp, int.Parse(docEntry), IDBusinessObjctSwitcher.GetTransferObjcts());
                }, ConnectionSession)
            );

                // Receiving needs a destination warehouse and a non-zero U_WMS_Status; either
                // failure returns AllocationResponseError before any allocation work.
                if (string.IsNullOrEmpty(bi.GetValue<string>("ToWhsCode")))
                {
                    return new AllocationResponseError("Invalid whs code!");
                }

                if (bi.GetValue<int>("U_WMS_Status") == 0)
                {
                    return new AllocationResponseError("Cannot init reception! Object with status 0.");
                }

                List<SubBusinessItemContainer> itemsForReceiving = new List<SubBusinessItemContainer>();
                // WMS line numbers are set on the header before it is handed to
                // GenerateReceivingItemsForTransfer in the callback.
                PickAllocatorHelper.SetWmsLineNum(IDBusinessObjctSwitcher.GetTransferObjcts(), bi);

                // The callback builds receiving items from the allocation items, the header and
                // the transfer's bin location accessor, and throws ActionDataException when none
                // result or a warehouse group has an empty code.
                bool inventoryTransferReciving = PickAllocatorHelper.InitInventoryTransferReceiving(IDBusinessObjctSwitcher.GetTransferObjcts(), (receivingAllocationItems) =>
                {
                    itemsForReceiving = PickAllocatorHelper.GenerateReceivingItemsForTransfer(receivingAllocationItems, bi, IDBusinessObjctSwitcher.GetTransferObjcts().GetBinLocationAccesser());

                    if (itemsForReceiving.Count == 0)
                    {
                        throw new ActionDataException("No available serial/batch");
                    }

                    foreach (var grouping in (from item in itemsForReceiving group item by item.GetValue<object>("WhsCode").ToString()))
                    {
                        string whsCode = grouping.Key;
                        if (string.IsNullOrEmpty(whsCode))
                        {
                            throw new ActionDataException("Warehouse code is empty.");
                        }
                    }

                }, new ObjectIdentifier { DocEntryCanBeEmpty = false, DocEntry = docEntry, LineIds = "", TransactionType = IDBusinessObjctSwitcher.GetTransferType() });

                if (inventoryTransferReciving == false)
                {
                    return new AllocationResponseError("Cannot init reception! Please check line statuses for required line number.");
                }
                return new AllocationResponseInitialized(true);
            });
        }

        #endregion

        #region Patch

        public virtual async Task<BusinessItem> PatchWithDocNumInternal(string docNum)
        {
            string docEntry;
            // Resolves the DocEntry the same way as GetWithDocumentNumber: ITR numbers need
            // exactly one configuration-table match, anything else goes through
            // GetDocEntryForDocNum.
            if (docNum.StartsWith("ITR"))
            {
                docEntry = this.Execute(ConnectionResolver.GetCompanyService(), ExecuteMetaDataBag<string>.Create(new Func<SAPbobsCOM.Company, string>((comp) =>
                {
                    SQLQueryBuilder sqlQueryBuilder = new SQLQueryBuilder(comp.DbServerType);
                    sqlQueryBuilder.Select("id.\"U_CT_DOCNUM\", t.\"DocEntry\"")
                        .From("\"OIGT\" t")
                        .InnerJoin("\"@CT_PF_CFG1\" id", "t.\"FromWhsCod\"=id.\"U_CT_WHSC\" and id.\"U_CT_DOCTP\"=67 and id.\"U_CT_DOCNUM\"=@DocNumArg");


                    var data = SqlConnectionManager.Instance.Context(comp).Query<string>("SELECT \"DocEntry\" FROM " + sqlQueryBuilder.Build() + " where \"U_CT_DOCNUM\" = @DocNumArg", new { DocNumArg = docNum });

                    string foundDocEntry;
                    if (data.Count() == 1)
                    {
                        foundDocEntry = data.First();
                    }
                    else
                    {
                        throw new SerializationPlugin.Models.Exceptions.ObjectNotFoundException("Inventory transfer with docnum=" + docNum);
                    }
                    return foundDocEntry;
                }), this.ConnectionSession));
            }
            else
            {
                docEntry = this.GetDocEntryForDocNum(docNum);
            }

            // The patch itself is delegated to PatchByKey with the resolved DocEntry.
            return await this.PatchByKey(docEntry);
        }

        #endregion
    }
}
