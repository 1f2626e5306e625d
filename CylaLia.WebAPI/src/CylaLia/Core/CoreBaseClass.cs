namespace CylaLia.Core
{
    /// What the core's actions share: the last error one of them reported.
    public class CoreBaseClass
    {
        public static Error LastError { get; } = new Error();

        public class Error
        {
            /// The error's text, as the ERP's error descriptions read.
            public string DiString { get; set; } = "";
        }
    }
}
