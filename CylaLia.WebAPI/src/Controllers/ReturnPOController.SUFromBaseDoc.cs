/*
 * Lists the storage units that can be returned against a base document, and adds a chosen unit to
 * the document being built. GetSUListForBaseDoc merges the requested SU codes, the codes already
 * on the business item and an optional master SU code into the scan validation parameters. It then
 * runs a custom query once with paging done by the connection, or once per qualifying base
 * document with paging done in memory. SelectSUFromBaseDocFromList checks the license plate code
 * before AddSUFromBaseDocToDocument validates it, adds a line and the SU, and recomputes
 * quantities on matching lines. The incoming business item is changed in place and returned as
 * JSON.
 */
using CylaLia.Connection;
using CylaLia.Base.Extensions;
using CylaLia.Base.Managers;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Base.SU;
using CylaLia.Base.CustomQuery;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using Force;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        [HttpGet, HttpPut]
        [Route("api/ReturnPO/GetSUListForBaseDoc", Name = "GetSUListForBaseDoc")]
        public HttpResponseMessage GetSUListForBaseDoc(BusinessItem value, int page = 0, int pageSize = 10, string suCodes = "")
        {
            HttpResponseMessage response = new HttpResponseMessage();

            var connection = Connection;
            var tran = TransactionWMS.Return;
            QueryTypeEnum type = QueryTypeEnum.GetSUForIssueDoc;


            // A null suCodes still adds one empty entry. Distinct removes repeats, so "A,B" plus
            // item codes B and C joins to "A,B,C".
            var suCodeList = new List<string>(suCodes?.Split(',') ?? new[] { "" });
            suCodeList.AddRange(SUTools.GetSuCodesFromSu(value));
            suCodes = string.Join(",", suCodeList.Distinct().ToArray());
            var masterSUCode = value.GetValue<string>("masterSUCode");
            // The master code gets a leading comma only when other codes are already in the
            // string, so "A" with master M gives "A,M".
            if (!string.IsNullOrEmpty(masterSUCode))
                suCodes += string.IsNullOrEmpty(suCodes) ? masterSUCode : "," + masterSUCode;


            var sufifType = CustomConfiguration.ReadEnumValue<SUFIFOTypeEnum>("SUFIFIType");
            // The merged codes are applied to value here, before any query is built from value
            // below.
            SUTools.AddSuScanValidationQueryParamaters(value, sufifType, suCodes);



            // The flag is read only when the header has that property, so a request without it
            // takes the single-query branch.
            var isShowListBaseDocRequest = value.Header.Any(p => p.Name.Equals("ShowListBaseDocRequest")) ? value.Header.GetValue<bool>("ShowListBaseDocRequest") : false;
            string query = string.Empty;
            int total = 0, recordCount = 0;

            var resultBusinessItem = new List<SimpleBusinessItem>();
            if (isShowListBaseDocRequest)
            {
                var baseDocInfos = GetBaseDocInfosFromRRequest(value.Header.GetValue<int>("BaseDocEntry"));
                var valueWithoutBaseDoc = Force.DeepCloner.DeepClonerExtensions.DeepClone(value);
                foreach (var item in baseDocInfos)
                {
                    // Only base documents whose BaseType equals 20 are queried. Every other entry
                    // is skipped.
                    if (item.Header.GetValue<int>("BaseType") == 20)
                    {
                        var baseDocEntry = item.Header.GetValue<int>("BaseEntry");
                        // value is overwritten on each pass so each query sees that document's
                        // entry and type. After the loop, value keeps the last matched document's
                        // values.
                        value["BaseDocEntry"] = baseDocEntry;
                        value["BaseDocumentType"] = item.Header.GetValue<int>("BaseType");
                        query = CustomQueryManager.Manager.GetQuery(connection, Request, tran, type, value, null, null, value.UserFields);
                        // Every base document query is read whole; the page is cut below from
                        // the rows of all of them, which the pagination header counts.
                        var tmpList = Connection.ExecuteList(query, ref recordCount);
                        if (tmpList != null) resultBusinessItem.AddRange(tmpList);
                    }

                }
                // The offset is page times pageSize. For example, page 2 with size 10 skips 20
                // rows of the combined list and takes 10, and recordCount and total are recomputed
                // from that list.
                resultBusinessItem = WMSConnection.Page(resultBusinessItem, out recordCount, out total, page * pageSize, pageSize);
            }
            else
            {
                // Here the connection applies the same offset and count itself and fills
                // recordCount and total through the ref arguments.
                query = CustomQueryManager.Manager.GetQuery(connection, Request, tran, type, value, null, null, value.UserFields);
                resultBusinessItem.AddRange(
                    Connection.ExecuteList(query,
                        ref recordCount,
                        ref total,
                        page * pageSize, pageSize)
                );
            }




            // Both branches leave page, pageSize, total and recordCount set, so the pagination
            // header is built the same way for each.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "GetSUListForBaseDoc", page, pageSize, total, recordCount));

            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), resultBusinessItem.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut]
        [Route("api/ReturnPO/SelectSUFromBaseDocFromList")]
        public HttpResponseMessage SelectSUFromBaseDocFromList(BusinessItem value, string lplCode)
        {
            // The checks short-circuit in order: a non-empty code, then the existence lookup, then
            // a search of the document for that plate. The SU is added only if all three pass.
            if (!string.IsNullOrEmpty(lplCode) &&
               LicensePlateManager.SUExists(Connection, lplCode, true, true) &&
               DocumentsTools.FindLicencePlate(value, lplCode) == null)
            {
                return AddSUFromBaseDocToDocument(value, lplCode);
            }
            else
                return ResponseTools.GetErrorResponse("Invalid SU Code");
        }

        private HttpResponseMessage AddSUFromBaseDocToDocument(BusinessItem value, string lplCode)
        {

            HttpResponseMessage response = new HttpResponseMessage();

            // A second, case-insensitive check against the plates already listed. For example,
            // "su01" is refused when "SU01" is present.
            if (value.LicensePlates.Count(x => x.LicensePlateNumber.Equals(lplCode, System.StringComparison.CurrentCultureIgnoreCase)) > 0)
                return ResponseTools.GetErrorResponse("This SU already exists on the list");

            SUManager SUM = new SUManager(Connection);
            SUTools tools = new SUTools();
            tools.Connection = Connection;
            CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.ClientType client = Request.GetClientType();

            var su = SUM.GetSU(lplCode);
            var shortSU = SUM.GetShortSU(lplCode, TransactionWMS.Return);

            var transaction = (TransactionWMS)value["TransactionWMS"];
            // Checkpoint validation runs before the document is changed, on the transaction stored
            // in the document itself.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, transaction, CheckPointTypeEnum.SUAddManuallyNewRow, value, su, null, value.UserFields);


            // The SU line is always written into the first child, so one is created when the
            // document has none.
            if (value.Childs.Count == 0)
                value.Childs.Add(new SubBusinessItem());
            // The line takes the SU's code, SSCC and warehouse code (passed for both warehouse
            // arguments) plus the document's CardCode. The remaining arguments are fixed values.
            BusinessItemTools.AddLineToBusinessItem(value.Childs[0],
                ((BusinessItem)su)["SUCode"],
                ((BusinessItem)su)["SSCC"],
                ((BusinessItem)su)["WhsCode"],
                ((BusinessItem)su)["WhsCode"],
                value["CardCode"],
                "0",
                "STU",
                "SU",
                -1,
                -1,
                1,
                0,
                1,
                "",
                "1"
            );

            ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(Connection, value, null, "");

            BusinessItemTools.AddSUToParent(value, su, true);

            var temporarySubRow = new BusinessItem();
            temporarySubRow.LicensePlates.Add(su);
            List<LicensePlate> toReturnList = null;
            // A BinAbs that is zero or negative is stored as 0 on the plate.
            int binAbs = ((BusinessItem)su)["BinAbs"] > 0 ? ((BusinessItem)su)["BinAbs"] : 0;


            // Wrapping the SU in a throwaway row limits the action to this SU's plates. ToList
            // enumerates the result so the action reaches every plate.
            DocumentsTools.IterateActionOverItemsLicencePlates(
            temporarySubRow,
            toReturnList,
            licencePlate =>
            {
                licencePlate.NewRow = "N";
                licencePlate.IsRow = "1";
                licencePlate.BinAbs = binAbs;
                return true;
            }).ToList();

            List<ItemIndex> listAllItemIndexFromSU = new List<ItemIndex>();
            // Fills the list with the item indexes found inside the SU. These drive the quantity
            // pass below.
            tools.ListItemInSU(su, listAllItemIndexFromSU);


            foreach (var itemIndexData in listAllItemIndexFromSU)
            {
                // && binds tighter than ||, so a line matches when it is an ItemGroup with this
                // ItemCode, or when its Class holds the code in a semicolon list, whatever its
                // LineType. For example, Class "A1;B2" matches item B2.
                var childItems = value.Childs[0].Properties
                                      .Where(x => x.GetValue<string>("LineType") == "ItemGroup" &&
                                                  x.GetValue<string>("ItemCode") == itemIndexData.Itemcode ||
                                                 (!string.IsNullOrEmpty(x.GetValue<string>("Class")) &&
                                                  x.GetValue<string>("Class")
                                                      .Split(';')
                                                      .ToList()
                                                      .Contains(itemIndexData.Itemcode))

                                                )
                                      .ToList();
                if (childItems != null && childItems.Any())
                {
                    foreach (var item in childItems)
                    {
                        ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(Connection, value, null, "");


                        Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine((TransactionWMS)value["TransactionWMS"], value, item, Connection);

                        var toReturn = new List<LicensePlate>();

                        // Each matched line gets its quantity property recalculated for this item
                        // and its WMSLineNum.
                        var helper = new HelperQty(value, item.Properties, Connection, itemIndexData.Itemcode, (int)item["WMSLineNum"], toReturn);
                        helper.SetQuantityProperty();


                        int baseDocEntry = item.GetValue<int>("BaseDocEntry");
                        int baseDocLineNum = item.GetValue<int>("BaseDocLineNum");
                        // The over-pick guard applies only to lines tied to a base document line,
                        // on Issue transactions, and when the DeliveryBlockIssueMoreThanOnOrder
                        // setting is on.
                        if (baseDocEntry > 0 && baseDocLineNum > -1 && transaction == TransactionWMS.Issue && CustomConfiguration.ReadBoolValue("DeliveryBlockIssueMoreThanOnOrder"))
                        {
                            // For example, Quantity 8 plus QtyInSU 3 gives 11. Against Ordered 10,
                            // the decimal comparison throws the translated error.
                            double pickedQuantity = item.GetValue<double>("Quantity") + item.GetValue<int>("QtyInSU", 0);
                            double quantityOrdered = item.GetValue<double>("Ordered");
                            if ((decimal)pickedQuantity > (decimal)quantityOrdered)
                                throw new System.Exception(Translator.Translate(string.Format(Translator.Translate("Cannot pick more than {0}"), item.GetValue<double>("Ordered"))));
                        }




                    }
                }
            }



            // The response carries the whole changed document, with the new line, SU and
            // recalculated quantities.
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());


            return response;

        }
    }
}
