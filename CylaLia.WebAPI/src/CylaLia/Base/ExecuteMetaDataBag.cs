using System;
using CylaLia.Connection;

namespace CylaLia.Base
{
    /// A piece of work on the ERP company and the connection session it runs for (see InventoryTransfersController.Execute).
    public class ExecuteMetaDataBag<T>
    {
        public Func<SAPbobsCOM.Company, T> Function { get; private set; }
        public WMSConnection Session { get; private set; }

        public static ExecuteMetaDataBag<T> Create(Func<SAPbobsCOM.Company, T> function, WMSConnection session) =>
            new ExecuteMetaDataBag<T> { Function = function, Session = session };
    }
}
