using CylaLia.Base.SU;
using CylaLia.Tools.Translations;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WMS.API.Services.SUAction.Options
{
    /// What every storage-unit action needs besides its delta: texts, the register code generator, the unit's row code.
    public class SUActionOptions
    {
        public Translator Translator { get; set; }
        public ICodeGenerator IRGCodeGenerator { get; set; }
        public string Code { get; set; }
        public IPickAndPackDocumentsTools DocumentsTools { get; set; }
        public bool AllowPickListWithEmptyBinLocation { get; set; }
    }
}
