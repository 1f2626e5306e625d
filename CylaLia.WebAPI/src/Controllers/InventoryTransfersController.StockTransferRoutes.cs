/*
 * Exposes HTTP POST routes for stock transfers: adding items, serial numbers, batches and single
 * units from barcodes, adding lines, adding, updating, posting, closing and reopening documents,
 * building a container from a stock transfer, and exporting to Excel. Most routes hand their input
 * to BusinessLogic and return its result through WrappedResultActionAsync. Document routes first
 * wrap the posted StockTransfer in a BusinessItem bound to MyCompany and MyApi under
 * StockTransferData.BI_Code. GenerateSUFromSL instead works on freshly obtained company
 * connections and reports failure by throwing CoreException.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using SAPbobsCOM;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPost]
        public async Task<IHttpActionResult> AddItemBarcode([FromBody] dynamic[] values)
        {
            return await WrappedResultActionAsync(BusinessLogic.AddItemToStockTransfer(values));
        }

        [HttpPost]
        public async Task<IHttpActionResult> AddSerialNumberBarcode([FromBody] dynamic[] values)
        {
             
            return await WrappedResultActionAsync(BusinessLogic.AddSerialNumberToStockTransfer(values, MyWhsConfig, MyApi));
        }

        [HttpPost]
        public async Task<IHttpActionResult> AddBatchBarcode([FromBody] dynamic[] values)
        {
            return await WrappedResultActionAsync(BusinessLogic.AddBatchToStockTransfer(values, MyApi));
        }

        [HttpPost]
        [HttpLock]
        public async Task<IHttpActionResult> AddSingleUnitBarcode([FromBody] dynamic[] values)
        {
            // Unlike the other barcode routes, this one gives the business logic this request's
            // company before it adds the single unit.
            BusinessLogic.SetMyCompany(MyCompany);
            return await WrappedResultActionAsync(BusinessLogic.AddSingleUnitToStockTransfer(values));
        }

        private bool SUNeedMoveToDifferentBin(BusinessItemBase bi, dynamic BinCode)
        {
            // Any BinCode that is not a non-empty string, such as null, an empty string or a
            // number, means no move is needed.
            if (!(BinCode is string && !String.IsNullOrEmpty(BinCode.ToString())))
                return false;

            // remove SU from SL or from different bin
            var SerialDetails = bi["SerialDetails"] as SubBusinessItemContainer;
            // Only serial rows with a positive Quantity are checked. Each of them must carry an
            // ItemsOutOfSU property, matched without regard to case, set to true. If there are no
            // such rows, the loop passes and the later checks decide.
            foreach (var Quantity in SerialDetails.Where(sbi => NumberParser.ParseToDouble(sbi["Quantity"].ToString()) > 0))
            {
                if (!Quantity.Properties.Exists(it => StringExtensions.EqualsICIC(it.Name, "ItemsOutOfSU")) || !Quantity.Properties.GetValue<bool>("ItemsOutOfSU"))
                    return false;
            }
            // A true SUOutFromSU flag also rules out the move, even when every checked serial row
            // is out of the unit.
            if (bi.Keys.Any(k => k.EqualsICIC("SUOutFromSU")) && bi["SUOutFromSU"])
            {
                return false;
            }

            // Reached only with a non-empty bin code, every positive serial row marked
            // ItemsOutOfSU, and SUOutFromSU missing or false.
            return true;
        }

        [HttpPost]
        public async Task<IHttpActionResult> AddLineToStockTransfer([FromBody] StockTransfer stockTransfer)
        {
            // The same BusinessItem construction is repeated in AddDocument and UpdateDocument, so
            // each call works on a new wrapper around the posted document.
            var bi = new BusinessItem(null, stockTransfer, MyCompany, StockTransferData.BI_Code, MyApi);
            var ResultInventoryTransfer = BusinessLogic.AddLine(bi);
            return await WrappedResultActionAsync(ResultInventoryTransfer);
        }

        [HttpPost]
        public async Task<IHttpActionResult> AddDocument(StockTransfer stockTransfer)
        {
            var bi = new BusinessItem(null, stockTransfer, MyCompany, StockTransferData.BI_Code, MyApi);
            return await WrappedResultActionAsync(BusinessLogic.Add(bi));
        }

        [HttpPost]
        public async Task<IHttpActionResult> UpdateDocument(StockTransfer stockTransfer, bool update = true)
        {
            _Logger.Debug("Update juz");
            var bi = new BusinessItem(null, stockTransfer, MyCompany, StockTransferData.BI_Code, MyApi);

            // With the default update=true the document is updated; passing false sends it to
            // Author instead.
            var result = update ? BusinessLogic.Update(bi) : BusinessLogic.Author(bi);
            return await WrappedResultActionAsync(result);
        }

        [HttpPost]
        public async Task<IHttpActionResult> SendPostedDocument(int docEntry)
        {
            _Logger.Debug("SendPostedDocument...");
            return await WrappedResultActionAsync(BusinessLogic.SendPostedDocument(docEntry));
        }

        [HttpPost]
        [HttpTimeout]
        public async Task<IHttpActionResult> CloseDocument(int docEntry)
        {
            _Logger.Debug("CloseDocument...");
            return await WrappedResultActionAsync(BusinessLogic.CloseDocument(docEntry));
        }

        [HttpPost]
        public async Task<IHttpActionResult> ReopenDocument(int docEntry)
        {
            _Logger.Debug("ReopenDocument...");
            return await WrappedResultActionAsync(BusinessLogic.ReopenDocument(docEntry));
        }


        [HttpPost]
        [HttpTimeout]
        public async Task<IHttpActionResult> GenerateSUFromSL(int codeForSearch)
        {
            string code;
            string type;
            // TryGetStockTransfer fills code and type only when it returns true. When it returns false the
            // request fails with a CoreException rather than an empty result.
            if (SL_SU.TryGetStockTransfer(MyCompany, codeForSearch, out code, out type))
            {
                //CpD-2045
                var comp = CompanyAccessHelper.GetFreshStaticCompany();
                MyCompany.UpdateAccess(comp);
                // Any item this returns blocks generation, so nothing is created while the unit
                // still holds such items.
                var allitems = SL_SU.AllItemsInSU(comp, codeForSearch.ToString());
                if (allitems.Count() != 0)
                {
                    string info = "Document wasn't added because of blocking items: ";
                    foreach (var item in allitems)
                        info += item.Item1 + "(" + item.Item2 + "),";
                    info = info.TrimEnd(',');
                    throw new CylaLia.Core.CoreException(info);
                }
                // A second fresh company is fetched and applied to MyCompany before generation, so
                // the check and the generation each run on their own connection.
                comp = CompanyAccessHelper.GetFreshStaticCompany();
                MyCompany.UpdateAccess(comp);
                code = SL_SU.GenerateSUFromSL(comp, codeForSearch.ToString());
                // The generated code is returned directly through Ok, not through
                // WrappedResultActionAsync.
                return Ok(code);
            }
            else
            {
                throw new CylaLia.Core.CoreException("Cannot find StockTransfer from Single Container!");
            }
        }


        [HttpPost]
        [HttpTimeout]
        public async Task<IHttpActionResult> GenerateExcelFile(ExportStockTransfer exportStockTransfer)
        {
            BaseExportExcel baseExportExcel = new BaseExportExcel();
            // The request and configuration are passed in with the export settings, and the
            // response body is the URL returned for the created Excel file.
            return Ok(baseExportExcel.CreateStockTransferExcelAndGetURL(exportStockTransfer, MyCompany, Request, Configuration));
        }

    }
}
