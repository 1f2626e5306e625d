/*
 * Builds the display properties for a pick receipt line from a business item's header, and copies
 * user-defined field values onto a line container. GetBusinessPropertiesFromItem works out the
 * remaining open quantity and compares it with the picked quantity to set a completion flag. It
 * then builds a picked/open display string, copies the identifying fields and runs two scalar SQL
 * lookups on the given connection. EscapeSql prepares the values embedded in those queries.
 * AddUDFsToLine takes UDF names from the parent's first child object and copies their values from
 * another item's header.
 */
using CylaLia.Connection;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class PFPickReceipt
        {
            public BusinessProperties GetBusinessPropertiesFromItem(SimpleBusinessItem item, WMSConnection connection)
            {
                double plannedQty = item.Header.GetValue<double>("PlannedQty");
                double receiptedQty = item.Header.GetValue<double>("ReciptedQty");
                // Open quantity is planned minus already receipted. For example, planned 10 and
                // receipted 12 gives -2, which the next line clamps to 0.
                plannedQty = plannedQty - receiptedQty;
                if (plannedQty < 0) plannedQty = 0;
                BusinessProperties line = new BusinessProperties() { new BusinessProperty() { Name = "ItemCode", Value = item.Header["ItemCode"] }, new BusinessProperty() { Name = "ItemName", Value = item.Header["ItemName"] },
                    new BusinessProperty() { Name = "Quantity", Value = item.Header["PickQty"],FormatString="{0:0.####}" }, new BusinessProperty() { Name = "OpenQuantity", Value = plannedQty, FormatString = "{0:0.####}" } };
                // Completed is "1" when the picked quantity is at least the open quantity, so
                // picking 4 against 4 open gives "1" and picking 3 gives "0".
                line.Add(new BusinessProperty() { Name = "Completed", Value =(line["Quantity"] >= line["OpenQuantity"]) ?"1":"0"});
                // Gives a text such as "3/4", with both numbers formatted by the configured
                // quantity number format.
                line.Add(new BusinessProperty() { Name = "DisplayQty", Value = String.Format("{0}/{1}",line["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),line["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                line.Add(new BusinessProperty() { Name = "WhsCode", Value = item.Header["WhsCode"] });line.Add(new BusinessProperty() { Name = "MorDocEntry", Value = item.Header["MorDocEntry"] });line.Add(new BusinessProperty() { Name = "MorDocNum", Value = item.Header["MorDocNum"]});
                line.Add(new BusinessProperty() { Name = "MorLineNum", Value = item.Header["MorLineNum"] });line.Add(new BusinessProperty() { Name = "DocEntry", Value = item.Header["DocEntry"] });line.Add(new BusinessProperty() { Name = "DocNum", Value = item.Header["DocNum"] });
                line.Add(new BusinessProperty() { Name = "LineNum", Value = item.Header["LineNum"] });line.Add(new BusinessProperty() { Name = "Classification", Value = item.Header["Classification"] });line.Add(new BusinessProperty() { Name = "WMSLineNum", Value = item.Header["WMSLineNum"] });
                // PlannedQty carries the clamped open quantity, not the header's planned value.
                line.Add(new BusinessProperty() { Name = "PlannedQty", Value = plannedQty });
                line.Add(new BusinessProperty() { Name = "Revision", Value = item.Header["Revision"] });
                // RevisionCode repeats the header revision under a second name.
                line.Add(new BusinessProperty() { Name = "RevisionCode", Value = item.Header["Revision"] });
                // Finds the revision description by matching both the parent item code and the
                // revision code.
                line.Add(new BusinessProperty() { Name = "RevisionName", Value = connection.ExecuteScalar<string>(String.Format("SELECT \"U_Description\" FROM \"@CT_PF_IDT1\" WHERE \"U_ParentItemCode\" = '{0}' AND \"U_Code\" = '{1}'", EscapeSql(item.Header["ItemCode"]), EscapeSql(item.Header["Revision"])))});

                // Reads the item's inventory unit of measure.
                line.Add(new BusinessProperty() { Name = "UoM", Value = connection.ExecuteScalar<string>(String.Format("SELECT \"InvntryUom\" FROM OITM WHERE \"ItemCode\" = N'{0}'", EscapeSql(item.Header["ItemCode"])))});
                return line;
            }

            /// <summary>
            /// Doubles each single quote so the value stays inside the quoted SQL literal. A null
            /// value becomes an empty string through Convert.ToString.
            /// </summary>
            private static string EscapeSql(object value)
            {
                return Convert.ToString(value).Replace("'", "''");
            }

            public void AddUDFsToLine(Model.BusinessItem.BusinessItem parent, Model.BusinessItem.BusinessItem value, SubBusinessItemContainer line)
            {
                IEnumerable<string> udf_properties = null;
                // Only the first child object's property definitions decide which UDFs are copied.
                // With no children, nothing is copied.
                if (((List<Model.BO.SubBusinessObject>)parent.BusinessObject.Childs).Count > 0)
                {
                    udf_properties = ((List<Model.BO.SubBusinessObject>)parent.BusinessObject.Childs)[0].Properties.Where(pi => pi.IsUdf).Select(pi => pi.Name);
                }
                if (udf_properties != null)
                {
                    foreach (string udf_prop in udf_properties)
                    {
                        // Assigning through the indexer sets each named property on the line from
                        // the source header.
                        line.Properties[udf_prop] = value.Header[udf_prop];
                    }
                }
            }
        }
    }
}
