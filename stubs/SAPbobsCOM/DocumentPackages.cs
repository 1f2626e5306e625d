// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the packages of a document (table ***7).
namespace SAPbobsCOM
{
    public class DocumentPackages : Lines
    {
        public int Number { get => G<int>("PackageNum"); set => S(value, "PackageNum"); }
        public string Type { get => G<string>("PackageTyp"); set => S(value, "PackageTyp"); }
        public DocumentPackageItems Items => Kid<DocumentPackageItems>();
    }
}
