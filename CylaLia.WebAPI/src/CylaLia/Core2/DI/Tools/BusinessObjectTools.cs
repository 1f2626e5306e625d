using CylaLia.BaseLayer.DI;
using CylaLia.Core2.DI.Setup.UDO.Model;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Core2.DI.Tools
{
    public static class BusinessObjectTools
    {
        /// The business-object property of a user-defined field: its name and its data type as SUMainUdfManager maps field types.
        public static PropertyInfo GetUDFProperty(ICustomField field)
        {
            var type = field.GetType();
            return new PropertyInfo
            {
                Name = field.GetName(),
                DataType = type == BoFieldTypes.db_Numeric ? PropertyDataType.Numeric : type == BoFieldTypes.db_Float ? PropertyDataType.Float : type == BoFieldTypes.db_Date ? PropertyDataType.Date : PropertyDataType.String
            };
        }
    }
}
