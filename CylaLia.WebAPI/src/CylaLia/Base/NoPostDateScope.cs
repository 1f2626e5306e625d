using CylaLia.Connection;

namespace CylaLia.Base
{
    /// One unit of saving on the company database: opens a transaction when none is open and commits it when the scope ends (what
    /// failed inside is rolled back by the saving code itself).
    public class NoPostDateScope : System.IDisposable
    {
        private readonly WMSConnection connection;
        private readonly bool owner;

        public NoPostDateScope(WMSConnection connection)
        {
            this.connection = connection;
            owner = !connection.InTransaction;
            if (owner) connection.StartTransaction();
        }

        public void Dispose()
        {
            if (owner && connection.InTransaction) connection.EndTransaction(SAPbobsCOM.BoWfTransOpt.wf_Commit);
        }
    }
}
