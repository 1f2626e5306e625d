using CylaLia.Tools.Documents;

namespace CylaLia.Tools.SemaphorManager
{
    /// A transaction whose postings the semaphore manager can run one at a time.
    public class SemaphorTransaction
    {
        public TransactionWMS Name { get; set; }
        public string Description { get; set; }
    }
}
