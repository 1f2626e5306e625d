using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.WebAPI.Tools.UDF
{
    /// <summary>
    /// Manages extra user-defined fields for the main fields of a business item, from creating them
    /// to copying values either way.
    /// </summary>
    public interface ISUMainUdfManager
    {
        /// <summary>
        /// Count of UDF fields. It is not equal to count of UDF tables as there might be not more than one field for any table.
        /// </summary>
        int GetMainUdfCount();
        
        void CreateMainUdfControls(Workflow w, BusinessItem su);

        // Creates items in CylaLia.WebAPI.Model.BusinussItem in the way that it can be bind to the CylaLia.WebAPI.Model.UI.Workflows
        void CreateUdfFields(BusinessItem su);

        void LoadValuesToUdfs(BusinessItem su);

        /// <summary>
        /// Copies main field values into their UDFs; MapUdfValuesToMain copies the other way.
        /// </summary>
        void MapMainValuesToUdfs(BusinessItem su);
        void MapUdfValuesToMain(BusinessItem su);

    }
}
