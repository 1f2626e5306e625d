/*
 * Enums whose members carry Description attributes, so display text can be looked up for each
 * value through reflection: DI API and ODBC driver install state, database server types, and
 * scanner barcode formats.
 */
namespace CylaLia.ServiceManager.WebApiSettings
{
    public enum SAPDIApiStatus
    {
        [System.ComponentModel.Description("SAP Business One DI Api is Missing")]
        Missing = -1,
        [System.ComponentModel.Description("Installed")]
        Installed = 0,
    }

    /// <summary>
    /// Missing and Installed are the general states, while ODBC_HANA and ODBC_13 name which driver
    /// is absent.
    /// </summary>
    public enum ODBCDriverStatus
    {
        [System.ComponentModel.Description("Missing")]
        Missing = -1,
        [System.ComponentModel.Description("Installed")]
        Installed = 0,
        [System.ComponentModel.Description("SAP HANA ODBC Driver is Missing")]
        ODBC_HANA = 1,
        [System.ComponentModel.Description("ODBC Driver 13 for SQL Server is Missing")]
        ODBC_13 = 13,
        // The names SettingHelper's checks return, the same values as above.
        [System.ComponentModel.Description("Installed")]
        Good = Installed,
        /// <summary>
        /// Aliases share a value, so Enum.ToString may return either name; their descriptions
        /// match, so a lookup by value gives the same text.
        /// </summary>
        [System.ComponentModel.Description("SAP HANA ODBC Driver is Missing")]
        WrongHanaDriverVersion = ODBC_HANA,
        [System.ComponentModel.Description("ODBC Driver 13 for SQL Server is Missing")]
        WrongODBCDriverVers = ODBC_13,
    }

    /// <summary>
    /// Values are not in version order: HANA is 9, between MSSQL_2014 (8) and MSSQL_2016 (10), so
    /// comparing numbers does not rank servers.
    /// </summary>
    public enum DatabaseEnum
    {
        [System.ComponentModel.Description("MSSQL 2008")]
        MSSQL_2008 = 6,
        [System.ComponentModel.Description("MSSQL 2012")]
        MSSQL_2012 = 7,
        [System.ComponentModel.Description("MSSQL 2014")]
        MSSQL_2014 = 8,
        [System.ComponentModel.Description("MSSQL 2016")]
        MSSQL_2016 = 10,
        [System.ComponentModel.Description("MSSQL 2017")]
        MSSQL_2017 = 11,
        [System.ComponentModel.Description("MSSQL 2019")]
        MSSQL_2019 = 15,
        [System.ComponentModel.Description("HANA")]
        HANA = 9,
    }

    public enum ScannerBarCodeEnum
    {
        [System.ComponentModel.Description("CylaLia")]
        CylaLia = 0,
        [System.ComponentModel.Description("Odette")]
        Odette = 1,
        [System.ComponentModel.Description("Custom")]
        Custom = 2,
    }
}
