/*
 * Lazily creates one shared Draft object on the first read of Manager and hands back that same
 * object on every later read.
 */
namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
            #region Manager
            /// <summary>
            /// Backing store for Manager; stays null until Manager is first read.
            /// </summary>
            static DocumentsTools.Draft _manager { get; set; }
            public static DocumentsTools.Draft Manager
            {
                get
                {
                    if (_manager == null)
                        _manager = new DocumentsTools.Draft();
                    return _manager;
                }
            }
            #endregion
        }
    }
}
