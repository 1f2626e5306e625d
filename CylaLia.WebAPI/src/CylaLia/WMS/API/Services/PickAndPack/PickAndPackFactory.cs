/*
 * Builds the pick list document service for one pick list, using Translator.Manager when no
 * translator is given.
 */
using CylaLia.Connection;
using CylaLia.Tools.Translations;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Gives the document service of a pick list.
    public static class PickAndPackFactory
    {
        public static IPickAndPackDocumentService GetPickAndPackDocumentService(WMSConnection conn, int pickListAbsEntry, Translator translator) =>
            new PickListDocumentService(pickListAbsEntry, translator ?? Translator.Manager);
    }
}
