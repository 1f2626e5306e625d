namespace CylaLia.WebAPI.Model.Helper
{
    /// The helper that gives the parameters (of type T) a query's rows are turned into.
    public class HelperQueryParameters<T>
    {
        public IParametersHelper<T> Fn { get; set; }
    }
}
