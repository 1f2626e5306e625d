/*
 * Looks up transaction-type parameters by name: GetParameter pairs a custom-configuration reader
 * for the stored connection with the name, and the Parameter's GetValueBool reads the boolean
 * value kept under that name.
 */
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;

namespace CylaLia.Base.SU
{
    /// A transaction type's parameters, each a custom-configuration value of the same name.
    public class TransactionTypeParameters
    {
        private readonly WMSConnection connection;

        public TransactionTypeParameters(WMSConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// The reader is requested from CustomConfigurationManager on every call, always for the
        /// connection passed to the constructor.
        /// </summary>
        public Parameter GetParameter(string name) => new Parameter(CustomConfigurationManager.GetReader(connection), name);

        public class Parameter
        {
            private readonly ICustomConfigReaderDB reader;
            private readonly string name;

            public Parameter(ICustomConfigReaderDB reader, string name)
            {
                this.reader = reader;
                this.name = name;
            }

            public bool GetValueBool() => reader.ReadBoolValue(name);
        }
    }
}
