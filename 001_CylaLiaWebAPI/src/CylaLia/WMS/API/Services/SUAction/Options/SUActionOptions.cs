using CylaLia.Base.SU;
using CylaLia.Tools.Translations;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WMS.API.Services.SUAction.Options
{
    /// What a storage-unit push needs besides the delta: texts, the SU code generator, the SU record (Code) and the document tools.
    public class SUActionOptions
    {
        public Translator Translator { get; set; }
        public ICodeGenerator IRGCodeGenerator { get; set; }
        public string Code { get; set; }
        public IPickAndPackDocumentsTools DocumentsTools { get; set; }
        public bool AllowPickListWithEmptyBinLocation { get; set; }
    }
}
