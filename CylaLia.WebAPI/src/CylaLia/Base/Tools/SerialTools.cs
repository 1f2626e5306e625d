using System;
using System.Net.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Tools.Documents;

namespace CylaLia.Base.Tools
{
    public static class SerialTools
    {
        /// The SQL value of the serial quantity allocated to other documents, for the queries of the transaction: the ERP keeps
        /// no serial allocations apart from the documents here, so none.
        public static string GetAllocValueSQL(TransactionWMS transactionWMS, WMSConnection conn) => "0";

        public static string GetAllocValueSQL(WMSConnection conn) => GetAllocValueSQL(TransactionWMS.None, conn);

        /// Serial numbers from the generator the modules register (IGenerator).
        public class Generator
        {
            public static Generator Manager { get; } = new Generator();

            /// Creates noOfCreate new serial numbers on the line to add (items' second item, quantity 1 each), each added to the document
            /// through the screen's item workflow; a refused one stops with its message.
            public void GenerateSerialNumberAutoCreation(WMSConnection conn, object lockObject, BusinessItemPlaceholder items, bool ignoreQuestion,
                Func<BusinessItemPlaceholder, bool, string, HttpResponseMessage> processItemWorkflow, string itemCode, int noOfCreate, string classification, string printerName = "")
            {
                var generator = OpenNETCF.IoC.RootWorkItem.Services.Get<IGenerator>() ?? throw new InvalidOperationException("No serial number generator is registered.");
                var line = items.BusinessItems[1];
                for (int i = 0; i < noOfCreate; i++)
                {
                    lock (lockObject ?? this)
                    {
                        generator.Connection = conn;
                        line["DistNumber"] = generator.GenerateSerialNumber(itemCode, classification);
                    }
                    line["Quantity"] = 1d;
                    BatchTools.Generator.Process(processItemWorkflow(items, ignoreQuestion, printerName));
                }
            }
        }
    }
}
