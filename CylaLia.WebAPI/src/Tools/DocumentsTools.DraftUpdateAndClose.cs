/*
 * Writes an in-memory draft to a temporary XML file named with a new GUID, then reloads the
 * draft's changes from that file through UpdateFromXML. CloseDraft deletes a draft by its key, but
 * only when a configuration flag asks for it. UpdateDraft and CloseDraft share no state.
 */
using System;
using System.IO;
using CylaLia.Base.CustomConfig;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WMS.API.Tools;
using Documents = CylaLia.BaseLayer.DI.Documents;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
            public int UpdateDraft(Documents draft)
            {
                int result = 0;

                var targetDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "CylaLia\\CylaLia WMS\\Server\\DraftTempXML\\");
                // A fresh GUID per call keeps simultaneous updates from writing to the same file.
                var xmlPath = Path.Combine(targetDir, $"{Guid.NewGuid()}.xml");
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);

                draft.SaveToFile(xmlPath);

                // The code returned by UpdateFromXML goes straight back to the caller.
                result = draft.UpdateFromXML(xmlPath);

                // The file is deleted only once the update has returned.
                File.Delete(xmlPath);

                return result;
            }

            public void CloseDraft(WMSConnection conn, string docEntry)
            {
                var reader = CustomConfigurationManager.GetReader(conn);
                // When this setting is false, CloseDraft does nothing.
                var closeDraftAfterSave = reader.ReadBoolValue("CommonDeleteDraftAfterSaveAsDocument");

                if (closeDraftAfterSave)
                {
                    dynamic service = conn.Company.GetBusinessObject(BoObjectTypes.oDrafts);

                    try
                    {
                        // int.Parse throws on a non-numeric docEntry, and the catch below logs it.
                        // Remove runs only when the key is found.
                        if (service.GetByKey(int.Parse(docEntry)))
                            service.Remove();
                        // A nonzero error code is logged, not thrown.
                        if (conn.Company.GetLastErrorCode() != 0)
                            _logger.Error("Error when remove draft. SAP Code: {0}, SAP Message: {1}",
                                conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
                    }
                    catch (Exception)
                    {
                        _logger.Error("Error when remove draft. SAP Code: {0}, SAP Message: {1}",
                            conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
                    }
                    finally
                    {
                        // This runs on every path, so the business object is released even after
                        // an error.
                        service.Dispose();
                    }
                }
            }
        }
    }
}
