/*
 * Writes picked-quantity deltas to one pick list, singly or as a list, using the document tools
 * and a flag that allows pick lines without a bin location.
 */
using System.Collections.Generic;
using CylaLia.Connection;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Writes picked-quantity changes to one pick list.
    public interface IPickAndPackDocumentService
    {
        void PushDelta(PickAndPackDelta delta, WMSConnection conn, IPickAndPackDocumentsTools documentsTools, bool allowPickListWithEmptyBinLocation);
        void PushDelta(List<PickAndPackDelta> deltas, WMSConnection conn, IPickAndPackDocumentsTools documentsTools, bool allowPickListWithEmptyBinLocation);
    }
}
