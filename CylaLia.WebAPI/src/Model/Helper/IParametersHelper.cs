namespace CylaLia.WebAPI.Model.Helper
{
    /// Turns the values a ParameterCollector holds into parameters of type T.
    public interface IParametersHelper<T>
    {
        T GetParameters(ParameterCollector arguments);
    }
}
