using CylaLia.Tools.CustomConfig;

namespace CylaLia.Base.Session
{
    /// The document API's settings, read from the custom configuration (@CT_WMS_OCCT) under the same names.
    public class ApiConfiguration
    {
        public ApiConfiguration(ICustomConfigReaderDB reader)
        {
            // Unset values are null (no default SU, no configured approver).
            DefaultSU = string.IsNullOrEmpty(reader.ReadValue(nameof(DefaultSU))) ? null : reader.ReadValue(nameof(DefaultSU));
            NonInteractiveApprover = string.IsNullOrEmpty(reader.ReadValue(nameof(NonInteractiveApprover))) ? null : reader.ReadValue(nameof(NonInteractiveApprover));
            APIInventoryMovementsSystemEnable = reader.ReadBoolValue(nameof(APIInventoryMovementsSystemEnable), false);
            APIActionInventoryMoveTran = reader.ReadBoolValue(nameof(APIActionInventoryMoveTran), false);
        }

        public string DefaultSU { get; }
        public string NonInteractiveApprover { get; }
        public bool APIInventoryMovementsSystemEnable { get; }
        public bool APIActionInventoryMoveTran { get; }
    }
}
