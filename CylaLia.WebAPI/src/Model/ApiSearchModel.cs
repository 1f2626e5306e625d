using System;

namespace CylaLia.WebAPI.Model
{
    /// A page of a search: Count items of page Page (from 1) matching searchCriteria.
    public class ApiSearchModel
    {
        public const string searchCriteriaParameterName = "searchCriteria";

        public ApiSearchModel(Uri requestUri, int count, int page, ApiSearchCriteria criteria)
        {
            RequestUri = requestUri;
            Count = count;
            Page = page;
            searchCriteria = criteria ?? new ApiSearchCriteria();
        }

        public Uri RequestUri { get; }
        public int Count { get; }
        public int Page { get; }
        public ApiSearchCriteria searchCriteria { get; }
    }
}
