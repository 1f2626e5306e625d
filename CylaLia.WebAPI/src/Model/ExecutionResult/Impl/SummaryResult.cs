using CylaLia.BaseLayer.DI;
using CylaLia.Tools.Translations;

namespace CylaLia.WebAPI.Model.ExecutionResult.Impl
{
    /// A summary row (Content) of the company's data and the client function that sets the screen's toolbar for it.
    public class SummaryResult : ExecutionResult
    {
        public SummaryResult(CompanyService companyService, Translator applicationService) : base(applicationService) { CompanyService = companyService; }

        [Newtonsoft.Json.JsonIgnore] public CompanyService CompanyService { get; }
        public object Content { get; set; }
        public string setToolbarFn { get; set; }
    }

    /// The summary of a picked batch in the current bin.
    public class BatchesSummaryResult : SummaryResult
    {
        public BatchesSummaryResult(CompanyService companyService, Translator applicationService) : base(companyService, applicationService) { }
    }

    /// The summary of a picked serial number in the current bin.
    public class SerialsSummaryResult : SummaryResult
    {
        public SerialsSummaryResult(CompanyService companyService, Translator applicationService) : base(companyService, applicationService) { }
    }

    /// The error answer of a batch list.
    public class BatchesResult : ExecutionResult { }

    /// The error answer of a serial number list.
    public class SerialsResult : ExecutionResult { }
}
