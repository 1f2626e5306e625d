/*
 * Copies values from an incoming business item onto a stock transfer, a document or its lines
 * before saving: user-defined fields, project codes, remarks, customer reference and tax date. The
 * user-field setters prefix "U_" to each property name and skip null values. They log and swallow
 * each field's failure, so one bad field does not stop the rest. The project and date setters
 * write only when they have a usable value and otherwise leave the target unchanged.
 */
using CylaLia.Base.CustomConfig;
using CylaLia.BaseLayer;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WMS.API.Tools;
using NLog;
using System;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public static void SetLineUdfs(BusinessProperties udfs, Document_Lines lines)
        {
            // An empty set returns before a logger is fetched.
            if (udfs.Count == 0)
                return;
            var logger = LogManager.GetLogger("CylaLia WMS Server");
            foreach(var udf in udfs)
            {
                if (ReferenceEquals(udf.Value, null))
                    continue;
                try
                {
                    // The property name "Width" looks up the field "U_Width"; an unknown name
                    // throws, and the catch below logs it.
                    var field = lines.UserFields.Fields.Item("U_" + udf.Name);
                    // The value is converted by the field's declared type: the string "12" becomes
                    // the int 12 in a numeric field, while "12.5" there throws and is logged and
                    // skipped.
                    switch (field.Type)
                    {
                        case BoFieldTypes.db_Numeric:
                            field.Value = Convert.ToInt32(udf.Value);
                            break;
                        case BoFieldTypes.db_Float:
                            field.Value = Convert.ToDouble(udf.Value);
                            break;

                        case BoFieldTypes.db_Alpha:
                            field.Value = Convert.ToString(udf.Value);
                            break;
                        case BoFieldTypes.db_Date:
                            DateTime parsedDateTime;
                            // A date that fails to parse, or falls on or before 1 Jan 1900, leaves
                            // the field unchanged.
                            if (DateTime.TryParse(udf.Value?.ToString(), out parsedDateTime))
                                if (parsedDateTime > new DateTime(1900, 1, 1) )
                                    field.Value = parsedDateTime;
                            break;

                        default:
                            field.Value = udf.Value;
                            break;
                    }

                }
                catch (Exception e)
                {
                    // Only the message is logged, and the loop moves on to the next field.
                    logger.Error(e.Message);
                }

            }
        }

        public static void SetLineUdfs(BusinessProperties udfs, StockTransfer_Lines lines)
        {
            if (udfs.Count == 0)
                return;
            var logger = LogManager.GetLogger("CylaLia WMS Server");
            foreach (var udf in udfs)
            {
                if (ReferenceEquals(udf.Value, null))
                    continue;
                try
                {
                    var field = lines.UserFields.Fields.Item("U_" + udf.Name);

                    // Unlike the document-lines overload, this assigns the raw value with no
                    // conversion by field type.
                    field.Value = udf.Value;                    


                }
                catch (Exception e)
                {
                    logger.Error(e.Message);
                }

            }
        }
        public static void SetLineProject(Document_Lines line, string projectCode)
        {
            // A project already on the line wins; the given code only fills an empty one.
            if (string.IsNullOrEmpty(line.ProjectCode) && !string.IsNullOrEmpty(projectCode))
                line.ProjectCode = projectCode;
        }

        public static void SetLineProject(StockTransfer_Lines line, string projectCode)
        {
            if (string.IsNullOrEmpty(line.ProjectCode) && !string.IsNullOrEmpty(projectCode))
                line.ProjectCode = projectCode;
        }

        public static void SetDocumentUdfs(BusinessProperties udfs, StockTransfer st)
        {
            if (udfs.Count == 0)
                return;
            var logger = LogManager.GetLogger("CylaLia WMS Server");
            foreach (var udf in udfs)
            {
                if (ReferenceEquals(udf.Value, null))
                    continue;
                try
                {
                        // This is the header-level counterpart of the line setters and also
                        // assigns values unconverted.
                        st.UserFields.Fields.Item("U_" + udf.Name).Value = udf.Value;
                }
                catch (Exception e)
                {
                    logger.Error(e.Message);
                }

            }
        }

        public static void SetDocumentRemarks(string remarks, StockTransfer st)
        {
            remarks = remarks ?? "";
            // Cuts the text to at most 254 characters: 300 characters keep the first 254, and null
            // becomes an empty comment.
            st.Comments = remarks.Substring(0, Math.Min(remarks.Length, 254));
        }

        public static void SetDocumentProject(WMSConnection conn, CylaLia.BaseLayer.DI.Documents doc, BusinessItem value, string defaultProjectConfigKey)
        {
            // The existence check ignores case, but the value is then read through the indexer
            // with "PrjCode". A missing key gives an empty project, which falls back to the
            // configured default.
            string project = Convert.ToString(value.Header.Exists(h => h.Name.Equals("PrjCode", StringComparison.InvariantCultureIgnoreCase)) ? value.Header["PrjCode"] : string.Empty);
            if (!string.IsNullOrEmpty(project))
                doc.Project = project;
            else
            {
                string defaultProject = CustomConfigurationManager.GetReader(conn).ReadValue(defaultProjectConfigKey);
                if (!string.IsNullOrEmpty(defaultProject))
                    doc.Project = defaultProject;
            }
            // Only the explicit project is written back, so the header gets an empty PrjCode when
            // the configured default was applied.
            value.Header["PrjCode"] = project;
        }

        public static void SetNumAtCard(CylaLia.BaseLayer.DI.Documents doc, BusinessItem value)
        {
            string numAtCard = value.Header["CustomerRefNumber"];
            // An empty reference leaves NumAtCard as it was.
            if (!string.IsNullOrEmpty(numAtCard))
                doc.NumAtCard = numAtCard;
        }

        public static void SetTaxDate(CylaLia.BaseLayer.DI.Documents doc, DateTime taxDate)
        {
            // DateTime.MinValue and the OLE Automation zero date (30 Dec 1899) both count as
            // unset, and only other dates are written.
            if (!taxDate.Equals(DateTime.MinValue) && !taxDate.Equals(DateTime.FromOADate(0)))
                doc.TaxDate = taxDate;
        }
    }
}
