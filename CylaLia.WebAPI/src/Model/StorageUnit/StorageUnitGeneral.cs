using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.StorageUnit
{
    /// The header values of a storage unit, as text.
    public class StorageUnitGeneral
    {
        public StorageUnitGeneral(BusinessProperties header)
        {
            Header = header;
        }

        public BusinessProperties Header { get; }

        public string this[string name] { get => Header.GetValue<string>(name); set => Header.SetValue(name, value); }

        /// Takes each of source's values.
        public void JoinFrom(StorageUnitGeneral source) => Header.JoinFrom(source.Header);
    }
}
