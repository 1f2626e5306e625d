/*
 * Lists the selectable languages as an enum; each member's description is looked up under a key of
 * the same name in the Resources class.
 */
using CylaLia.ServiceManager.Core;
using CylaLia.ServiceManager.WebApiSettings.Resources;

namespace CylaLia.ServiceManager.WebApiSettings
{
    /// <summary>
    /// Declaration order sets the integer values, French 0 through Finnish 5, so reordering changes
    /// each member's value.
    /// </summary>
    public enum LanguageEnum
    {
        [LocalizableDescription("French", typeof(Resources.Resources))]
        French,

        [LocalizableDescription("Polish", typeof(Resources.Resources))]
        Polish,  

        [LocalizableDescription("English", typeof(Resources.Resources))]
        English,

        [LocalizableDescription("Dutch", typeof(Resources.Resources))]
        Dutch,

        [LocalizableDescription("Chinese", typeof(Resources.Resources))]
        Chinese,

        [LocalizableDescription("Finnish", typeof(Resources.Resources))]
        Finnish
    }
}
