/*
 * Exposes storage units over HTTP: searching and listing, lookup by DocEntry, code, bin or license
 * plate, and create, patch, delete, close and status changes, plus adding or editing license
 * plates inside a unit. Each action resolves its target through StorageUnit finders or
 * BOManager.Instance, edits the loaded object and saves it, then returns a BusinessItem or its
 * plain-object form. Initialize stores the request on BOManager before any action runs. Lookup and
 * validation failures are raised as CTWebAPIException, mostly with status OK. Only Create and
 * Update reject a null body, with BadRequest.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.StorageUnit;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace CylaLia.WebAPI.Controllers
{

    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {

        [HttpGet]
        [ResponseType(typeof(IEnumerable<StorageUnit>))]

        public HttpResponseMessage Search(int Count, int Page, [FromUri(Name = ApiSearchModel.searchCriteriaParameterName)]ApiSearchCriteria searchCriteria)
        {
            // The search model is built from the request URI, paging values and criteria; the same
            // model is handed to GetBOSource so paging and filtering apply to the lookup.
            ApiSearchModel searchModel = new ApiSearchModel(this.Request.RequestUri, Count, Page, searchCriteria);
            string[] wmsLineNums = null;
            // Both flags are set before the table name is overwritten, so the lambda below still
            // knows which table the caller asked for after the search is pointed at one table.
            bool byContainer = searchModel.searchCriteria.SearchLinesDBTableName.Equals("@CT_WMSR_CONTENTS_PACK_P", StringComparison.InvariantCultureIgnoreCase);
            bool byLicensePlate = searchModel.searchCriteria.SearchLinesDBTableName.Equals("@CT_WMSR_CONTENTS_LP_L", StringComparison.InvariantCultureIgnoreCase);
            if (byContainer || byLicensePlate)
            {
                searchModel.searchCriteria.SearchLinesDBTableName = "@CT_WMSR_CONTENTS_PACK_P";
            };
            // The lambda turns each StorageUnit and its collection into a BusinessItem, and
            // GetBOSource gathers the results into the array. wmsLineNums is captured from the
            // enclosing method and reassigned on each call, so it always holds the last unit's
            // values.
            BusinessItem[] items = BOManager.Instance.GetBOSource<StorageUnit, StorageUnloadingHandler.StorageUnitCollection>((StorageUnit su, StorageUnloadingHandler.StorageUnitCollection sus) => 
            {

                var valueFieldName = "Value";
                // Indexing [0] requires that Find returns at least one match for su; the source
                // name is used below as the prefix of the line-number key.
                var collDBName = sus.Find<StorageUnloadingHandler.StorageUnit>(su)[0].GetSourceDBDataSourceName();


                if (byContainer)
                {
                    // The related query runs only once per collection and only when a container
                    // code exists. Without the IsQueryExecuted guard, each unit would query again.
                    if (!sus.SplitterConnection.Database.IsQueryExecuted && !String.IsNullOrEmpty(sus.SplitterConnection.Database.RelatedContainerCode))
                    {
                        sus.SplitterConnection.Database.QueryMode = StorageUnloadingHandler.RelatedDocumentsQueryMode.qmLicensePlate;
                        sus.SplitterConnection.Database.Query(sus.SplitterConnection.Database.RelatedContainerCode);
                    }
                } else if (byLicensePlate)
                {
                    if (!sus.SplitterConnection.Database.IsQueryExecuted && !String.IsNullOrEmpty(sus.SplitterConnection.Database.RelatedContainerCode))
                    {
                        sus.SplitterConnection.Database.QueryMode = StorageUnloadingHandler.RelatedDocumentsQueryMode.qmContainer;
                        sus.SplitterConnection.Database.Query(sus.SplitterConnection.Database.RelatedContainerCode);
                    }

               }

               // The value is a ';'-separated list, so "2;5" yields ["2","5"]. The Select copies
               // each string unchanged.
               wmsLineNums = su.General[collDBName + ".WMSLineNum"].Split(';').Select(prp => prp.ToString()).ToArray();

                BusinessItem bi = new BusinessItem(su);
                bi.Properties.Add(new BusinessProperty("WhsDesc", su.General["WarehouseName"]));
                bi.Properties.Add(new BusinessProperty("ItemDesc", su.General["Name"]));

                if (su.Lines != null) {
                    bi.SubElements.AddRange(su.Lines.Where(prp => !wmsLineNums.Contains((string)prp.Properties["WMSLineNum"].ToString())));
                }
                bi.SubElements.AddRange(sus.Where(prp => wmsLineNums.Contains((string)prp.Properties["WMSLineNum"].ToString())));
                bi.EnableProperties();
                // EnableProperties must run first. The EnableAddItem flag is then dropped from the
                // output only when its value is false, and kept when true.
                bi.Properties.RemoveAll(k => k.Name.EqualsICIC("EnableAddItem") && !bi["EnableAddItem"]);
                return bi;
            }, searchModel);

            return Request.CreateResponse(HttpStatusCode.OK, items);
        }

        [HttpGet]
        [ResponseType(typeof(IEnumerable<BusinessItem>))]
        public HttpResponseMessage Get()
        {
            try
            {
                // No search model is passed, so this lists without criteria or paging. The lambda
                // uses only the first joined collection's source table, not su.
                var arr = BOManager.Instance.GetBOSource<StorageUnit, StorageUnloadingHandler.StorageUnitCollection>((StorageUnit su, StorageUnloadingHandler.StorageUnitCollection items) =>
                {
                    var bi = BOFormatter.Instance.DbDataTableToBusinessItem(items.GetJoinedCollections()[0].Source);
                    // Properties named in the handler's FormattedDisplayFields are stripped,
                    // matched case-insensitively under the current culture.
                    bi.Properties.RemoveAll(prp => items.Handler.FormattedDisplayFields.Any(fdf => fdf.Equals(prp.Name, StringComparison.CurrentCultureIgnoreCase)));
                    return bi;
                }, null);
                return Request.CreateResponse(HttpStatusCode.OK, arr);
            }
            catch (Exception err)
            {
                // The full exception text, stack trace included, becomes the error message.
                throw new CTWebAPIException($"{err.ToString()}", HttpStatusCode.OK);
            }
            
        }

        [HttpGet]
        [ResponseType(typeof(BusinessItem))]
        public HttpResponseMessage Get(int id)
        {
            // The id is matched against DocEntry, not against the storage unit code.
            StorageUnit storageUnit = StorageUnit.FindByDocEntry(id);
            if (storageUnit == null)
            {
                throw new CTWebAPIException($"Could not find Storage Unit DocEntry: {id}", HttpStatusCode.OK);
            }

            return Request.CreateResponse(HttpStatusCode.OK, storageUnit.ToBusinessItem());
        }

        /// <summary>
        /// NonAction keeps this out of routing, so it is reachable only as a method call. It looks
        /// up by code rather than by DocEntry.
        /// </summary>
        [HttpGet, NonAction] // api/StorageUnits/{id} answers Get(int id)
        [ResponseType(typeof(BusinessItem))]
        public HttpResponseMessage GetBySU(string id)
        {
            StorageUnit storageUnit = StorageUnit.FindBySUCode(id);
            if (storageUnit == null)
            {
                throw new CTWebAPIException($"Could not find Storage Unit: {id}", HttpStatusCode.OK);
            }

            return Request.CreateResponse(HttpStatusCode.OK, storageUnit.ToBusinessItem());
        }

        [HttpGet, NonAction] // api/StorageUnits/{id} answers Get(int id)
        [ResponseType(typeof(BusinessItem))]
        public HttpResponseMessage GetByBIN(int id)
        {
            // Uses MapToBusinessItem instead of ToBusinessItem. Only the mapping is wrapped, so
            // the not-found error above is not rewrapped.
            var storageUnit = StorageUnit.FindByBin(id);
            if (storageUnit == null)
            {
                throw new CTWebAPIException($"Could not find BIN: {id}", HttpStatusCode.OK);
            }

            try
            {
                return Request.CreateResponse(HttpStatusCode.OK, storageUnit.MapToBusinessItem());

            }
            catch (Exception e)
            {
                throw new CTWebAPIException($"{e}", HttpStatusCode.OK);
            }
        }

        [HttpPost]
        [ResponseType(typeof(BusinessItem))]
        public HttpResponseMessage Create(Model.StorageUnit.StorageUnit storageUnit)
        {
            if (storageUnit == null)
                throw new CTWebAPIException("Bad Request", HttpStatusCode.BadRequest);

            // A missing Lines list becomes empty so Add always receives a list.
            if (storageUnit.Lines == null)
                storageUnit.Lines = new List<Model.StorageUnit.StorageUnitLine>();


            // Units with children or license plates are rejected, so only header and plain lines
            // can be created here.
            if (storageUnit.Children != null && storageUnit.Children.Count > 0)
                throw new CTWebAPIException("Cannot Add this feature to Storage Unit", HttpStatusCode.OK);

            if (storageUnit.LicensePlates != null && storageUnit.LicensePlates.Count > 0)
                throw new CTWebAPIException("Cannot Add this feature to Storage Unit", HttpStatusCode.OK);
            
            var result = storageUnit.Add();
            // A BusinessItem result is flattened with ToPlainObject. Any other result, null
            // included, is returned as is.
            object data = result;
            if (result != null)
            {
                if (result is BusinessItem)
                {
                    data = (result as BusinessItem).ToPlainObject();
                }
            }
            // Reference loops are skipped and null properties are omitted when the response is
            // serialized with these settings.
            JsonSerializerSettings settings = new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, NullValueHandling = NullValueHandling.Ignore};
            
            return Request.CreateResponse(HttpStatusCode.OK, data, settings);

        }

        [HttpPatch]
        [ResponseType(typeof(BusinessItem))]
        public HttpResponseMessage Update(Model.StorageUnit.StorageUnit storageUnit)
        {
            if (storageUnit == null)
                throw new CTWebAPIException("Bad Request", HttpStatusCode.BadRequest);

            if (storageUnit.Lines == null)
                storageUnit.Lines = new List<Model.StorageUnit.StorageUnitLine>();


            // The target is found by the body's Code. Fields not sent keep their stored values
            // because the body is merged in, not swapped in.
            StorageUnit existing = StorageUnit.FindBySUCode(storageUnit.Code);

            if (existing == null)
            {
                throw new CTWebAPIException($"Could not find Storage Unit: {storageUnit.Code}", HttpStatusCode.OK);
            }
            existing.General.JoinFrom(storageUnit.General);

            if (storageUnit.Lines != null)
            {
                foreach (var line in storageUnit.Lines)
                {
                    // Incoming lines are matched to stored ones by WMSLineNum. A match is merged
                    // with JoinFrom, and a line with no match is appended.
                    StorageUnitLine existingLine =  (StorageUnitLine) existing.Lines.FirstOrDefault(prp => prp["WMSLineNum"] == line["WMSLineNum"]);

                    if (existingLine == null)
                        existing.Lines.Add(line);
                    else existingLine.JoinFrom(line);
                }
            }
            var result=  existing.Update();
            object data = result;
            if (result != null)
            {
                if (result is BusinessItem)
                {
                    data = (result as BusinessItem).ToPlainObject();
                }
            }
            JsonSerializerSettings settings = new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, NullValueHandling = NullValueHandling.Ignore};

            return Request.CreateResponse(HttpStatusCode.OK, data, settings);

        }

        [HttpDelete]
        [ResponseType(typeof(BusinessItem))]
        [Route("{orderID}")]
        public HttpResponseMessage Delete(int id)
        {
            var existing = StorageUnit.FindByDocEntry(id);
            if (existing == null)
            {
                throw new CTWebAPIException($"Could not find Storage Unit: {id}", HttpStatusCode.OK);
            }

            // The object held in memory after Remove is what the response returns.
            existing.Remove();
            return Create(HttpStatusCode.OK, existing.ToBusinessItem());

        }

        [HttpPost]
        [Route("Close")]
        [ResponseType(typeof(BusinessItem))]

        public HttpResponseMessage Close([FromBody] Request.Close close)
        {
            // Both the wrapper and its Close item are required, since the unit code is read from
            // Close["Code"].
            if (close == null || close.Close == null) throw new CTWebAPIException("Parameter Close is missing", HttpStatusCode.OK);
            
            StorageUnit existingSU = StorageUnit.FindBySUCode(close.Close["Code"].ToValueString());

            if (existingSU == null)
                throw new CTWebAPIException($"Could not find Storage Unit: {close.Close["Code"].ToValueString()}", HttpStatusCode.OK);

            if (close.LicensePlates != null)
            foreach (var container in close.LicensePlates)
            {
              // Each license plate first takes the fields of the Close item through JoinFrom, then
              // all of them go to the unit's Close call with the switch options.
              container.JoinFrom(close.Close);

            }
            var result = existingSU.Close(close.Switch, close.SwitchRemove, close.Close, close.LicensePlates);
            return Create(HttpStatusCode.OK, result.ToPlainObject());

        }

        [HttpGet]
        [Route("GetByLicensePlate")]
        [ResponseType(typeof(StorageUnit))]
        public HttpResponseMessage GetByLicensePlate([System.Web.Http.FromUri(Name ="Code")]string id)
        {
            var sscc = id;
            // Candidates are loaded whose Code or SSCC equals the input. LoadNestedElements is
            // needed because the owning unit is read from SubElements below.
            var container = BOManager.Instance.FindAll<LicensePlate>(new BOSearch()
            {
                SearchCriteria = new BOSearchCriteria(new List<BOSearchCriterion>() { new BOSearchCriterion("Code", sscc), new BOSearchCriterion("SSCC", sscc)
                }, BOSearchCriteria.BOCondition.Or),
                RetriveOptions = new BORetriveOptions(boArrangedByAx: false)
                {
                    LoadNestedElements = true,

                }
            }).FirstOrDefault(bb => bb["SSCC"].Equals(sscc, StringComparison.InvariantCultureIgnoreCase) || bb.Attachments.Any(prp => prp.Equals(sscc, StringComparison.InvariantCultureIgnoreCase)));

            if (container == null)
                throw new CTWebAPIException($"Could not find Container LP: {sscc}", HttpStatusCode.OK);
            
            // The owning unit is the nested element whose Code equals the plate's StorageUnitID.
            // It is then reloaded by code so the full unit is returned.
            var su = container.SubElements.Find(prp => prp.Code == container["StorageUnitID"]);
            if (su == null)
                throw new CTWebAPIException($"Could not find Storage Unit: {container["StorageUnitID"]}", HttpStatusCode.OK);

            StorageUnit en = StorageUnit.FindBySUCode(su.Code);
            if (en == null)
                throw new CTWebAPIException($"Could not find Storage Unit: {su.Code}", HttpStatusCode.OK);

            return Request.CreateResponse(HttpStatusCode.OK, en.ToBusinessItem());
        }

        [HttpPost]
        [Route("ChangeStatus")]
        [ResponseType(typeof(BusinessItem))]
        public HttpResponseMessage ChangeStatus([FromBody] Request.SUStatusChange suStatusChange)
        {
            // Items are found by SSCC. An empty result, or a first match of the atCreator type, is
            // reported as not found.
            var existingItems = atCreator.FindBySSCC(suStatusChange.SSCC);
            if (existingItems == null || existingItems.Count == 0 || existingItems[0].Type == atCreator)
            {
                throw new CTWebAPIException($"Could not find Container/License Plate {suStatusChange.SSCC}", HttpStatusCode.OK);
            };
            var result = existingItems[0].ChangeStatus(suStatusChange.Status);
            // Only the first joined collection's source table is turned into the response item.
            var item = BOFormatter.Instance.DbDataTableToBusinessItem(result.GetJoinedCollections()[0].Source);
            return Request.CreateResponse(HttpStatusCode.OK, item);
        }
        [HttpPatch]
        [Route("UpdateLicensePlate")]
        [ResponseType(typeof(LicensePlate))]
        public HttpResponseMessage UpdateLicensePlate(StorageUnitsController.UpdateLicensePlateInStorageUnit updateLicensePlateInStorageUnit)
        {
            // The storage unit code comes from the SUHeader item, and the plate to edit from
            // NewElement.
            var SUCode = ((object)updateLicensePlateInStorageUnit.SUHeader["SUCode"]).ToValueString();
            StorageUnit suExisting = StorageUnit.FindBySUCode(SUCode);
            LicensePlate container = (LicensePlate)updateLicensePlateInStorageUnit.NewElement;

            if (suExisting == null)
            {
                throw new CTWebAPIException($"Could not find Storage Unit: {SUCode}", HttpStatusCode.OK);
            }

            // The plate is matched among the unit's children by Code.
            var existing = (LicensePlate) suExisting.Children.FirstOrDefault(prp => (container["Code"]).Equals(prp["Code"]));
            if (existing == null)
            {
                throw new CTWebAPIException($"Could not find Container LP: {container.Code} in Storage Unit: {SUCode}", HttpStatusCode.OK);
            }
            // Only a plate whose Status is "C" continues; any other status is rejected.
            if (!"C".Equals(((object)existing["Status"]).ToValueString()))
            {
                throw new CTWebAPIException($"Cannot  update Closed Container or License Plate", HttpStatusCode.OK);
            };

            if ((!(((object)container["Code"]).IsObjectNull())) && (!(container["Code"]).Equals(existing["Code"])))
            {
                existing["Code"] = container["Code"];
            };
            // Incoming attachments drive the sizes. If the plate had none, it takes them, and the
            // container's height and weight are added to the unit's totals, e.g. unit height 100
            // plus 20 gives 120. If the first attachment differs, the plate height is reset to "0"
            // before the same additions and the first attachment is replaced.
            if ((!container.Attachments.IsObjectNull()))
            {
                if (existing.Attachments.IsObjectNull())
                {
                    suExisting.Height = suExisting.Height + container.Height;
                    suExisting.Weight = suExisting.Weight + container.Weight;
                    existing.Attachments = container.Attachments;
                    existing.Weight = container.Weight;
                    if (!(container.Height.IsObjectNull()))
                    {
                        existing.Height = container.Height;
                    };
                }
                else if (!(container.Attachments[0].Equals(existing.Attachments[0])))
                {
                    existing["Height"] = 0.ToString() ;
                    suExisting.Height = suExisting.Height + container.Height;
                    suExisting.Weight = suExisting.Weight + container.Weight;
                    existing.Attachments[0] = container.Attachments[0];
                    existing.Weight = container.Weight;
                    if (!(container.Height.IsObjectNull()))
                    {
                        existing.Height = container.Height;
                    }
                }

            }
            else
            {
                // With no incoming attachments, the plate height is reset to "0".
                existing["Height"] = 0.ToString();
            };

            if (!(container.Weight.IsObjectNull()))
            {
                existing.Weight = container.Weight;
            };


            // Update 1 saves through the storage unit. Any other value saves the plate, then
            // updates the matching atContainerPlates child's dependencies and saves that child
            // through BOManager.
            if (updateLicensePlateInStorageUnit.Update == 1)
            {
                 var UpdatedStorageUnit =  existing.UpdateStorageUnit(suExisting);
                return Request.CreateResponse(HttpStatusCode.OK, UpdatedStorageUnit.ToPlainObject());

            }
            else
            {
                var UpdatedContainer = existing.UpdateLicensePlate();
                var UpdatedStorageUnit = suExisting.Children.Where(prp => (prp["Type"].Equals(StorageUnit.atContainerPlates))).FirstOrDefault(prp => (updateLicensePlateInStorageUnit.NewElement["Code"]).Equals(prp["Code"]));
                UpdatedStorageUnit.UpdateDependencies(suExisting, UpdatedStorageUnit.Type, UpdatedContainer);
                var UpdateFinished = BOManager.Instance.Update(UpdatedStorageUnit);
                return Request.CreateResponse(HttpStatusCode.OK, UpdateFinished.ToPlainObject());
            }
        }

        [HttpPost]
        [Route("NewLicensePlate")]
        [ResponseType(typeof(BusinessItem))]
        public HttpResponseMessage NewLicensePlate(StorageUnitsController.NewLicensePlateInStorageUnit newLicensePlateInStorageUnit)
        {
            var SsCode = newLicensePlateInStorageUnit.Code;
            BusinessItem value = newLicensePlateInStorageUnit.NewElement;

            StorageUnit suExisting = StorageUnit.FindBySUCode(SsCode);
            if (suExisting == null)
            {
                throw new CTWebAPIException($"Could not find Storage Unit: {SsCode}", HttpStatusCode.OK);
            }
            else
            {
                // The new plate's WMSLineNum is one past the highest among atContainerPlates
                // children, so numbers 1, 2 and 3 give 4.
                var maxPos = suExisting.Children.Where(prp => (prp["Type"].Equals(StorageUnit.atContainerPlates))).Max(prp => prp["WMSLineNum"].ToValueInt());
                value["WMSLineNum"] = maxPos + 1;
                // A child with the same Code already in the unit stops the insert before anything
                // is saved.
                var existingChild = suExisting.Children.FirstOrDefault(prp => (value["Code"]).Equals(prp["Code"]));
                if (existingChild != null)
                {
                    throw new CTWebAPIException($"{existingChild} with Code: {value["Code"]} already exists in Storage Unit!", HttpStatusCode.OK);
                };

                // When a storage unit exists with the new plate's code, a container line is built
                // from that unit's warehouse, unit-of-measure and batch fields. It carries the
                // existing plates plus the new one, with quantity 1 and the same WMSLineNum.
                StorageUnit existingLP = StorageUnit.FindBySUCode(value["Code"]);
                if (existingLP != null)
                {
                    StorageUnitLine line1 = new StorageUnitLine(BOManager.Instance);
                    line1.Type = StorageUnit.atContainer;
                    line1.SubElements.AddRange(suExisting.Children.Where(prp => prp["Type"].Equals(StorageUnit.atContainerPlates)));
                    line1.SubElements.Add(value);
                    line1["ItemCode"]= value["StorageUnitID"];
                    line1["WhsCode"] = existingLP["WhsCode"];
                    line1["Quantity"] = 1;
                    line1["UoMQuantity"] = 1;
                    line1["ItemDescription"] = value["Code"];
                    line1["UoMCode"] = existingLP["UoMCode"];
                    line1["UoMDescription"] = existingLP["UoMDescription"];
                    line1["WMSLineNum"] = maxPos + 1;
                    line1["SerialNumber"] = value["SSCC"];
                    line1["BatchNumber"] = existingLP["BatchNumber"];
                    line1["ActionType"] = "2";
                    line1["Status"] = "C";
                    // The line gets one serial detail and one batch detail, each built from the
                    // line.
                    line1.SerialDetails.Add(new Model.StorageUnit.SerialNumberDetail(line1));
                    line1.BatchDetails.Add(new Model.StorageUnit.BatchDetail(line1));
                    suExisting.Lines.Add(line1);
                };
                var result = suExisting.Update();
                return Request.CreateResponse(HttpStatusCode.OK, result.ToPlainObject());
            }
        }

        /// <summary>
        /// Gives the atCreator value used by ChangeStatus a short local name.
        /// </summary>
        private const StorageUnitType atCreator = StorageUnit.atCreator;

        /// The BO classes of this API read and save over this request's connection.
        protected override void Initialize(System.Web.Http.Controllers.HttpControllerContext controllerContext)
        {
            // The base setup runs first so the controller context is in place. The request is
            // stored before any action calls BOManager.Instance.
            base.Initialize(controllerContext);
            BOManager.Request = controllerContext.Request;
        }

        /// <summary>
        /// Short helper used by Delete and Close. It shares the name of the Create action but takes
        /// a status and a value.
        /// </summary>
        private HttpResponseMessage Create(HttpStatusCode status, object value) => Request.CreateResponse(status, value);

        /// <summary>
        /// Body of the UpdateLicensePlate action. Update set to 1 chooses the save through the
        /// storage unit; any other value saves the plate.
        /// </summary>
        public class UpdateLicensePlateInStorageUnit
        {
            public BusinessItem SUHeader
            {
                get;
                set;
            }
            public LicensePlate NewElement
            {
                get;
                set;
            }
            public int Update
            {
                get;
                set;
            }

        }
        /// <summary>
        /// Body of the NewLicensePlate action. Code is the storage unit code, and NewElement is the
        /// plate to insert.
        /// </summary>
        public class NewLicensePlateInStorageUnit
        {
            public string Code
            {
                get;
                set;
            }

            public BusinessItem NewElement
            {
                get;
                set;
            }
        }

    }
}
