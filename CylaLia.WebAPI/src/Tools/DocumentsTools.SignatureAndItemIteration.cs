/*
 * Attaches a signature file, named by a business item's DocSignature property, as a new
 * attachment. It also walks a business item's lines and license plates to collect the sub-items a
 * predicate accepts. The walk recurses into nested license plates for each line of type SU, and
 * every level adds to one shared result list.
 */
using System.Collections.Generic;
using System;

using System.Linq;

using CylaLia.BaseLayer.DI;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.WMS.API.Tools;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using DateTime = System.DateTime;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        
        private static Attachments2_Lines SaveSignatureDoc(WMSConnection conn, BusinessItem bi)
        {
            // Returns null when the header has no DocSignature property, before the indexer below
            // is read.
            if (bi.Header.Count(pr => pr.Name.Equals("DocSignature", StringComparison.InvariantCultureIgnoreCase)) == 0) return null;
            var fileName = bi["DocSignature"].ToString().Trim('"');
            // An empty or nonexistent path also yields null, the same result as having no
            // signature property.
            if (string.IsNullOrEmpty(fileName) || !System.IO.File.Exists(fileName)) return null;
            var attObj = conn.Company.GetBusinessObject(BoObjectTypes.oAttachments2) as Attachments2;
            Attachments2_Lines attLines = attObj.Lines;
            // Reuses the last line only while its FileName is empty; otherwise a new line is
            // appended before the fields are set.
            attLines.SetCurrentLine(attLines.Count - 1);
            if (!string.IsNullOrEmpty(attLines.FileName))
                attLines.Add();
            attLines.FileName = System.IO.Path.GetFileNameWithoutExtension(fileName);
            // For C:\sig\a.png this gives a, png (Substring drops the dot) and C:\sig.
            attLines.FileExtension = System.IO.Path.GetExtension(fileName).Substring(1);
            attLines.SourcePath = System.IO.Path.GetDirectoryName(fileName);
            attLines.Override = BoYesNoEnum.tYES;
            // Add returning 0 means success; any other code ends in null.
            if (attObj.Add() == 0)
            {
                return attLines;
            }

            return null;
        }

        public static List<SubBusinessItemContainer> IterateActionOverItemsLicencePlates(BusinessItem header, List<SubBusinessItemContainer> items, Func<SubBusinessItemContainer, bool> funcTest)
        {
            // Recursive calls pass this same list, so every match accumulates in one place.
            if (items == null)
                items = new List<SubBusinessItemContainer>();
            if (header.Childs.Count > 0)
            {
                foreach (var item in header.Childs[0].Properties)
                {
                    if (funcTest(item))
                        items.Add(item);
                }
            }
            foreach (var lic in header.LicensePlates)
            {
                foreach (var prop in lic.Childs[0].Properties)
                {
                    string itemType = prop.GetValue("ItemType", string.Empty);
                    var itemCode = (string)prop["ItemCode"];
                    if (funcTest(prop))
                        items.Add(prop);
                    // The nested plate whose SUCode matches this line's ItemCode is walked next,
                    // so its matches follow the SU line in order.
                    if (itemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var licSU = lic.LicensePlates.FirstOrDefault(s => s["SUCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                        IterateActionOverItemsLicencePlates(licSU, items, funcTest);
                    }
                }
            }

            return items;
        }   
    }
}
