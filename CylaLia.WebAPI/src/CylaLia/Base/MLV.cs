namespace CylaLia.Base
{
    /// A message with its level (MLVType), made from an exception.
    public class MLV
    {
        public enum MLVType { Info, Warning, Errored }

        public MLV(System.Exception exception, MLVType type)
        {
            Exception = exception;
            Type = type;
        }

        public System.Exception Exception { get; }
        public MLVType Type { get; }
    }
}
