/*
 * Builds a screen for entering dimension values, serves the option lists for it, and saves the
 * chosen values. GetDimensions loads a workflow template and reads the active dimensions. For each
 * dimension it adds a label and a remote-bound editor to the first step, plus a matching header
 * property on the returned item. For one transaction type it adds a second set of fields. Each
 * editor loads its options from DimensionList. SaveDimensions copies the submitted values onto the
 * cached business object and returns a thinned copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using Hangfire;
using Newtonsoft.Json;
using OpenNETCF.IoC;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class DimensionsController : BaseController
    {
        /// <summary>
        /// Returns the template workflow with one row per active dimension. It pre-fills each field
        /// from the matching property on the incoming item.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/dimensions", Name = "diemnsionsworkflow")]
        public IHttpActionResult GetDimensions(BusinessItem value, int wmsLineNum = -1)
        {
            // The loops below fill this item with one header property per generated field, and it
            // is passed to GetWorkflow alongside the template.
            BusinessItem dimensions = new BusinessItem();
            var workflow = GetWorkflow("dimensions/dimensions.xml", dimensions);
            // Layout values: the first row sits at 55 and each row advances by 18 + 3 = 21, so row
            // n sits at 55 + 21n. Labels start at 3 and are 110 wide, and editors start at 110 and
            // are 120 wide.
            int pozycja = 55;
            int wysokosc = 18;
            int labellefty = 110;
            int lablewidth = 120;
            int odstep = 3;
            float fontsize = 8;

            int top = pozycja;
            var step = workflow.Steps[0];

            // Copies the template's items so the generated ones come after them. The list is
            // written back to the step only at the end.
            var item = new System.Collections.Generic.List<Model.UI.AppDescription.Item>(step.Items);
            string json = JsonConvert.SerializeObject(step);
            var transactionWMS = (TransactionWMS)value.Header.GetValue<int>("TransactionWMS");

            // Gives one row per active dimension. Rows and Uid suffixes follow the order of the
            // result.
            var dims = Connection.ExecuteList(@"SELECT ""DimCode"", ""DimName"", ""DimDesc"" FROM ""ODIM"" WHERE ""DimActive"" = 'Y'");
            for (int i = 0; i < dims.Count; i++)
            {
                item.Add(new Model.UI.AppDescription.Item { Enabled = 1, FontSize = fontsize, Height = 18, Left = odstep, Top = top, Type = 15, Uid = $"lblDim{i}", Width = 110, BackgroundColor = "255;255;255;", ForeColor = 0, Specyfic = new Specific { Title = dims[i].Header["DimDesc"] } });

                var propertyInfo = new Model.BO.PropertyInfo();
                dimensions.BusinessObject.Header.Add(propertyInfo);
                // The bind field and the header property share this name, for example OcrCode1 for
                // DimCode 1, so the editor's value lands in that property.
                string ocrName = $"OcrCode{dims[i].Header["DimCode"]}";
                item.Add(new Model.UI.AppDescription.Item { Enabled = 1, FontSize = 9, Height = wysokosc, Left = labellefty, Top = top, Type = 17, Uid = $"eDimensions{i}", Width = lablewidth, BackgroundColor = "255;255;255;", ForeColor = 0, Specyfic = new Specific { Title = "", Databind = new DatabindDescription { BindField = ocrName, Type = "local", DatasourceId = "Header" } } }
                );
                item.Last().Specyfic.RowHeight = wysokosc;
                item.Last().Specyfic.Databind.DatasourceId = "Header";
                // The initializer made this binding local, and here it is switched to remote. The
                // editor fetches options from DimensionList for this dimension code, stores
                // OcrCode and shows only OcrName.
                item.Last().Specyfic.Databind.Type = "remote";
                item.Last().Specyfic.Databind.ValueMember = "OcrCode";
                item.Last().Specyfic.Databind.Url = $"api/dimensions/{dims[i].Header["DimCode"]}";
                item.Last().Specyfic.Databind.DisplayColumns = new DisplayColumn[]{
                        new DisplayColumn(){ Alias = "OcrCode",Visible =false,Bounds="0,0,-1,30"},
                        new DisplayColumn(){ Alias = "OcrName",Visible =true,Bounds="0,0,-1,30"}
                    };
                // Carries any value already on the incoming item, so a reopened screen shows the
                // earlier choice. A missing value becomes null.
                dimensions.Header.Add(new BusinessProperty { Name = ocrName, DataType = propertyInfo.DataType, Value = value.GetValue<string>($"{ocrName}", null) });

                // Moves down one row, 18 + 3 = 21.
                top += wysokosc + odstep;
            }


            // Only this transaction type gets the second block, and top continues from the first
            // block so its rows stack below it.
            if (transactionWMS == TransactionWMS.cgdICWMSisuRelease)
            {
                foreach (var dim in dims)
                {
                    // Rewrites the names for the second block's labels only. The first block's
                    // labels were already built from the old values.
                    dim.Header["DimName"] = dim.Header["DimName"].ToString().Replace("Dimension", "Cogs Dimension");
                    dim.Header["DimDesc"] = dim.Header["DimDesc"].ToString().Replace("Dimension", "Cogs Dimension");
                }

                for (int i = 0; i < dims.Count; i++)
                {
                    item.Add(new Model.UI.AppDescription.Item { Enabled = 1, FontSize = fontsize, Height = 18, Left = odstep, Top = top, Type = 15, Uid = $"lblDimcogs{i}", Width = 110, BackgroundColor = "255;255;255;", ForeColor = 0, Specyfic = new Specific { Title = dims[i].Header["DimDesc"] } });

                    var propertyInfo = new Model.BO.PropertyInfo();
                    dimensions.BusinessObject.Header.Add(propertyInfo);
                    // The CogsOcrCo prefix, for example CogsOcrCo1, keeps these properties apart
                    // from the OcrCode ones. Both blocks still load options from the same URL.
                    string ocrName = $"CogsOcrCo{dims[i].Header["DimCode"]}";
                    item.Add(new Model.UI.AppDescription.Item { Enabled = 1, FontSize = 9, Height = wysokosc, Left = labellefty, Top = top, Type = 17, Uid = $"eDimensionscogs{i}", Width = lablewidth, BackgroundColor = "255;255;255;", ForeColor = 0, Specyfic = new Specific { Title = "", Databind = new DatabindDescription { BindField = ocrName, Type = "local", DatasourceId = "Header" } } }
                    );
                    item.Last().Specyfic.RowHeight = wysokosc;
                    item.Last().Specyfic.Databind.DatasourceId = "Header";
                    item.Last().Specyfic.Databind.Type = "remote";
                    item.Last().Specyfic.Databind.ValueMember = "OcrCode";
                    item.Last().Specyfic.Databind.Url = $"api/dimensions/{dims[i].Header["DimCode"]}";
                    item.Last().Specyfic.Databind.DisplayColumns = new DisplayColumn[]{
                        new DisplayColumn(){ Alias = "OcrCode",Visible =false,Bounds="0,0,-1,30"},
                        new DisplayColumn(){ Alias = "OcrName",Visible =true,Bounds="0,0,-1,30"}
                    };
                    dimensions.Header.Add(new BusinessProperty { Name = ocrName, DataType = propertyInfo.DataType, Value = value.GetValue<string>($"{ocrName}", null) });

                    top += wysokosc + odstep;

                }

            }
            // Replaces the template's items with the original ones plus the generated ones.
            step.Items = item.ToArray();
            var ret = ResponseTools.GetWorkflowResponse(workflow);
            return ResponseMessage(ret);
        }
        /// <summary>
        /// Lists the active codes of dimension id that are valid today. The response is JSON with a
        /// pagination header.
        /// </summary>
        [HttpGet]
        [Route("api/dimensions/{id}", Name = "dimensionslist")]
        public IHttpActionResult DimensionList(int id)
        {
            // Today's date as yyyyMMdd, embedded into both SQL dialects below.
            var now = DateTime.Today.ToString("yyyyMMdd");
            string excludeInvalid = $"(T1.\"ValidFrom\" IS NULL OR T1.\"ValidFrom\" <= TO_DATE('{now}','YYYYMMDD')) AND (T1.\"ValidTo\" IS NULL OR T1.\"ValidTo\" >= TO_DATE('{now}','YYYYMMDD'))";
            string excludeInvalidDataBase = $"(T1.\"ValidFrom\" IS NULL OR T1.\"ValidFrom\" <= CONVERT (datetime, '{now}', 112)) AND (T1.\"ValidTo\" IS NULL OR T1.\"ValidTo\" >=  CONVERT (datetime, '{now}', 112) )";
            string excludeInvalidUse = "";
            // HANA needs TO_DATE, while the other branch uses CONVERT with style 112 (yyyymmdd).
            if (Connection.IsHana)
            {
                excludeInvalidUse = excludeInvalid;
            }
            else
            {
                excludeInvalidUse = excludeInvalidDataBase;
            }

            // A LEFT JOIN leaves T1 columns null for codes without OCR1 rows. The IS NULL checks
            // let those codes through.
            var rows = Connection.ExecuteList($@"SELECT T0.""OcrCode"", T0.""OcrName"" FROM ""OOCR"" T0 LEFT JOIN ""OCR1"" T1 ON T0.""OcrCode"" = T1.""OcrCode"" WHERE T0.""DimCode"" = {id} AND T0.""Active"" = 'Y' AND {excludeInvalidUse}");
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            // Reports every row as a single page.
            string paginationHeaderValue =
               ResponseTools.GetPaginationHeaderString(Request, "validvaluesforudf", 0, rows.Count, 1, rows.Count);

            ResponseTools.AddPaginationHeader(result, paginationHeaderValue);

            result.Content = new ObjectContent<SimpleBusinessItem[]>(
                rows.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return ResponseMessage(result);
        }


        [HttpPut]
        [Route("api/dimensions/save", Name = "savedimensions")]
        public IHttpActionResult SaveDimensions(BusinessItemPlaceholder items, int wmsLineNum = -1)
        {
            // Requires at least two items: the document first, then the chosen values.
            BusinessItem document = items.BusinessItems[0];
            var cache = RootWorkItem.Services.Get<IBOCacheService>();
            // The cached copy replaces the submitted document, so the values are written onto the
            // cached object.
            document = cache.GetCachedBO(document);
            BusinessItem chosenValues = items.BusinessItems[1];

            foreach (BusinessProperty property in chosenValues.Header)
            {
                // A null value becomes an empty string, so a cleared selection still overwrites
                // the stored field.
                if (property.Value != null)
                    document[property.Name] = property.Value;
                else
                    document[property.Name] = "";
            }
            // Stores the full object before thinning, so the cache keeps all fields while the
            // response carries the thinner copy.
            cache.UpdateBO(document);
            document = cache.ThinnerBO(document);
            return Content(HttpStatusCode.OK, document);
        }
    }
}
