/*
 * Serves the goods-issue HTTP endpoints: a client-version check, a paged and searchable browse
 * list, the browse column definitions, and two routes that post a document. Each endpoint creates
 * a GoodsIssueService or calls a helper over the controller's shared connection conn. Most
 * endpoints pass caught exceptions to Logger.LogException and throw what it returns. Both post
 * routes normalise objectId. When validate is true they return the body without saving; otherwise
 * they save it through GoodsIssueDocumentHelper.SaveDocument and answer 201 with the saved form.
 * The WithSU route first runs PrepareDocumentWithSU, which turns selected storage units in status
 * CR into child containers, drops unselected lines and reorders the lines.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.BusinessLogic.GoodsIssue;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.BusinessItem.Helpers;

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [WebAPI.Model.TimeActionFilter.TimeActionFilter]
    public partial class GoodsIssueController : BaseController
    {
        [Route("api/GI/CheckServerCompatibility")]
        [HttpPost]
        public bool CheckServerCompatibility(BusinessItem<BusinessProperty> serverCompatibilityParams)
        {
            Model.Services.GoodsIssueService service = new Model.Services.GoodsIssueService(conn);
            // The version is read from the posted item's "ClientVersion" property, and the service
            // makes the comparison.
            string clientVersion = serverCompatibilityParams.GetValue<string>("ClientVersion");
            return service.CheckServerCompatibility(clientVersion);
        }


        [Route("api/GI/Browse")]
        [HttpGet]
        public IHttpActionResult GetIndex([FromUri]int Limit = 20, [FromUri]int offset = 0, [FromUri]string searchKeyword = null, [FromUri(Name = "$inlinecount")]string inlinecount = null)
        {
            Model.Services.GoodsIssueService service = new Model.Services.GoodsIssueService(conn);
           
            try
            {
               
                // Each pair maps a searchable field to a second key. The list passed to
                // SearchHelper, together with service.SearchArgs, is in the order order, item,
                // customer.
                KeyValuePair<string, string> qOrder = new KeyValuePair<string, string>("ProductionOrderNumber", "PPMN");
                KeyValuePair<string, string> qCustomer = new KeyValuePair<string, string>("CustomerCode", "CCode");
                KeyValuePair<string, string> qItem = new KeyValuePair<string, string>("ItemCode", "ICode");

                string search;
                // A null or empty keyword gives an empty filter, so the count and table below
                // cover every row. The using block disposes FormattingUtil right after the query
                // is built.
                if (!String.IsNullOrEmpty(searchKeyword))
                    using (new FormattingUtil(conn, Formatting.GoodsIssue, true))
                        search = SearchHelper.GetSearchQuery(searchKeyword, new List<KeyValuePair<string, string>>() { qOrder, qItem, qCustomer }, service.SearchArgs);
                else
                    search = "";

                // The count uses the same filter but not Limit or offset, so __count reports every
                // match rather than just the returned page.
                int rowcount = service.GetResultsCount(search);

                inlinecount = inlinecount == "allpages" ? "true" : "false";

                // Limit and offset default to 20 and 0, so a request with no parameters returns
                // the first 20 rows.
                var t = service.GetIndexTable(Limit, offset, search);
                var rows = service.PreparePrefsBatch(t);
                var m = new Dictionary<string, BusinessItem<BusinessProperty>>();
                foreach (var form in rows)
                {
                    // Dictionary.Add throws ArgumentException on a repeated Id. The catch below
                    // logs that exception and rethrows it.
                    m.Add(form["Id"], form);
                }
                var query = new QueryResult
                {
                    data = rows,
                    odata_metadata = "http://host/odata/$metadata#GoodsIssue(Id)",
                    __metadata = m,
                    __count = rowcount.ToString()
                };

                return Ok(query);
            }
            catch (Exception e)
            {
                throw Logger.LogException(e);
            }

            
        }

        [Route("api/GI/IndexCols")]
        [HttpGet]
        public IHttpActionResult GetIndexColumnList()
        {
            Model.Services.GoodsIssueService service = new Model.Services.GoodsIssueService(conn);
            
            try
            {
                List<IndexColumnDef> res = service.GetIndexColumnList();
                return Ok(res);
            }
            catch (Exception e)
            {
                throw Logger.LogException(e);
            }

            
        }

        /// <summary>
        /// Add SU fields from join
        /// </summary>
        [Route("api/GI/WithSU/{objectId}/{validate?}")]
        [Route("api/GI/WithSU")]
        [HttpPost]
        public IHttpActionResult PostDocumentWithSU(BusinessItem<BusinessProperty> goodsIssueForm, string objectId, bool validate = false,string hash="")
        {
            try
            {
                // A null objectId stays null; any other value is replaced by the result of
                // AssignObjectId before the save.
                objectId = objectId != null ? GoodsIssueValidationHelper.AssignObjectId(objectId) : objectId;

                // Preparation runs before the validate check, so a validate request gets back the
                // transformed form rather than the raw body.
                PrepareDocumentWithSU(goodsIssueForm);
            
                if (validate) return Ok(goodsIssueForm);
                // The form returned by SaveDocument replaces the posted one, and its DocNum is
                // used in the Created location.
                goodsIssueForm = GoodsIssueDocumentHelper.SaveDocument(goodsIssueForm, conn, objectId: objectId,hash:hash);
                
                return Created("https://app.example/CreateGIFromLP/form/GoodsIssue/" + goodsIssueForm["DocNum"], goodsIssueForm);
            }
            catch (Exception e)
            {
                // The value LogException returns replaces e, so that value is what propagates to
                // the caller.
                e = Logger.LogException(e);
                throw e;
            }

            
        }

        [Route("api/GI")]
        [HttpPost]
        public IHttpActionResult PostDocument(BusinessItem<BusinessProperty> goodsIssueForm, string objectId, bool validate = false, string hash = "")
        {
           
            try
            {
                // As in the WithSU route, a null objectId is left as is.
                objectId = objectId != null ? GoodsIssueValidationHelper.AssignObjectId(objectId) : objectId;

                // With validate set, nothing is saved and the response is 200 carrying the
                // unchanged body.
                if (validate) return Ok(goodsIssueForm);
                goodsIssueForm = GoodsIssueDocumentHelper.SaveDocument(goodsIssueForm, conn, objectId: objectId, hash: hash);

                return Created("https://app.example/CreateGIFromLP/form/GoodsIssue/" + goodsIssueForm["DocNum"], goodsIssueForm);

            }
            catch (Exception e)
            {
                e = Logger.LogException(e);
                throw e;
            }


        }



        /// <summary>
        /// LINES-Selected SU EXPAND-SU_LINES-SUMATERIALS Data enriching SU - additional SU join / prepare
        /// </summary>
        /// <param name="goodsIssueForm"></param>
        private void PrepareDocumentWithSU(BusinessItem<BusinessProperty> goodsIssueForm)
        {
            // Caches item names by SU type, so each distinct Type causes at most one database
            // lookup per call.
            var dict = new Dictionary<string, string>();

                var lines = goodsIssueForm.GetContainers().ToList();
                int maxWmsLineNum = lines.Select(x => x.GetValue<int>("WMSLineNum")).DefaultIfEmpty(0).Max();

                foreach (var line in lines)
                {
                    // Every line starts as Preselected = 1. Lines holding at least one CR licence
                    // plate are switched to 0 below.
                    line.Properties.Add(new BusinessProperty() { Name = "Preselected", Value = 1, });

                    var licensePlates = line.GetValue<List<LicensePlate>>("SelectedLicensePlate");
                    // A line with no SelectedLicensePlate list, or with no plate whose Status is
                    // CR (case-insensitive), keeps Preselected 1 and gets no SU containers.
                    if (licensePlates == null || !licensePlates.Exists(l => l["Status"].ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase)))
                        continue;

                    var preselected = line.Properties.Find(x => x.Name.Equals("Preselected", StringComparison.InvariantCultureIgnoreCase));
                    
                        preselected.Value = 0;

                    // Adds one child per CR plate. It carries the plate's SUCode as DistNumber, a
                    // fixed Quantity of 1 and an OpenQuantity of 0.
                    line.Containers.AddRange(licensePlates.FindAll(lpl => lpl["Status"].ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase)).Select(su =>
                    {
                        var container = new SubBusinessItemContainer();
                        container.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = su["SUCode"] });
                        container.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = "STU" });

                        // If BinCode is empty and the plate's BinAbs is non-zero, the bin code is
                        // looked up from the header's BinAbs. Otherwise the plate's own BinCode is
                        // kept.
                        dynamic location = su["BinCode"];
                        if (string.IsNullOrEmpty(location))
                        {
                            if (su["BinAbs"] != 0)
                                location = conn.BinCode(su.Header.GetValue<int>("BinAbs"));
                        }
                        container.Properties.Add(new BusinessProperty() { Name = "Location", Value = location });
                        container.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = "False" });

                        // The counter is shared by all lines, so SU numbering continues across the
                        // whole document rather than restarting per line.
                        maxWmsLineNum++;
                        container.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = maxWmsLineNum });

                        string suType = su["Type"];
                        if (!string.IsNullOrEmpty(suType))
                        {
                            if (!dict.ContainsKey(suType))
                                dict[suType] = conn.ExecuteScalar<string>(string.Format("SELECT \"ItemName\" FROM \"OITM\" WHERE \"ItemCode\" = '{0}'", suType.Replace("'", "''")));
                            // A non-empty Type is replaced by the looked-up item name; an empty
                            // Type is stored unchanged.
                            suType = dict[suType];
                        }
                        container.Properties.Add(new BusinessProperty() { Name = "SUType", Value = suType });
                        container.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = 1d });
                        container.Properties.Add(new BusinessProperty() { Name = "OpenQuantity", Value = 0d });
                        return container;
                    }));
                }


                // Keeps only lines whose SelectedQty is above zero. The form's line list is then
                // cleared and refilled with each kept line's PrepareContainers output.
                var filteredLines = lines.FindAll(ln => ln["SelectedQty"] > 0);
                goodsIssueForm.GetContainers().Clear();
                foreach(var ln in filteredLines)
                {
                var preparedLines = ln.PrepareContainers();
                    foreach(var prepLine in preparedLines)
                    goodsIssueForm.GetContainers().Add(prepLine);
                
                }
            // When no line is selected, the first original line is still emitted. Its first
            // prepared container loses its first property and gets that line's SelectedQty and a
            // Quantity of 0.
            if (filteredLines.Count == 0) {
                    var preparedLines = lines[0].PrepareContainers();
                    preparedLines[0].Properties.RemoveAt(0);
                    preparedLines[0].Properties.Add(new BusinessProperty() { Name = "SelectedQty", Value = lines.Select(ln => ln.GetValue<double>("SelectedQty")).First() });
                    preparedLines[0].Properties.Add(new BusinessProperty() { Name = "Quantity", Value = 0 });
                    foreach (var prepLine in preparedLines)
                        goodsIssueForm.GetContainers().Add(prepLine);
                }

            foreach (var line in goodsIssueForm.GetContainers())
            {
                // Only the first child with an SUCode loses ParentWMSLineNum, and only the first
                // child without one loses BinAbsEntry.
                line.Containers.Find(x => x.Properties.Exists(y => y.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase)))?.Properties.RemoveAll(pr => pr.Name.Equals("ParentWMSLineNum", StringComparison.InvariantCultureIgnoreCase));
                line.Containers.Find(s => !s.Properties.Exists(p => p.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase)))?.Properties.RemoveAll(prp => prp.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase));
                if (line.GetValue<double>("SelectedQty") > 0)
                {
                    // Writes the line's SelectedQty into the second property, by position, of each
                    // child whose SelectedQty is positive.
                    line.Containers.Where(pr => pr["SelectedQty"] > 0).ToList()
                    .ForEach(x => x.Properties[1].Value = line.GetValue<double>("SelectedQty"));
                    if (line.GetValue<double>("Quantity") <= 0)
                    {
                        var c = line.Containers.Find(s => s.Properties.Exists(p => p.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase)))?.Properties.Find(p => p.Name.Equals("ParentWMSLineNum", StringComparison.InvariantCultureIgnoreCase));
                        if (c != null)
                            line.Properties.Add(c);
                    }
                }
            }
            // Sorts by the WMSLineNum of the line's first SU child if it has one, else by the
            // line's own WMSLineNum. The two keys are compared through IComparable, so they must
            // share a runtime type. List.Sort is not stable for equal keys.
            goodsIssueForm.GetContainers().Sort((x, y) =>
            {
                var xLineNum = x.Containers.Find(s => s.Properties.Exists(p => p.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase))) != null ? x.Containers.Find(s => s.Properties.Exists(p => p.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase)))["WMSLineNum"] : x.GetValue<int>("WMSLineNum");
                var yLineNum = y.Containers.Find(s => s.Properties.Exists(p => p.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase))) != null ? y.Containers.Find(s => s.Properties.Exists(p => p.Name.Equals("SUCode", StringComparison.InvariantCultureIgnoreCase)))["WMSLineNum"] : y.GetValue<int>("WMSLineNum");
                return ((IComparable)xLineNum).CompareTo(yLineNum);
            });
            
        }
    }
}
