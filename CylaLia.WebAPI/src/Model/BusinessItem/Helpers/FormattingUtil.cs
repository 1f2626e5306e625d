using System;
using System.Globalization;
using System.Threading;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Model.BusinessItem.Helpers
{
    /// A scope in which the values of a form are written culture-neutral (invariant culture) when asked, as SQL needs them.
    public sealed class FormattingUtil : IDisposable
    {
        private readonly CultureInfo previous = Thread.CurrentThread.CurrentCulture;

        public FormattingUtil(WMSConnection connection, Formatting formatting, bool invariant)
        {
            Connection = connection;
            Formatting = formatting;
            if (invariant) Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public WMSConnection Connection { get; }
        public Formatting Formatting { get; }

        public void Dispose() => Thread.CurrentThread.CurrentCulture = previous;
    }
}
