namespace CylaLia.ProcessForce.API.Core
{
    /// The lines of an add-on document: a cursor whose properties are those of the current line.
    public interface IUDOChildBean
    {
        int Count { get; }
        int U_LineNum { get; }
        void SetCurrentLine(int index);
        void Add();
        void DelRowAtPos(int index);
        void RemoveAt(int index);
    }
}
