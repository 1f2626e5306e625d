// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the child rows of a user-defined object record.
namespace SAPbobsCOM
{
    public class GeneralDataCollection : ItemList<GeneralData>
    {
    }
}
