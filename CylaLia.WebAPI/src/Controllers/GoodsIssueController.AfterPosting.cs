using System;
using CylaLia.Base.Tools.Http;
using CylaLia.Base.Serialization.Extensions;
using CylaLia.Base.ServiceLayer;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController
    {
        /// Who called: the terminal's address and WMS user.
        private string GetCallerString() => RequestTools.GetAddressIPv4(Request) + " " + RequestTools.GetUserNameWMS(Request);

        /// Prints the goods issue that Post added (the company's new object) on the printer given, as the label server's settings have it.
        private void SetPrinterName(string printerName)
        {
            try
            {
                new Printer("GoodsIssue", Connection, printerName, false).PrintAfterAddDoc(int.Parse(Connection.Company.GetNewObjectKey()));
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
            }
        }

        /// Posts the serial numbers of the goods issue that Post added (the company's new object) to the serialization add-on.
        private void fitnesse_serialize()
        {
            var conn = Connection;
            int.TryParse(conn.Company.GetNewObjectKey(), out var docEntry);
            var lines = conn.ExecuteList("SELECT \"ItemCode\", \"WhsCode\", \"IntrSerial\" AS \"SerialNumber\" FROM \"SRI1\" WHERE \"BaseType\" = 60 AND \"DocEntry\" = @p0", Args(docEntry), out int count);
            var userId = conn.Company.UserSignature;
            SerializationExtensions.Manager.PostSerializationData(ServiceLayerConnection.GetSericeLayerConnection(conn, Session), new BusinessItem(), lines, docEntry,
                ((int)BaseLayer.DI.BoObjectTypes.oInventoryGenExit).ToString(), userId);
        }
    }
}
