using System.IO;
using System.Linq;
using CylaLia.Models.SAP.ProductionOrders;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessSource;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController
    {
        private BusinessItem issue;
        private StagingUnitOfWork stagingUnitOfWork;
        private SAPProductionOrder businessObji;

        /// The production order issue in progress: the issue data saved last (savetmpdata's file of its order), null when none is kept.
        private BusinessItem Issue
        {
            get
            {
                if (issue != null) return issue;
                var folder = new DirectoryInfo(Path.Combine(CylaLia.Tools.FileTools.DataFolder, "SAPProductionOrder"));
                var file = folder.Exists ? folder.GetFiles("*.data").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
                return issue = file == null ? new BusinessItem() : Newtonsoft.Json.JsonConvert.DeserializeObject<BusinessItem>(File.ReadAllText(file.FullName));
            }
        }

        /// The issue's batches and serial numbers picked and not posted yet.
        public StagingUnitOfWork StagingUnitOfWork => stagingUnitOfWork ?? (stagingUnitOfWork = new StagingUnitOfWork(Connection, Issue));

        /// The issued order's batches, serial numbers and lots in its bins.
        public SAPProductionOrder BusinessObji => businessObji ?? (businessObji = new SAPProductionOrder(Connection, Issue.DocEntry));

        /// The current bin: the one the issue picked from last (its last bin allocation), 0 when none.
        private int binabs => Issue.Lines.SelectMany(l => l.BinAllocations).Select(a => a.GetValue<int>("BinAbsEntry")).LastOrDefault();

        public CylaLia.BaseLayer.DI.CompanyService CompanyService => Connection.Company.GetCompanyService();

        /// The service that gives the user's messages in the user's language.
        public CylaLia.Tools.Translations.Translator ApplicationService => Translator;
    }
}
