/*
 * Keeps the user-defined fields of a storage unit in step with header properties that show them on
 * the main screen. A header property named "UDFLine_" plus a field name mirrors the user field of
 * that name. MapMainValuesToUdfs copies header values into existing user fields, CreateUdfFields
 * adds user fields that are still missing, and MapUdfValuesToMain copies user-field values back
 * into the header. The constructor fixes the table and loads its field definitions once, and those
 * definitions and the shared model feed the workflow editor and the main-field count.
 */
namespace CylaLia.WebAPI.Tools.UDF
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using CylaLia.Base.Extensions;
    using CylaLia.Base.UDF;
    using CylaLia.Base.WorkflowStepSettings.Tools.Transaction.SUHeader;
    using CylaLia.Connection;
    using CylaLia.Core2.DI.Setup.UDO.Model;
    using CylaLia.Core2.DI.Tools;
    using CylaLia.Tools.Documents;
    using CylaLia.Tools.UDF;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.Helper;
    using CylaLia.WebAPI.Model.UI.Workflows;

    using BoFieldTypes = CylaLia.BaseLayer.DI.BoFieldTypes;

    /// <summary>
    /// Class SUMainUdfManager.
    /// </summary>
    /// <seealso cref="CylaLia.WebAPI.Tools.UDF.ISUMainUdfManager" />
    public partial class SUMainUdfManager : ISUMainUdfManager
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SUMainUdfManager" /> class.
        /// </summary>
        /// <param name="conn">The connection.</param>
        /// <param name="transaction">The transaction.</param>
        public SUMainUdfManager(WMSConnection conn, TransactionWMS transaction)
        {
            // Must be assigned first, since both the model and the field-definition lookup below
            // read it.
            this._table = "@CT_WMS_OSTU";

            const string type = "SUInfo";

            this._conn = conn;
            this._transaction = transaction;
            // The model is built once per manager from the table and the SUInfo type;
            // GetMainUdfCount and the workflow editor both read it.
            this._UDFManagerModel = new UDFManagerModel(UDFTypeLoadModel.ColumnsSelected,
                                                   this._table,
                                                   type,
                                                   0,
                                                   this._conn,
                                                   null,
                                                   null);

            // Field definitions are read once here and reused by CreateMainUdfControls and
            // CreateUdfFields, so fields added to the table later are not seen by this instance.
            this._udfs = UDFTools.GetUDFFromSystemTable(this._conn.Token, this._table);
        }

        /// <summary>
        /// Creates the main udf controls.
        /// </summary>
        /// <param name="workflow">The workflow.</param>
        /// <param name="su">The Storage Unit.</param>
        public void CreateMainUdfControls(Workflow workflow, BusinessItem su)
        {
            // The editor receives the shared model and the cached definitions, and
            // PreparingUDFField is called right after construction.
            var mainUdfWorkflow = new SUHeaderWorkflowEditor(workflow, this._transaction, su, this._UDFManagerModel, this._udfs);

            mainUdfWorkflow.PreparingUDFField();
        }

        /// <summary>
        /// Gets the main udf count.
        /// </summary>
        /// <returns>Count.</returns>
        public int GetMainUdfCount()
        {
            // A null column set and an empty one both give 0.
            if (this._UDFManagerModel.SelectedColumnsShowInMain == null || !this._UDFManagerModel.SelectedColumnsShowInMain.Any())
            {
                return 0;
            }

            return this._UDFManagerModel.SelectedColumnsShowInMain.Count();
        }

        /// <summary>
        /// Loads the values to udfs.
        /// </summary>
        /// <param name="su">The Storage Unit.</param>
        public void LoadValuesToUdfs(BusinessItem su)
        {
            HelperUDF.LoadDataUDF(this._conn, su, su.UserFields, TypeHelperUDFEnum.StorageUnitInfo);
        }

        /// <summary>
        /// Maps the main values to udfs.
        /// </summary>
        /// <param name="su">The Storage Unit.</param>
        public void MapMainValuesToUdfs(BusinessItem su)
        {
            // For a header property "UDFLine_U_Color" the field name is "U_Color". Only user
            // fields already present are updated, and names without a match are left for
            // CreateUdfFields. The prefix test is case-sensitive, while the name lookup uses
            // EqualsICIC.
            foreach (BusinessProperty prp in su.Header.Where(k => k.Name.StartsWith("UDFLine_")))
            {
                var udfName = prp.Name.Substring("UDFLine_".Length);
                BusinessProperty udf = su.UserFields.FirstOrDefault(e => e.Name.EqualsICIC(udfName));

                if (udf != null)
                {
                    // mapped
                    udf.Value = prp.Value;
                }
            }
        }

        /// <summary>
        /// Maps the udf values to main.
        /// </summary>
        /// <param name="su">The Storage Unit.</param>
        public void MapUdfValuesToMain(BusinessItem su)
        {
            // Runs the opposite way: every user field looks for its "UDFLine_" header partner, and
            // fields without one are skipped.
            foreach (BusinessProperty suUdf in su.UserFields)
            {
                BusinessProperty mainHeaderProperty =
                    su.Header.FirstOrDefault(k => k.Name.EqualsICIC("UDFLine_" + suUdf.Name));
                if (mainHeaderProperty != null)
                {
                    mainHeaderProperty.Value = suUdf.Value;
                }
            }
        }

        /// <summary>
        /// Creates the udf fields.
        /// </summary>
        /// <param name="su">The Storage Unit.</param>
        public void CreateUdfFields(BusinessItem su)
        {
            foreach (BusinessProperty prp in su.Header.Where(k => k.Name.StartsWith("UDFLine_")))
            {
                var userFieldName = prp.Name.Substring("UDFLine_".Length);
                BusinessProperty udf = su.UserFields.FirstOrDefault(e => e.Name.EqualsICIC(userFieldName));

                // Existing user fields are left untouched here, even if their values differ from
                // the header.
                if (udf == null)
                {
                    // A field is added only if the table defines it; unknown names are dropped.
                    ICustomField customField =
                        this._udfs.Where(k => k.GetName().EqualsICIC(userFieldName)).FirstOrDefault();

                    if (customField != null)
                    {
                        var udfProperty = new BusinessProperty();
                        udfProperty.Value = prp.Value;
                        udfProperty.Name = userFieldName;

                        // Numeric, Float, Alpha/Memo and Date map to Numeric, Decimal, String and
                        // Date. Any other field type leaves DataType at its default.
                        if (customField.GetType() == BoFieldTypes.db_Numeric)
                        {
                            udfProperty.DataType = PropertyDataType.Numeric;
                        }
                        else if (customField.GetType() == BoFieldTypes.db_Float)
                        {
                            udfProperty.DataType = PropertyDataType.Decimal;
                        }
                        else if (customField.GetType() == BoFieldTypes.db_Alpha
                                 || customField.GetType() == BoFieldTypes.db_Memo)
                        {
                            udfProperty.DataType = PropertyDataType.String;
                        }
                        else if (customField.GetType() == BoFieldTypes.db_Date)
                        {
                            udfProperty.DataType = PropertyDataType.Date;
                        }

                        su.UserFields.Add(udfProperty);
                    }
                }
            }
        }

        #region Fields

        /// <summary>
        /// The transaction.
        /// </summary>
        private TransactionWMS _transaction;

        /// <summary>
        /// Connection used for the field-definition lookup, the model and LoadValuesToUdfs.
        /// </summary>
        private WMSConnection _conn;

        /// <summary>
        /// The udf manager model.
        /// </summary>
        private UDFManagerModel _UDFManagerModel;

        /// <summary>
        /// The table.
        /// </summary>
        private string _table;

        /// <summary>
        /// The udfs.
        /// </summary>
        private List<ICustomField> _udfs;

        #endregion
    }
}
