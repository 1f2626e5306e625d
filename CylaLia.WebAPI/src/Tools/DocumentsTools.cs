/*
 * Provides static helpers for building warehouse documents. They map a document object type to a
 * sales, stock or purchase category and fill line revision fields from an item's default revision
 * when conn.IsPFInstalled is true. They also count drafts of one object type, generate batch
 * numbers by finding a generator method through reflection, and copy series, remarks and
 * user-defined field values onto documents. The methods share no state and work only on the
 * objects passed in.
 */
using CylaLia.Connection;
using CylaLia.BaseLayer.DI;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Generators;
using CylaLia.ProcessForce.API.Tools.ItemUtils;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Linq;
using NLog;
using CylaLia.WMS.API.Tools;
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Orders and delivery notes map to Sales, purchase orders and purchase delivery notes to
        /// Purchase, and the listed inventory and transfer types to Stock.
        /// </summary>
        public DocumentOperationType GetDocOperationType(BoObjectTypes docType)
        {
            switch (docType)
			{
                case BoObjectTypes.oOrders:
                case BoObjectTypes.oDeliveryNotes:
                    return DocumentOperationType.Sales;

                case BoObjectTypes.oInventoryGenEntry:
                case BoObjectTypes.oInventoryGenExit:
                case BoObjectTypes.oStockTransferDraft:
                case BoObjectTypes.oStockTransfer:
                case BoObjectTypes.oInventoryTransferRequest:
                    return DocumentOperationType.Stock;

                case BoObjectTypes.oPurchaseOrders:
                case BoObjectTypes.oPurchaseDeliveryNotes:
                    return DocumentOperationType.Purchase;

                // Any type not listed, such as a return, is treated as Stock rather than rejected.
                default:
                    return DocumentOperationType.Stock;
            }
        }
        /// <summary>
        /// Fills the new line's revision fields only where the matching base line field is empty; a
        /// filled base value leaves the target field untouched.
        /// </summary>
        protected static void FillDefaultRevisionWithBaseLine(WMSConnection conn, CylaLia.BaseLayer.DI.Document_Lines baseLines, CylaLia.BaseLayer.DI.Document_Lines lines, string itemCode)
        {
            // The default revision is looked up before the base fields are checked, so a missing
            // revision throws even when both base fields are already filled.
            if (conn.IsPFInstalled)
            {
                var rev = ItemDetails.GetDefaultRevision(conn.Token, itemCode);
                if (rev.Code == null)
                    throw new Exception(string.Format("Default revision not found for item: {0}", itemCode));
                if(string.IsNullOrEmpty(baseLines.UserFields.Fields.Item("U_Revision").Value.ToString()))
                {
                    lines.UserFields.Fields.Item("U_Revision").Value = rev.Code;
                }
                if (string.IsNullOrEmpty(baseLines.UserFields.Fields.Item("U_RevisionName").Value.ToString()))
                {
                    lines.UserFields.Fields.Item("U_RevisionName").Value = rev.Description;
                }
            }
        }

        /// <summary>
        /// Follows the same rules as the overload above, but reads the base revision from the typed
        /// U_Revision and U_RevisionName properties instead of user fields.
        /// </summary>
        protected static void FillDefaultRevisionWithBaseLine(WMSConnection conn, GeneralBaseDocLineData baseLines, CylaLia.BaseLayer.DI.Document_Lines lines, string itemCode)
        {
            if (conn.IsPFInstalled)
            {
                var rev = ItemDetails.GetDefaultRevision(conn.Token, itemCode);
                if (rev.Code == null)
                    throw new Exception(string.Format("Default revision not found for item: {0}", itemCode));
                if (string.IsNullOrEmpty(baseLines.U_Revision))
                {
                    lines.UserFields.Fields.Item("U_Revision").Value = rev.Code;
                }
                if (string.IsNullOrEmpty(baseLines.U_RevisionName))
                {
                    lines.UserFields.Fields.Item("U_RevisionName").Value = rev.Description;
                }
            }
        }

        /// <summary>
        /// Overwrites both revision fields with the default revision, with no base line to defer
        /// to; when IsPFInstalled is false the line is left unchanged.
        /// </summary>
        protected static void FillDefaultRevision(WMSConnection conn, CylaLia.BaseLayer.DI.Document_Lines lines, string itemCode)
        {
            if (conn.IsPFInstalled)
            {
                var rev = ItemDetails.GetDefaultRevision(conn.Token, itemCode);
                if (rev.Code == null)
                    throw new Exception(string.Format("Default revision not found for item: {0}", itemCode));
                lines.UserFields.Fields.Item("U_Revision").Value = rev.Code;
                lines.UserFields.Fields.Item("U_RevisionName").Value = rev.Description;
            }
        }

        public static bool DraftsExistsForObjType(WMSConnection connection, int objType)
        {
            // Counts rows in the ODRF drafts table whose ObjType equals objType; any count above
            // zero returns true.
            int draftCount = connection.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM \"ODRF\" WHERE \"ObjType\" = {0}", objType));
            return draftCount > 0;
        }
        /// <summary>
        /// Scans the generator's public static methods for one named GenerateBatch, compared
        /// case-insensitively, that returns BatchNumberGeneratedResults. It invokes the first match
        /// found, so either a six-argument or an eight-argument form can be called.
        /// </summary>
        public static BatchNumberGeneratedResults GenBatchNumber(WMSConnection conn, string itemCode, string classification, string revcode, string revName, bool SapDocument, string morDocNum, string pickDocNum)
        {
            var generatorType = typeof(CylaLia.ProcessForce.API.Generators.BatchNumberGenerator);
            var methods = generatorType.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            foreach (var method in methods)
            {
                if (method.Name.Equals("GenerateBatch", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (method.ReturnType == typeof(CylaLia.ProcessForce.API.Generators.BatchNumberGeneratedResults))
                    {
                        var parameterCount = method.GetParameters().Length;
                        var invokeparams = new object[parameterCount];
                        // The first six slots always receive the token, item, classification,
                        // revision code, revision name and document flag, in that order.
                        invokeparams[0] = conn.Token;
                        invokeparams[1] = itemCode;
                        invokeparams[2] = classification;
                        invokeparams[3] = revcode;
                        invokeparams[4] = revName;
                        invokeparams[5] = SapDocument;
                        // With eight parameters, the last two get the manufacturing and pick
                        // document numbers; with any other count above six, the extra slots stay
                        // null.
                        if (parameterCount == 8)
                        {
                            invokeparams[6] = morDocNum;
                            invokeparams[7] = pickDocNum;
                        }
                        try
                        {
                            // The method is static, so the target passed to Invoke is ignored.
                            var results = method.Invoke(generatorType, invokeparams);
                            return results as BatchNumberGeneratedResults;
                        }
                        catch (Exception ex)
                        {
                            // Invoke wraps the generator's exceptions in a
                            // TargetInvocationException; rethrowing the inner exception lets
                            // callers see the generator's own error.
                            if (ex.InnerException != null)
                            {
                                throw ex.InnerException;
                            }
                            throw ex;
                        }
                    }
                }
            }
            // No matching GenerateBatch method was found, so callers receive null instead of an
            // exception.
            return null;
        }

        public static void SetDocumentSeries(String series, BaseLayer.DI.Documents doc)
        {
            int seriesValue = 0;
            // Series must be an integer string; for example, "12" sets Series to 12, while "" or
            // "abc" throws.
            if (string.IsNullOrEmpty(series) || !int.TryParse(series, out seriesValue))
                throw new Exception("You must select Document Series");
            doc.Series = seriesValue;
        }

        /// <summary>
        /// Applies the same series validation as the Documents overload, but to a stock transfer.
        /// </summary>
        public static void SetDocumentSeries(String series, BaseLayer.DI.StockTransfer doc)
        {
            int seriesValue = 0;
            if (string.IsNullOrEmpty(series) || !int.TryParse(series, out seriesValue))
                throw new Exception("You must select Document Series");
            doc.Series = seriesValue;
        }
        public static void SetDocumentRemarks(String remarks, BaseLayer.DI.Documents doc)
        {
            if (remarks == null) remarks = "";
            // Remarks are appended to the existing comments and the result is cut to 254
            // characters; for example, 200 existing plus 100 new characters keeps the first 254
            // and drops the tail.
            var comments = doc.Comments + remarks;
            doc.Comments = comments.Substring(0, Math.Min(comments.Length, 254));
        }

        public static void SetDocumentUdfs(BusinessProperties udfs, CylaLia.BaseLayer.DI.Documents doc)
        {
            // An empty collection returns before the logger is fetched.
            if (udfs.Count == 0) return;
            var logger = LogManager.GetLogger("CylaLia WMS Server");
            foreach (var prop in udfs)
            {
                if (!ReferenceEquals(prop.Value, null))
                {
                    try
                    {
                        // Each property name gets the U_ prefix. A failure on one field is logged
                        // and skipped, so the remaining fields are still written.
                        doc.UserFields.Fields.Item("U_" + prop.Name).Value = prop.Value;
                    }
                    catch (System.Exception ex)
                    {
                        logger.Error(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SetDocumentUdfs, this writes only names the item collection contains, so unknown
        /// fields are skipped silently rather than logged; null values are also skipped.
        /// </summary>
        public static void SetPFUdfs(BusinessProperties udfs, IUDFItems PFUDFItems)
        {
            foreach (var prop in udfs)
            {
                if(!ReferenceEquals(prop.Value, null))
                {
                    if (PFUDFItems.Contains("U_" + prop.Name))
                        PFUDFItems.Item("U_" + prop.Name).Value = prop.Value;
                }
            }
        }
    }
}
