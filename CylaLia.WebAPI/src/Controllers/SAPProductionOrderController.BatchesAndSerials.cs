/*
 * Serves production-order endpoints that list SAP batch and serial rows for the current bin and
 * summarise one staged batch or serial. The listing endpoints start from sapBatches or sapSerials,
 * which drop rows already referenced by staging records. They then match item code and number as
 * case-insensitive substrings. The summary endpoints look up one staged record by exact item and
 * number, filter the bin's SAP rows, keep those whose LineId is among that record's base-line-zero
 * entries, and return the first built row. Each endpoint turns an exception into an error on its
 * result object.
 */
using CylaLia.Base;
using CylaLia.Models.SAP.ProductionOrders;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessSource;
using CylaLia.WebAPI.Model.DTO;
using CylaLia.WebAPI.Model.DTO.SAPStaging;
using CylaLia.WebAPI.Model.ExecutionResult;
using CylaLia.WebAPI.Model.ExecutionResult.Impl;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Dynamic;
using System.Linq;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class SAPProductionOrderController : BaseController
    {
        /// <summary>
        /// Returns SAP batch rows in the bin held by binabs that are not yet staged: a row with
        /// LineId 7 is dropped when any staged batch has BaseEntry 7. The repository's GetAll is
        /// called again on every call.
        /// </summary>
        private SubBusinessItemContainerCollection sapBatches()
        {
            var batches = StagingUnitOfWork.BatchRepository.GetAll().Items;
            var batchesLineIds = from b in batches select b.BaseEntry;
            var filtered = BusinessObji.SAPBatches.Items.Where(bn => (int)bn["BinAbsEntry"] == this.binabs && batchesLineIds.Contains(bn.GetValue<int>("LineId")) == false);
            return new SubBusinessItemContainerCollection(filtered);
        }

        /// <summary>
        /// Applies the same exclusion as sapBatches, here to SAP serial rows against the staged
        /// serials.
        /// </summary>
        private SubBusinessItemContainerCollection sapSerials()
        {
            var serials = StagingUnitOfWork.SerialRepository.GetAll().Items;
            var lineIds = from s in serials select s.BaseEntry;
            var filtered = BusinessObji.SAPSerials.Items.Where(bn => (int)bn["BinAbsEntry"] == this.binabs && lineIds.Contains(bn.GetValue<int>("LineId")) == false);
            return new SubBusinessItemContainerCollection(filtered);
        }

        /// <summary>
        /// Combines an SAP integer date and time into a DateTime. A date of zero or below is
        /// replaced by today's date in the integer form Global.ParseSapDate produces, so in that
        /// case only the time part of the input is kept.
        /// </summary>
        static public DateTime ConvertDateTimeTwin(int docDate, int docTime)
        {
            if (docDate <= 0)
            {
                docDate = Global.ParseSapDate(DateTime.Today);
            }

            DateTime dt = Global.ParseSapDate(docDate, docTime);
            return dt;
        }

        private ConnectionsRepository _ConnectionRepository;
        /// <summary>
        /// Created on first read and reused for the rest of this controller instance's life.
        /// </summary>
        public ConnectionsRepository ConnectionRepository
        {
            get
            {
                if (this._ConnectionRepository == null)
                    this._ConnectionRepository = new ConnectionsRepository();
                return this._ConnectionRepository;

            }
        }

        [HttpGet]
        [Route("api/productionorders/getBatchesSummary")]
        public IExecutionResult getBatchesSummary([FromBody] BatchesSummary param)
        {
            BatchesSummaryResult result = new BatchesSummaryResult(CompanyService, ApplicationService);
            try
            {

                // Exact, case-sensitive match on item code and batch number. A null here means no
                // staged batch exists for the pair.
                var seletedBatch = StagingUnitOfWork.BatchRepository.GetAll().Items.Where(x => x.ItemCode == param.ItemCode && x.BatchNumber == param.BatchNumber).FirstOrDefault();
                bool noSelectedBatch = false;
                // noSelectedBatch stays false only when a staged non-managed batch was found. When
                // it is true, the lot number test below is bypassed, so every lot of the matching
                // item in the bin passes.
                if (seletedBatch == null || !seletedBatch.IsNonManaged)
                    noSelectedBatch = true;


                // ItemCode matches as a case-insensitive substring, so a request for A1 also keeps
                // rows of A10. LotNumber must equal the requested number, ignoring case, unless
                // noSelectedBatch is set.
                var batches = BusinessObji.SAPLotes.Items.Where(bn => bn["BinAbsEntry"].Equals(this.binabs) && bn.GetValue<string>("ItemCode").IndexOf(param.ItemCode, StringComparison.InvariantCultureIgnoreCase) >= 0 && (bn.GetValue<string>("LotNumber").Equals(param.BatchNumber, StringComparison.InvariantCultureIgnoreCase) || noSelectedBatch)).ToList<SubBusinessItemContainer>();


                // Only the staged record's entries with BaseLineNumber 0 count. If no staged batch
                // was found, seletedBatch is null and this line throws, which the catch records on
                // result.
                var batchesLineIds = from s in seletedBatch.Batches where s.BaseLineNumber == 0 select s.BaseEntry;
                var filtered = batches.Where(bn => bn["BinAbsEntry"] == binabs && batchesLineIds.Contains(bn.GetValue<int>("LineId"))).ToList();

                SubBusinessItemContainerCollectionJsonQueryResponseBuilder bd = CylaliaCommandQueryServerFactory.CreateResponseBuilder(filtered) as SubBusinessItemContainerCollectionJsonQueryResponseBuilder;
                // Only the rows are used, so the builder's non-sub-item part is emptied before the
                // first row is taken.
                bd.notSubItems.Clear();

                // Content is whatever FirstOrDefault yields when no row survived the filters.
                result.Content = bd.rows.FirstOrDefault();
                result.setToolbarFn = "setToolBar('batches')";
            }
            catch (Exception e)
            {
                result.AddError(e);
            }
            return result;
        }
        [HttpGet]
        [Route("api/productionorders/getSerialsSummary")]
        public IExecutionResult getSerialsSummary([FromBody] SerialsSummary param)
        {
            SerialsSummaryResult result = new SerialsSummaryResult(CompanyService, ApplicationService);
            try
            {

                var seletedSerial = StagingUnitOfWork.SerialRepository.GetAll().Items.Where(x => x.ItemCode == param.ItemCode && x.SerialNumber == param.SerialNumber).FirstOrDefault();
                bool noSelectedSerial = false;
                if (seletedSerial == null || !seletedSerial.IsNonManaged)
                    noSelectedSerial = true;

                // Unlike the batch summary, the serial number here is matched as a
                // case-insensitive substring rather than by equality.
                var batches = BusinessObji.SAPSerials.Items.Where(bn => bn["BinAbsEntry"].Equals(this.binabs) && bn.GetValue<string>("ItemCode").IndexOf(param.ItemCode, StringComparison.InvariantCultureIgnoreCase) >= 0 && (bn.GetValue<string>("DistNumber").IndexOf(param.SerialNumber, StringComparison.InvariantCultureIgnoreCase) >= 0 || noSelectedSerial)).ToList<SubBusinessItemContainer>();


                // As in the batch summary, a missing staged serial makes this line throw, and the
                // catch records it.
                var lineIds = from s in seletedSerial.Serials where s.BaseLineNumber == 0 select s.BaseEntry;
                var filtered = batches.Where(bn => bn["BinAbsEntry"] == binabs && lineIds.Contains(bn.GetValue<int>("LineId"))).ToList();

                SubBusinessItemContainerCollectionJsonQueryResponseBuilder bd = CylaliaCommandQueryServerFactory.CreateResponseBuilder(filtered) as SubBusinessItemContainerCollectionJsonQueryResponseBuilder;
                bd.notSubItems.Clear();

                result.Content = bd.rows.FirstOrDefault();
                result.setToolbarFn = "setToolBar('serials')";

            }
            catch (Exception e)
            {
                result.AddError(e);
            }
            return result;
        }

        [HttpGet]
        [Route("api/productionorders/getBatches")]
        public IExecutionResult getBatches([FromBody] BatchesRequest param)
        {
            BatchesResult result = new BatchesResult();
            try
            {

                // Both ItemCode and DistNumber match as case-insensitive substrings. An empty
                // ItemCode or BatchNumber matches everything, because IndexOf of an empty string
                // returns 0. When IsNonManaged is set, every unstaged row in the bin is returned.
                var batches = sapBatches().Items.Where(bn => (bn.GetValue<string>("ItemCode").IndexOf(param.ItemCode, StringComparison.InvariantCultureIgnoreCase) >= 0 && bn.GetValue<string>("DistNumber").IndexOf(param.BatchNumber, StringComparison.InvariantCultureIgnoreCase) >= 0) || param.IsNonManaged).ToList();
                SubBusinessItemContainerCollectionJsonQueryResponseBuilder bd = CylaliaCommandQueryServerFactory.CreateResponseBuilder(batches) as SubBusinessItemContainerCollectionJsonQueryResponseBuilder;
                bd.notSubItems.Clear();
                // On success the builder itself is the response; result is returned only after an
                // exception.
                return bd;
            }
            catch (Exception e)
            {
                result.AddError(e);
            }
            return result;
        }

        [HttpGet]
        [Route("api/productionorders/getSerials")]
        public IExecutionResult getSerials([FromBody] SerialsRequest param)
        {
            SerialsResult result = new SerialsResult();
            try
            {
                // Filters the same way as getBatches, with SerialNumber in place of BatchNumber.
                var serials = sapSerials().Items.Where(bn => (bn.GetValue<string>("ItemCode").IndexOf(param.ItemCode, StringComparison.InvariantCultureIgnoreCase) >= 0 && bn.GetValue<string>("DistNumber").IndexOf(param.SerialNumber, StringComparison.InvariantCultureIgnoreCase) >= 0) || param.IsNonManaged).ToList();
                SubBusinessItemContainerCollectionJsonQueryResponseBuilder bd = CylaliaCommandQueryServerFactory.CreateResponseBuilder(serials) as SubBusinessItemContainerCollectionJsonQueryResponseBuilder;
                bd.notSubItems.Clear();
                return bd;
            }

            catch (Exception e)
            {
                result.AddError(e);
            }
            return result;
        }

     }
}
