// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the files of an attachment entry (ATC1).
namespace SAPbobsCOM
{
    public class Attachments2_Lines : Lines
    {
        public string SourcePath { get => G<string>("srcPath"); set => S(value, "srcPath"); }
        public string FileName { get => G<string>(); set => S(value); }
        public string FileExtension { get => G<string>("FileExt"); set => S(value, "FileExt"); }
        public BoYesNoEnum Override { get => G<BoYesNoEnum>(); set => S(value); }
    }
}
