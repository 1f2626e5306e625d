/*
 * Copies selected line-level properties from a generic business item container onto an SAP
 * document line. Each property is looked up by name, case-insensitively, and written to the
 * matching field of the target line. Fields whose property is absent keep the value they already
 * had. Numeric fields are parsed only when the property is typed as a float and carries text,
 * while text fields are copied as they are.
 */
using CylaLia.BaseLayer.DI;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Changes lines in place and returns nothing. line.Properties must be non-null, and names
        /// are compared by calling Equals on them, so a null Name met before a match throws.
        /// </summary>
        private static void FillExtraSAPFields(Document_Lines lines, SubBusinessItemContainer line)
        {
            // Only the first property with a matching name is used, and later duplicates are
            // ignored. The same property variable is reused for every lookup below.
            BusinessProperty property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("Project", StringComparison.InvariantCultureIgnoreCase));
            if (property != null)
            {
                lines.ProjectCode = property.Value;
            }
            // Under the float guard, a Height1 property of another data type, or one with a null
            // or empty value, leaves Height1 unchanged rather than resetting it.
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("Height1", StringComparison.InvariantCultureIgnoreCase)); // Heigth1
            if (property != null && property.DataType == PropertyDataType.Float && !string.IsNullOrEmpty(property.Value))
            {
                lines.Height1 = Convert.ToDouble(property.Value);
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("Width1", StringComparison.InvariantCultureIgnoreCase)); // Width1
            if (property != null && property.DataType == PropertyDataType.Float && !string.IsNullOrEmpty(property.Value))
            {
                lines.Width1 = Convert.ToDouble(property.Value);
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("Weight1", StringComparison.InvariantCultureIgnoreCase)); // Weigth1
            if (property != null && property.DataType == PropertyDataType.Float && !string.IsNullOrEmpty(property.Value))
            {
                lines.Weight1 = Convert.ToDouble(property.Value);
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("Length1", StringComparison.InvariantCultureIgnoreCase)); // Length1
            if (property != null && property.DataType == PropertyDataType.Float && !string.IsNullOrEmpty(property.Value))
            {
                lines.Lengh1 = Convert.ToDouble(property.Value);
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("Factor1", StringComparison.InvariantCultureIgnoreCase)); // Factor1
            if (property != null && property.DataType == PropertyDataType.Float && !string.IsNullOrEmpty(property.Value))
            {
                lines.Factor1 = Convert.ToDouble(property.Value);
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("Factor2", StringComparison.InvariantCultureIgnoreCase)); // Factor2
            if (property != null && property.DataType == PropertyDataType.Float && !string.IsNullOrEmpty(property.Value))
            {
                lines.Factor2 = Convert.ToDouble(property.Value);
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("Factor3", StringComparison.InvariantCultureIgnoreCase)); // Factor3
            if (property != null && property.DataType == PropertyDataType.Float && !string.IsNullOrEmpty(property.Value))
            {
                lines.Factor3 = Convert.ToDouble(property.Value);
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("Factor4", StringComparison.InvariantCultureIgnoreCase)); // Factor4
            if (property != null && property.DataType == PropertyDataType.Float && !string.IsNullOrEmpty(property.Value))
            {
                lines.Factor4 = Convert.ToDouble(property.Value);
            }
            // Text fields get no type or emptiness check, so a present property with an empty or
            // null value overwrites the existing field.
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("FreeText", StringComparison.InvariantCultureIgnoreCase)); // FreeText
            if (property != null)
            {
                lines.FreeText = property.Value;
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("ItemDetails", StringComparison.InvariantCultureIgnoreCase)); // ItemDetails
            if (property != null)
            {
                lines.ItemDetails = property.Value;
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("ShipToCode", StringComparison.InvariantCultureIgnoreCase)); // ShipToCode
            if (property != null)
            {
                lines.ShipToCode = property.Value;
            }
            property = line.Properties.FirstOrDefault(ln => ln.Name.Equals("SalesPersonCode", StringComparison.InvariantCultureIgnoreCase)); // SalesPersonCode
            // Presence is checked here, but the value is read again by name through GetValue<int>,
            // so that helper does the integer conversion rather than Convert.
            if (property != null)
            {
                lines.SalesPersonCode = line.Properties.GetValue<int>("SalesPersonCode");
            }
        }
    }
}
