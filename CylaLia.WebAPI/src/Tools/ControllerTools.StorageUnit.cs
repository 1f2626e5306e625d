/*
 * Manager creates one shared StorageUnit the first time it is read and returns that same instance
 * on every later read.
 */
namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class StorageUnit
        {
            static StorageUnit _manager;

            public static StorageUnit Manager
            {
                get
                {
                    if (_manager == null)
                        _manager = new StorageUnit();

                    return _manager;
                }
            }
        }
    }
}
