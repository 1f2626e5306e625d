/*
 * Links a file named by a business item's "Attachment" field to a document's attachment record,
 * and writes the file name of a saved signature into a document or stock transfer user field. The
 * attachment method either updates the document's existing attachment entry or adds a new one and
 * writes its key back to the document. Both signature overloads take what SaveSignatureDoc returns
 * and do nothing when it returns null.
 */
using System;
using System.Linq;
using System.Net.Http;
using CylaLia.WMS.API.Tools;
using System.Security.AccessControl;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using CylaLia.ProcessForce.API.Tools;
using System.IO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public static void AddDocumentAttachment(WMSConnection conn, Documents doc , BusinessItem bi)
        {
            // Leaves early when the item has no Attachment field, so the indexer on the next line
            // is never read without it.
            if(bi.Header.Where(pr => pr.Name.Equals("Attachment", StringComparison.InvariantCultureIgnoreCase)).Count() == 0)
            {
              return;
            }

            var docPath = bi["Attachment"].ToString().Trim('"');
            if (string.IsNullOrEmpty(docPath) || !File.Exists(docPath))
            {
               return;
            }

            Attachments2 att = conn.Company.GetBusinessObject(BoObjectTypes.oAttachments2) as Attachments2;
            if (doc.AttachmentEntry > 0)
                att.GetByKey(doc.AttachmentEntry);
            var attLines = att.Lines;
            // Moves to the last line. If that line already names a file, a new line is added so
            // earlier attachments stay; otherwise the empty line is reused.
            attLines.SetCurrentLine(attLines.Count - 1);
            if (!string.IsNullOrEmpty(attLines.FileName))
                attLines.Add();

            attLines.FileName = Path.GetFileNameWithoutExtension(docPath);
            // Substring(1) drops the leading dot. For example, C:\a\scan.pdf gives name "scan",
            // extension "pdf" and path "C:\a".
            attLines.FileExtension = Path.GetExtension(docPath).Substring(1);
            attLines.SourcePath = Path.GetDirectoryName(docPath);
            attLines.Override = BoYesNoEnum.tYES;                      
            // The new key is read only when Add returns 0. It is set on the document object here,
            // but the document itself is not saved.
            if (doc.AttachmentEntry > 0)
                att.Update();
            else if (att.Add() == 0 && doc.AttachmentEntry == 0)
            {
                int res = int.Parse(conn.Company.GetNewObjectKey());
                doc.AttachmentEntry = res;
            }
         
        }
        public static void AddDocumentSignature(WMSConnection conn,Documents doc, BusinessItem bi )
        {
            var fileData = SaveSignatureDoc(conn, bi);
            if(fileData!= null)
            {
                // Stores the file as name.extension, for example "sig.png".
                doc.UserFields.Fields.Item("U_CTSignatureDoc").Value = fileData.FileName+"."+fileData.FileExtension;
            }
            

        }
        public static void AddDocumentSignature(WMSConnection conn, StockTransfer doc, BusinessItem bi)
        {
            var fileData = SaveSignatureDoc(conn, bi);
            if (fileData != null)
            {
                doc.UserFields.Fields.Item("U_CTSignatureDoc").Value = fileData.FileName + "." + fileData.FileExtension;
            }

        }
    }
}
