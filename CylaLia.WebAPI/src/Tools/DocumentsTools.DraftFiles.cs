/*
 * Keeps warehouse draft documents as JSON files on disk, and also fills in per-line revision
 * values from the database. A draft is saved into the draft data folder under a name that encodes
 * the transaction, the save time, the padded base entry and the user, and the listing method reads
 * those fields back from the name without opening the file. While someone works on a draft it is
 * moved from the data folder to the working folder, and afterwards it is moved back or deleted
 * together with other drafts for the same base entry. Each method that takes a caller-supplied
 * path first checks that the path resolves inside one of the two draft folders.
 */
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core2.DI.Database;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS;
using CylaLia.WMS.API.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
namespace CylaLia.WebAPI.Tools
{

    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
            private NLog.Logger _logger = NLog.LogManager.GetLogger("WMS");

            /// <summary>
            /// Walks every serial line of the document line and blanks each one with a non-zero
            /// quantity whose number matches no sub-line's "DistNumber" (case-insensitive). Lines
            /// are cleared in place, not removed, so the loop count taken up front stays valid.
            /// </summary>
            private void RemoveNotUseSerial(SerialNumbers serials, SubBusinessItemContainer itm)
            {
                int serialsCount = serials.Count;
                for (int i = 0; i < serialsCount; i++)
                {
                    serials.SetCurrentLine(i);
                    // Only sub-lines that actually carry a "DistNumber" property are compared, so
                    // sub-lines without it never count as a match.
                    SubBusinessItemContainer prpFounded = itm.SubLines.FirstOrDefault(prp => prp.Properties.Count(pr => pr.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase)) > 0 && prp.GetValue<string>("DistNumber").Equals(serials.InternalSerialNumber, StringComparison.InvariantCultureIgnoreCase));
                    if (prpFounded == null && serials.Quantity != 0)
                    {
                        serials.Quantity = 0;
                        serials.InternalSerialNumber = "";
                    }
                }
            }

            /// <summary>
            /// Resets every bin allocation line to zero quantity, bin entry 0 and serial/batch base
            /// line -1, leaving the line count unchanged.
            /// </summary>
            private void RemoveAllBin(DocumentLinesBinAllocations binAllocations, SubBusinessItemContainer itm)
            {
                for (int i = binAllocations.Count, j = 0; j < i; j++)
                {
                    binAllocations.SetCurrentLine(j);
                    binAllocations.Quantity = 0;
                    binAllocations.BinAbsEntry = 0;
                    binAllocations.SerialAndBatchNumbersBaseLine = -1;
                }
            }

            public Draft()
            {
            }

            /// <summary>
            /// Sets "Revision" and "RevisionName" on the line; when IsPFInstalled is false both
            /// become empty strings, so callers can read the keys in either case.
            /// </summary>
            private void LoadRevisionForLine(
                CylaLia.Connection.WMSConnection conn,
                SubBusinessItemContainer line)
            {
                if (conn.IsPFInstalled)
                {
                    // Two separate scalar queries against DRF1 by the line's "DocEntry" and
                    // "DocLineNum", one per column.
                    line["Revision"] = (object)conn.ExecuteScalar<string>(string.Format("SELECT \"U_Revision\" FROM DRF1 WHERE \"DocEntry\" = {0} AND \"LineNum\" = {1} ", (object)ParamBuilder.ParseParameter(line["DocEntry"]), (object)ParamBuilder.ParseParameter(line["DocLineNum"])));
                    line["RevisionName"] = (object)conn.ExecuteScalar<string>(string.Format("SELECT \"U_RevisionName\" FROM DRF1 WHERE \"DocEntry\" = {0} AND \"LineNum\" = {1} ", (object)ParamBuilder.ParseParameter(line["DocEntry"]), (object)ParamBuilder.ParseParameter(line["DocLineNum"])));
                }
                else
                {
                    line["Revision"] = (object)"";
                    line["RevisionName"] = (object)"";
                }
            }

            /// <summary>
            /// Maps the two handled object types to their draft transactions; any other input,
            /// including unrelated types, falls through to the inventory transfer draft.
            /// </summary>
            private TransactionWMS GetWMSTransaction(BoObjectTypes sapTransaction)
            {
                switch (sapTransaction)
                {
                    case BoObjectTypes.oPurchaseDeliveryNotes:
                        return TransactionWMS.oPurchaseDeliveryNotesDraft;
                    case BoObjectTypes.oInventoryGenEntry:
                        return TransactionWMS.oInventoryTransferRequestDraft;
                    default:
                        return TransactionWMS.oInventoryTransferDraft;
                }
            }

            /// <summary>
            /// Returns the UDF config transaction for five specific document type numbers; any
            /// other value throws NotImplementedException, so callers must pass one of those five.
            /// </summary>
            private Base.UDF.UDFConfigReader.ConfigTransactionType GetUDFDocumentConfigTransaction(
              int docType)
            {
                switch (docType)
                {
                    case 15:
                        return Base.UDF.UDFConfigReader.ConfigTransactionType.pWMS_GoodsReceiptPO_DepReservation;
                    case 20:
                        return Base.UDF.UDFConfigReader.ConfigTransactionType.pWMS_GoodsReceiptPO_StockTransfer;
                    case 59:
                        return Base.UDF.UDFConfigReader.ConfigTransactionType.pWMS_GoodsReceipt;
                    case 21:
                        return Base.UDF.UDFConfigReader.ConfigTransactionType.pWMS_GoodsReturn_DepReservation;
                    case 16:
                        return Base.UDF.UDFConfigReader.ConfigTransactionType.pWMS_GoodsReturn;
                    default:
                        throw new NotImplementedException();
                }
            }

            /// <summary>
            /// Writes the item as JSON to the draft data folder and reports failure through the
            /// return value and errorMsg instead of throwing. fileName is set before anything can
            /// fail, so it is filled in even when false is returned.
            /// </summary>
            internal bool SaveDraftToFile(
                BusinessItem value,
                TransactionWMS transaction,
                Base.Tools.ITimeService timeService,
                string wmsUserName,
                out string errorMsg,
                out string fileName)
            {
                fileName = CreateDraftDocFileName(value, transaction, timeService, wmsUserName);
                errorMsg = string.Empty;
                string directoryName = FileTools.DraftDataFolder;
                string path2 = System.IO.Path.Combine(directoryName, fileName);
                try
                {
                    // The folder is created on demand, so the first save works on a fresh install.
                    if (!System.IO.Directory.Exists(directoryName))
                        System.IO.Directory.CreateDirectory(directoryName);
                    string serializedTObject = JsonConvert.SerializeObject(value);
                    // FileMode.Create replaces an existing file of the same name, so two saves
                    // with the same transaction, second, base entry and user keep only the last
                    // one.
                    using (var fs = new System.IO.FileStream(path2, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Write, 4096))
                    {
                        System.Byte[] info = new UTF8Encoding(true).GetBytes(serializedTObject);
                        fs.Write(info, 0, info.Length);
                    }
                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Builds "&lt;transaction&gt;_&lt;yyyy_MM_dd_HH_mm_ss&gt;_&lt;base
            /// entry&gt;_&lt;user&gt;.json". With no underscores in the transaction or user, the
            /// name without extension splits on '_' into 9 parts, which GetDraftListFromFiles and
            /// RemoveDraftFile rely on.
            /// </summary>
            private string CreateDraftDocFileName(
                BusinessItem value,
                TransactionWMS transaction,
                Base.Tools.ITimeService timeService,
                string wmsUserName)
            {
                string dateTime = timeService.GetCurrentTime().ToString("yyyy_MM_dd_HH_mm_ss");
                int baseDocEntry = value.GetValue<int>("BaseDocEntry");
                // A base entry of -1 is stored as 0, so both end up as "00000" in the name.
                // RemoveDraftFile treats that value as meaning there are no related drafts.
                if (baseDocEntry == -1) baseDocEntry = 0;
                // "D5" pads to at least five digits: 42 becomes "00042", while 123456 stays
                // "123456" at full length.
                return transaction.ToString() + "_" + dateTime + "_" + baseDocEntry.ToString("D5") + "_" + wmsUserName + ".json";

            }

            /// <summary>
            /// Returns one page of draft summaries built only from the file names in the data
            /// folder. For example, 23 files with pageSize 10 give totalRecordCount 23 and
            /// totalPagesCount 3, and offset 20 returns the last 3.
            /// </summary>
            internal List<SimpleBusinessItem> GetDraftListFromFiles(
                out int totalRecordCount,
                out int totalPagesCount,
                int offset,
                int pageSize)
            {
                string draftFilesPath = FileTools.DraftDataFolder;
                List<SimpleBusinessItem> businessObjects = new List<SimpleBusinessItem>();
                totalRecordCount = 0;
                totalPagesCount = 0;
                try
                {
                    // Files are paged in the order Directory.GetFiles returns them. If the folder
                    // is missing, this throws into the empty catch, so the result is an empty list
                    // with both totals 0.
                    string[] files = System.IO.Directory.GetFiles(draftFilesPath, "*.json");
                    totalRecordCount = files.Length;
                    totalPagesCount = (int)Math.Ceiling((double)totalRecordCount / (double)pageSize);
                    int pageCounter = 0;
                    for (int i = offset; i < totalRecordCount; i++)
                    {
                        // Stops once pageSize items have been collected; the loop also ends at the
                        // last file.
                        if (pageCounter == pageSize) { break; }


                        var item = files[i];
                        string fileNameWithOutExt = System.IO.Path.GetFileNameWithoutExtension(item);
                        string[] parts = fileNameWithOutExt.Split('_');
                        string transferType = parts[0];
                        // Parts 1 to 6 are the timestamp pieces written by CreateDraftDocFileName.
                        // A name with fewer parts throws here, and the catch below returns only
                        // the items collected before that file.
                        string createDateTimeStr = parts[1] + '_' + parts[2] + '_' + parts[3] + '_' + parts[4] + '_' + parts[5] + '_' + parts[6];
                        string format = "yyyy_MM_dd_HH_mm_ss";
                        DateTime createDateTime;
                        // The parse result is ignored, so an unparsable timestamp leaves
                        // createDateTime at DateTime.MinValue and still lists the file.
                        DateTime.TryParseExact(createDateTimeStr, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out createDateTime);
                        // With 9 parts, the user is last and parts[7], the padded base entry in
                        // names built by CreateDraftDocFileName, goes into Field4. With any other
                        // count, parts[7] is taken as the user and Field4 is empty.
                        string wmsUserName = parts.Length == 9 ? parts[8] : parts[7];
                        string extraProps = string.Empty;
                        if (parts.Length == 9)
                            extraProps = parts[7];


                        SimpleBusinessItem bo = new SimpleBusinessItem();
                        // The date part uses the current culture's short date format, while the
                        // time is always HH:mm:ss.
                        bo.Header.Add(new BusinessProperty() { Name = "Field1", Value = createDateTime.ToShortDateString() + "_" + createDateTime.ToString("HH:mm:ss") });
                        bo.Header.Add(new BusinessProperty() { Name = "Field2", Value = wmsUserName });
                        bo.Header.Add(new BusinessProperty() { Name = "Field3", Value = transferType });
                        bo.Header.Add(new BusinessProperty() { Name = "Field4", Value = extraProps });
                        // The absolute position across all files, not the position within the
                        // page.
                        bo.Header.Add(new BusinessProperty() { Name = "WMSLineNum", Value = offset + pageCounter });
                        // Callers pass this full path back into the load, start, stop and remove
                        // methods, which check it against the draft folders.
                        bo.Header.Add(new BusinessProperty() { Name = "FullFilePath", Value = item });
                        businessObjects.Add(bo);
                        pageCounter++;



                    }
                }
                catch (Exception)
                {

                }
                return businessObjects;
            }

            /// <summary>
            /// Resolves relative segments first, so a path such as "Drafts/../other.json" is judged
            /// by where it really points.
            /// </summary>
            private static bool IsInsideDraftFolders(string path)
            {
                string fullPath = System.IO.Path.GetFullPath(path);
                return IsInsideFolder(fullPath, FileTools.DraftDataFolder) || IsInsideFolder(fullPath, FileTools.DraftWorkingFolder);
            }

            private static bool IsInsideFolder(string fullPath, string folder)
            {
                // An empty or null folder setting is treated as the current directory.
                string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                // The trailing separator stops a sibling folder sharing the prefix from matching.
                // With folder "Drafts", the base becomes "Drafts\" (on Windows), so a file under
                // "DraftsOld" is rejected.
                if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    baseFull += System.IO.Path.DirectorySeparatorChar;
                return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Any failure, including a path outside the draft folders, propagates to the caller as
            /// an exception rather than a null result.
            /// </summary>
            internal BusinessItem LoadDraftFromFileToBO(string wMSDraftFullFilePath)
            {
                BusinessItem bi = null;
                try
                {
                    if (!IsInsideDraftFolders(wMSDraftFullFilePath))
                        throw new UnauthorizedAccessException("Draft file path is outside the draft folders.");
                    string wmsDraftFileAsString = System.IO.File.ReadAllText(wMSDraftFullFilePath);
                    using (FileStream stream = new FileStream(wMSDraftFullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        StreamReader sr = new StreamReader(stream);
                        wmsDraftFileAsString = sr.ReadToEnd();
                    }
                    // The result is whatever JsonConvert produces from the file text, in the shape
                    // written by SaveDraftToFile.
                    bi = JsonConvert.DeserializeObject<BusinessItem>(wmsDraftFileAsString);
                }
                catch (Exception)
                {
                    throw;
                }
                return bi;
            }

            /// <summary>
            /// Moves a listed draft into the working folder under the same file name, so it leaves
            /// the data folder and drops out of GetDraftListFromFiles. The out path is set before
            /// the try, so it holds the intended destination even when false is returned.
            /// </summary>
            internal bool StartWorkingWithDraftFile(string wMSDraftFullFilePath, out string wMSDraftWorkInProgressPath, out string errorMsg)
            {
                string fileName = System.IO.Path.GetFileName(wMSDraftFullFilePath);
                errorMsg = string.Empty;
                string destinationFolder = FileTools.DraftWorkingFolder;
                string destinationFile = System.IO.Path.Combine(destinationFolder, fileName);
                wMSDraftWorkInProgressPath = destinationFile;
                try
                {
                    // Only the source path is checked; the destination is always built from the
                    // working folder plus the bare file name.
                    if (!IsInsideDraftFolders(wMSDraftFullFilePath))
                    {
                        errorMsg = "Draft file path is outside the draft folders.";
                        return false;
                    }
                    if (!System.IO.Directory.Exists(destinationFolder))
                        System.IO.Directory.CreateDirectory(destinationFolder);
                    // File.Move throws if the destination already exists, and that becomes a false
                    // return carrying the exception message.
                    System.IO.File.Move(wMSDraftFullFilePath, destinationFile);
                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Moves a working draft back into the data folder under the same name, which makes it
            /// listable again.
            /// </summary>
            internal bool StopWorkingWithDraftFile(
          string workInProgressDraftFullPath,
          out string errorMsg)
            {
                string fileName = System.IO.Path.GetFileName(workInProgressDraftFullPath);
                errorMsg = string.Empty;
                string destinationFolder = FileTools.DraftDataFolder;
                string destinationFile = System.IO.Path.Combine(destinationFolder, fileName);
                try
                {
                    if (!IsInsideDraftFolders(workInProgressDraftFullPath))
                    {
                        errorMsg = "Draft file path is outside the draft folders.";
                        return false;
                    }
                    if (!System.IO.Directory.Exists(destinationFolder))
                        System.IO.Directory.CreateDirectory(destinationFolder);
                    System.IO.File.Move(workInProgressDraftFullPath, destinationFile);
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Deletes the given draft and, unless its base entry is "00000", every draft in the
            /// data folder whose name carries the same padded base entry.
            /// </summary>
            internal bool RemoveDraftFile(string workInProgressDraftFullPath, out string errorMsg)
            {
                errorMsg = string.Empty;
                try
                {
                    if (!IsInsideDraftFolders(workInProgressDraftFullPath))
                    {
                        errorMsg = "Draft file path is outside the draft folders.";
                        return false;
                    }
                    // The file is deleted before its name is parsed, so a name too short to have
                    // parts[7] returns false even though this file is already gone.
                    System.IO.File.Delete(workInProgressDraftFullPath);
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(workInProgressDraftFullPath);
                    //"TRANSFERIN_2020_06_30_16_22_12_00001_manager"
                    string[] parts = fileName.Split('_');
                    // For names from CreateDraftDocFileName, parts[7] is the padded base entry.
                    string baseDocEntry = parts[7];
                    // "00000" is what a base entry of 0 or -1 becomes, so those drafts are removed
                    // alone.
                    if (!baseDocEntry.Equals("00000", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string directoryName = FileTools.DraftDataFolder;
                        // Every other file in the data folder whose name carries the same
                        // five-digit base entry is deleted as well. For example, "_00042_"
                        // removes all saved drafts for base entry 42, whichever user or time they
                        // carry.
                        string[] files = System.IO.Directory.GetFiles(directoryName, "*_" + baseDocEntry + "_*.json");
                        foreach (var item in files)
                        {
                            System.IO.File.Delete(item);
                        }
                    }


                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                    return false;
                }
                return true;
            }
        }
    }
}
