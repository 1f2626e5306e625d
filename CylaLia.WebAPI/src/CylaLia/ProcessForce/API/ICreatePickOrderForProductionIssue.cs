namespace CylaLia.ProcessForce.API
{
    /// Makes a pick order of the materials of manufacturing orders (DoAction(out) a new one, DoAction(ref IPickOrder) onto a given one).
    public interface ICreatePickOrderForProductionIssue : Core.IPFAction
    {
        OutputType Return_type { get; set; }
        void AddMORDocEntry(int docEntry);
        void DoAction(ref IPickOrder pickOrder);
    }
}
