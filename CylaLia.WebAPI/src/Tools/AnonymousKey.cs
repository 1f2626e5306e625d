using System;

namespace CylaLia.WebAPI.Tools
{
    /// A two-part key that groups by value (e.g. item code and batch number).
    public class AnonymousKey<T1, T2> : Tuple<T1, T2>
    {
        public AnonymousKey(T1 first, T2 second) : base(first, second) { }
    }
}
