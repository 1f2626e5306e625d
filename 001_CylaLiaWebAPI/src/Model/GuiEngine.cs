using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.WebAPI.Enums;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model
{
    /// The pick and pack screen settings of a user, kept as one custom-configuration value ("PickAndPackGuiEngine-" + user).
    public class GuiEngine
    {
        private readonly WMSConnection conn;
        private readonly string key;

        public GuiEngine() { }

        /// The user's stored settings (defaults when none are stored).
        public GuiEngine(WMSConnection conn, string userName)
        {
            this.conn = conn;
            key = "PickAndPackGuiEngine-" + userName;
            string stored = CustomConfigurationManager.GetReader(conn).ReadValue(key);
            if (!string.IsNullOrEmpty(stored)) JsonConvert.PopulateObject(stored, this);
        }

        [JsonIgnore] public WMSConnection Connection => conn;
        public bool EnableAreaCode { get; set; }
        public bool EnablePackaging { get; set; }
        public bool EnforceBinCode { get; set; }
        public bool EnablePutBackPickedQuantity { get; set; }
        public PickItemSelectionMode PickItemMode { get; set; }
        public ScanMode ScanMode { get; set; }
        public BatchNumberMode BatchNumberMode { get; set; }
        public SerialNumberMode SerialNumberMode { get; set; }
        public bool AutomaticallyPacking { get; set; }
        public bool UnpackingEnabled { get; set; }
        public bool ShowDistNumberEnabled { get; set; }
        public bool QuantityOverPickEnabled { get; set; }
        public ShowBinContentMode ShowBinContentMode { get; set; }
        public bool ComponentScanning { get; set; }
        public bool CommentOnClosePickingModeWithoutDocumentCreation { get; set; }

        /// Writes all settings of the user.
        public void Save()
        {
            var writer = CustomConfigurationManager.GetWriter(conn);
            writer.SetValue(key, JsonConvert.SerializeObject(this));
            writer.Update();
        }
    }
}
