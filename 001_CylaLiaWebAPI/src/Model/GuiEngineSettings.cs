namespace CylaLia.WebAPI.Model
{
    /// The pick and pack settings as the client reads and sends them (modes as numbers).
    public class GuiEngineSettings
    {
        public GuiEngineSettings() { }

        public GuiEngineSettings(GuiEngine engine, string userName)
        {
            UserName = userName;
            BinEnabled = engine.EnableAreaCode;
            PackagingEnabled = engine.EnablePackaging;
            EnforceBinCode = engine.EnforceBinCode;
            TakeBackItemsEnabled = engine.EnablePutBackPickedQuantity;
            PickItemMode = (int)engine.PickItemMode;
            ScanMode = (int)engine.ScanMode;
            BatchNumberMode = (int)engine.BatchNumberMode;
            SerialNumberMode = (int)engine.SerialNumberMode;
            AutomaticallyPacking = engine.AutomaticallyPacking;
            UnpackingEnabled = engine.UnpackingEnabled;
            ShowDistNumberEnabled = engine.ShowDistNumberEnabled;
            QuantityOverPickEnabled = engine.QuantityOverPickEnabled;
            ShowBinContentMode = (int)engine.ShowBinContentMode;
            ComponentScanning = engine.ComponentScanning;
            CommentOnClosePickingModeWithoutDocumentCreation = engine.CommentOnClosePickingModeWithoutDocumentCreation;
        }

        public string UserName { get; set; }
        public bool BinEnabled { get; set; }
        public bool PackagingEnabled { get; set; }
        public bool EnforceBinCode { get; set; }
        public bool TakeBackItemsEnabled { get; set; }
        public int PickItemMode { get; set; }
        public int ScanMode { get; set; }
        public int BatchNumberMode { get; set; }
        public int SerialNumberMode { get; set; }
        public bool AutomaticallyPacking { get; set; }
        public bool UnpackingEnabled { get; set; }
        public bool ShowDistNumberEnabled { get; set; }
        public bool QuantityOverPickEnabled { get; set; }
        public int ShowBinContentMode { get; set; }
        public bool ComponentScanning { get; set; }
        public bool CommentOnClosePickingModeWithoutDocumentCreation { get; set; }
    }
}
