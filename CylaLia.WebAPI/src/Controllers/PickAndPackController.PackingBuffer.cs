/*
 * Serves the packing-buffer side of the pick-and-pack Web API: user lookup from a session,
 * assembling picking information for one pick list or all of them, finding stock by warehouse or
 * bin location, listing license plates, and adding or closing packing-job records. Most endpoints
 * get an entity service with GetInstance(conn) and wrap the result, or a caught exception, in a
 * Message. GetBuffer looks for a Message in MemoryCache.Default under a key built from the pick
 * entry, warehouse and bin, and builds one when none is found; GetCache and ClearCache read and
 * trim that same default cache. Two converter helpers map entity pick lists and lines onto model
 * types.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [Model.TimeActionFilter.TimeActionFilter]
    public partial class PickAndPackController:BaseController
    {
        #region Utils
        [HttpGet]
        public object GetMaterialProperties()
        {
            BusinessProperties properties = GetBusinessProperties(conn);
            // Keeps only the business properties whose PropertyType matches "Material" through
            // EqualsICIC, then appends the common pick-line properties from GetPickLineCommon.
            return properties.Properties.Where(x=>x.PropertyType.EqualsICIC("Material")).Concat
                (GetPickLineCommon());
        }

        /// <summary>
        /// Returns UserID associated with provided sessionID or 0 if SessionID is not found
        /// </summary>
        [HttpGet]
        public int GetUserIdFromSessionId(string sessionID)
        {
            // An unknown or missing session gives null here, so the method returns 0 rather than
            // failing.
            var obj = SessionSingleton.Instance.GetSession(sessionID);
            if (obj == null) return 0;
            // The session object is read through reflection, so it only has to expose a COMPANY
            // property; a value that is not APICompanyData, including null, also yields 0.
            var company = obj.GetType().GetProperty("COMPANY").GetValue(obj);
            if (!(company is APICompanyData)) return 0;

            APICompanyData companyData = (APICompanyData)company;
            return companyData.UserID;
        }
        /// <summary>
        /// Returns UserID associated with provided request or 0 if SessionID is not found
        /// </summary>
        [HttpPost]
        public int GetUserIdFromRequest([FromBody] JsonData2 request)
        {
            // Same lookup as GetUserIdFromSessionId, but the session ID comes from the posted JSON
            // body.
            var sessionID = request.SessionId;

            var obj = SessionSingleton.Instance.GetSession(sessionID);
            if (obj == null) return 0;
            var company = obj.GetType().GetProperty("COMPANY").GetValue(obj);
            if (!(company is APICompanyData)) return 0;

            APICompanyData companyData = (APICompanyData)company;
            return companyData.UserID;
        }


        [HttpPost]
        [ActionName("GetBuffer")]
        public Message GetFullPickingInformation([FromBody] string pickAbsEntry)
        {
            // Warehouse and bin are fixed to the all-warehouses and all-bins constants, so the
            // cache key varies only by pickAbsEntry; for example entry 17 gives "17_" followed by
            // those two constants.
            string whsCode = Consts.AllWarehouses;
            int binAbs = Consts.AllBins;
            var cache = MemoryCache.Default;
            var key = $"{pickAbsEntry}_{whsCode}_{binAbs}";

            // A missing entry reads as null and fails the type check, so the information is
            // rebuilt.
            if (!(cache[key] is Message))
            {
                PickingInformation res = new PickingInformation();
                List<PickLineInfo> info = new List<PickLineInfo>();
                // The AllPickings constant selects stock to collect across every warehouse and
                // bin; any other value must parse as an int, and int.Parse throws on non-numeric
                // text, which is not caught in this method.
                if (pickAbsEntry.Equals(Consts.AllPickings))
                {
                    // The asynchronous query is waited on synchronously before building the
                    // result.
                    info = GetStockToCollect(whsCode, binAbs).GetAwaiter().GetResult();
                }
                else
                {
                    info = GetPickingToPack(int.Parse(pickAbsEntry));
                }

                // GetAdditionalInformation is called on each line in ascending PickAbsEntry order;
                // the ordered sequence is not kept, so info keeps its original order.
                info.OrderBy(t => t.PickAbsEntry).ForEach(x => GetAdditionalInformation(x));
                // This is a deferred query, evaluated again each time it is enumerated below.
                var usedPickingEntries = info.Select(pl => pl.PickAbsEntry).Distinct();

                res.AvailableAbsPickListEntries = usedPickingEntries.Select(pae => pae.ToString()).ToList();
                res.AvailableStorageLocations = info.Select(pl => pl.AvailableInWarehouseCompany).Distinct().ToList();
                // Left as a lazy query over info rather than a materialised list, unlike the
                // neighbouring properties.
                res.SourcesBins = info.Select(pl => pl.BinAbsEntry).Distinct();
                res.SourcesWhsCodes = info.Select(pl => pl.WhsCode).Distinct().ToList();
                res.UsedPickListNumbers = Entities.PickingServices.GetInstance(conn).GetPickAbsEntryExpressions(usedPickingEntries);
                // Buffer bins come only from the first source warehouse; with no lines
                // FirstOrDefault passes null.
                res.BuffersBins = Entities.Bins.GetInstance(conn).GetBuffersBinAbsEntries(res.SourcesWhsCodes.FirstOrDefault());
                // The summary lists above count every line, but only lines still needing a
                // positive quantity are returned; a line with QuantityToPick 0 still contributes
                // its warehouse and bin.
                res.PickListLines = info.Where(pl => pl.QuantityToPick > 0).ToList();

                Message message = new Message();
                message.Success = true;
                message.FullMessage = "";

                message.Container = res;
                message.ClassContainer = typeof(PickingInformation).ToString();
                // FullMessage is empty at this point, so the log holds only the header text.
                Log.Info($"After PickingInformation.{Environment.NewLine}{message.FullMessage}");

                // With 30 or more cache entries, the entry under this method's key is removed and
                // the response is flagged "Cache was full"; below 30 nothing happens here.
                if (cache.Count() < 30)
                    ;
                else
                {
                    cache.Remove($"{pickAbsEntry}_{Consts.AllWarehouses}_{Consts.AllBins}");
                    message.AdditionalInformations = new List<string>();
                    message.AdditionalInformations.Add("Cache was full");
                }
                return message;

            }

            // A cache hit returns the stored Message as-is, without re-querying.
            return (Message)cache[key];
        }

        [HttpPost]
        public Message GetCache()
        {
            // Projects each cached entry into its key and the Container of its Message, for
            // inspection by the caller.
            return Message.GetSuccessMessage((from d in GetAllCacheObjects()
                                              select new { Value = (d.Value as Message).Container, Key = d.Key }).ToList());
        }

        [HttpPost]
        public Message ClearCache()
        {
            // Trim takes a percentage, so 100 asks the default cache to evict all of its entries.
            MemoryCache.Default.Trim(100);
            return Message.GetSuccessMessage(true);
        }
        [HttpGet]
        public Message GetBufferByLocation(string location, string itemCode)
        {
            try
            {
                // The location is first matched as a warehouse code; when that finds nothing it is
                // matched as a bin, which supplies both the warehouse and a bin filter.
                var whs = Entities.Warehouses.GetInstance(conn).GetWarehousesBySUCode(location);
                int binAbs = Consts.AllBins;
                if (whs.Count == 0)
                {
                    var bin = Entities.Bins.GetInstance(conn).GetBinBySUCode(location);
                    if (bin == null)
                    {
                        throw new Exception($"Cannot find bin with code: {location}");
                    }
                    whs.Add(bin.Warehouse);
                    binAbs = bin.AbsEntry;
                }
                else if (whs.Count > 1)
                {
                    throw new Exception($"Found multiple warehouse with code {location}");
                }
                var availableStock = new List<PickLineInfo>();
                var whsCode = whs.FirstOrDefault().WhsCode;
                // Lines whose on-hand stock cannot cover the quantity to pick are dropped; OnHand
                // 5 against QuantityToPick 8 is excluded, 8 against 8 is kept.
                availableStock = Entities.PickingServices.GetInstance(conn).GetStockToCollect(whsCode, binAbs, itemCode).GetAwaiter().GetResult()
                                    .Where(ps => ps.OnHand >= ps.QuantityToPick).ToList(); // enough stock available
                return GetBufferByLocationForPickLines(availableStock);
            }
            catch (Exception e)
            {
                return Message.GetErrorMessage(e);
            }
        }

        [HttpGet]
        public Message D_GetItemsSummary(int bufferBin)
        {
            try
            {
                // Exceptions from the buffer query are turned into an error Message rather than
                // propagated.
                return Message.GetSuccessMessage(GetItemsInBuffer(bufferBin));
            }
            catch (Exception e)
            {
                return Message.GetErrorMessage(e);
            }
        }

        /// <summary>
        /// Get License Plates for Sales Order
        /// </summary>
        /// <param name="ordrAbsEntry">AbsEntry of returned Delivery</param>
        [HttpGet]
        public Message GetLicensePlatesInBuffer(int ordrAbsEntry)
        {
            try
            {
                List<LicensePlate> response = new List<LicensePlate>();
                // The emergency plate is always listed first, ahead of the delivery's own plates;
                // if the delivery lookup throws, only an error Message is returned.
                response.Add(new LicensePlate("BufferLP", "Emergency License Plate"));

                List<LicensePlate> license = Entities.Delivery.GetInstance(conn).GetSalesDeliveryLicensePlate(ordrAbsEntry);
                response.AddRange(license);
                return Message.GetSuccessMessage(response);
            }
            catch (Exception ex)
            {
                return Message.GetErrorMessage(ex);
            }
        }
        #endregion

        [HttpGet]
        public object GetBufferedPackageInformation(string sessionID, string PackingSlipId, string BufferId)
        {
            connect(sessionID);
            Entities.Bins bins = Entities.Bins.GetInstance(conn);
            // Null entries are filtered from the packing-slip properties but not from the bin
            // properties on the next line.
            var optionalPropertiesPackingSlip = GetOptionalProperties("PackingSlipId", PackingSlipId, "PackAndPack").Where(x =>x!=null).Select(x => x.Property);
            var optionalPropertiesBinLocation = GetOptionalBinsProperties("BufferId", BufferId, "PackAndPack").Select(x => x.Property);
            Entities.BinLocation binLocation = bins.GetBinLocation(BufferId);

            List<Entities.StockTableElements> buffer = binLocation.GetStockTable();
            // Anonymous result; AbsEntry and Code take their names from the bin location members.
            return new
            {
                binLocation.AbsEntry,
                binLocation.Code,
                PackingSlipId,
                OptionalPropertiesFromPackingSlip = optionalPropertiesPackingSlip,
                OptionalPropertiesFromBufferedBin = optionalPropertiesBinLocation,
                Items = buffer
            };
        }

        /// <summary>
        /// Add packages for packing job
        /// </summary>
        /// <param name="request">
        /// JSON containing
        /// <para>String boxNumber: number of box for packing</para>
        /// <para>String sessionId: session ID</para>
        /// <para>String itemCode: Item code to be packed, cannot be null or empty</para>
        /// <para>int orderAbsEntry: AbsEntry of order for packing. Cannot be null or empty</para>
        /// <para>int pickAbsEntry: AbsEntry of pick list for packing. Cannot be null or empty or 0</para>
        /// <para>String distNumber: distribution number for packing. Can be null or empty.</para>
        /// <para>decimal packageQuantityToAdd: Quantity to add for packing.</para>
        /// <para>decimal quantityToAssign: Max quantity available for this package. Required to update package if it exists in Packing Job DB but not only possible target.</para>
        /// <para>decimal itemNetWeight: Net weight of a single unit. </para>
        /// <para>decimal itemGrossWeight: Gross weight of a single unit. </para>
        /// </param>
        [HttpPost]
        public Message AddPackageForPackingJob([FromBody] JsonData2 request)
        {
            Message message;
            try
            {
                // Each check returns an error Message before connect is called, so invalid
                // requests never reach the packing service.
                if (string.IsNullOrEmpty(request.ItemCode))
                {
                    return Message.GetErrorMessage("Cannot add package. Item code cannot be empty");
                }

                if (request.OrderAbsEntry == 0)
                {
                    return Message.GetErrorMessage("Cannot add package. Order AbsEntry cannot be 0");
                }

                if (request.PickAbsEntry == 0)
                {
                    return Message.GetErrorMessage("Cannot add package. Pick list AbsEntry cannot be 0");
                }


                // Zero is rejected here as well as negative values.
                if (request.PackageQuantityToAdd <= 0)
                {
                    return Message.GetErrorMessage($"Cannot add package. Package quantity to add cannot be less than 0");
                }
                if (request.QuantityToAssign <= 0)
                {
                    return Message.GetErrorMessage("Cannot add package. Provide quantity to assign");

                }
                connect(request.SessionId);
                var packingServices = CylaLia.WebAPI.Model.Entities.PackingJobServices.GetInstance(conn);

                if (packingServices == null) return Message.GetErrorMessage($"Packing service is null...");
                // Request fields are passed positionally, so their order must match the
                // AddPickListForPacking parameters; the literal 0 and false fill fixed positions.
                message = packingServices.AddPickListForPacking(request.BoxNumber, request.ItemCode, request.OrderAbsEntry,
                    request.PickAbsEntry,request.DistNumber, 0, request.PackageQuantityToAdd, request.QuantityToAssign,
                    request.ItemNetWeight, request.ItemGrossWeight, false, request.PackageNumber);
                message.ToDictionary();
                return message;
            }
            catch (Exception e)
            {
                return Message.GetErrorMessage(e);
            }
        }



        [HttpPost]
        public Message PackingJob_CloseRecord([FromBody] int id)
        {
            // Connects without a session ID and has no try/catch, so failures propagate to the
            // caller instead of becoming an error Message.
            connect();
            Entities.PackingJobServices services = Entities.PackingJobServices.GetInstance(conn);
            return services.ClosePackingJobRecord(id);
        }

        #region Data Converter for Models
        /// <summary>
        /// Converts each entity line through ConvertToModelPickLine; ToArray forces the lazy
        /// conversion while the model pick list is built.
        /// </summary>
        protected Model.Entities.Pickings.PickList ConvertToModelPickList(Entities.Pickings.PickList source)
        {
            IEnumerable<Entities.Pickings.PickListLine> lines = source.GetLines();
            var lineConverted = lines.Select(l => ConvertToModelPickLine(l));
            Model.Entities.Pickings.PickList target = new Model.Entities.Pickings.PickList()
            {
                AbsEntry = source.AbsEntry,
                Number = source.Number,
                Lines = lineConverted.ToArray()
            };
            return target;
        }
        /// <summary>
        /// Copies both WhsCode and StrWhsCode together with the line's identifying and quantity
        /// fields onto the model line.
        /// </summary>
        protected Model.Entities.Pickings.PickListLine ConvertToModelPickLine(Entities.Pickings.PickListLine source)
        {
            Model.Entities.Pickings.PickListLine target = new Model.Entities.Pickings.PickListLine()
            {
                AbsEntryOfPickingList = source.AbsEntryOfPickingList,
                ItemCode = source.ItemCode,
                BinAbsEntry = source.BinAbsEntry,
                LineNumber = source.LineNumber,
                NeededStock = source.NeededStock,
                StrWhsCode = source.StrWhsCode,
                WhsCode = source.WhsCode
            };
            return target;
        }

        #endregion

    }
}
