/*
 * Runs label printing for a newly added document in the background, reached through one lazily
 * created shared PrinterTools instance.
 */
using System;
using System.Threading.Tasks;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.Printer;

namespace CylaLia.WebAPI.Tools
{
    internal class PrinterTools
    {
        private static PrinterTools _manager { get; set; }
        public static PrinterTools Manager
        {
            get
            {
                if (_manager == null)
                    _manager = new PrinterTools();
                return _manager;
            }
        }

        static NLog.Logger _log = NLog.LogManager.GetLogger("CylaLia WMS Server");
        public void PrintLabelsTask(WMSConnection connection, string documentType, string printerName, int docEntry)
        {
            // Printing runs on a thread-pool task and the caller returns at once without waiting;
            // any exception from building the Printer or printing is logged here instead of
            // reaching the caller.
            Task.Run(() =>
            {
                try
                {
                    Printer printer = new Printer(documentType, connection, printerName, false);
                    printer.PrintAfterAddDoc(docEntry);
                }
                catch (Exception e)
                {
                    _log.Error(e, e.Message);
                }
            });
        }
    }
}
