// Stand-in for the label printing server's web API client (CTLabel, not to be had): posts a print request as JSON to the server's address.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using CylaLia.LabelPrinting.WebApiData;
using Newtonsoft.Json;

namespace CylaLia.LabelPrinting.WebApiClient
{
    public class PrintingClient
    {
        private readonly Uri address;

        public PrintingClient(string address) { this.address = new Uri(address); }

        /// Sends one print request (POST api/LabelPrint/InsertARequest); throws when the server does not accept it.
        public void InsertARequest(string companyDatabase, string printer, string transactionType, string requester, int empId, int userSign, string documentType, int documentKey,
            int documentSubKey, string cardCode, string distNumber, string header, string itemCode, double quantity, string uoM, double weight, string comment, string status,
            List<DictionaryKeyValue> parameters = null)
        {
            var request = new
            {
                CompanyDatabase = companyDatabase, Printer = printer, TransactionType = transactionType, Requester = requester, EmpID = empId, UserSign = userSign,
                DocumentType = documentType, DocumentKey = documentKey, DocumentSubKey = documentSubKey, CardCode = cardCode, DistNumber = distNumber, Header = header,
                ItemCode = itemCode, Quantity = quantity, UoM = uoM, Weight = weight, Comment = comment, Status = status, Parameters = parameters ?? new List<DictionaryKeyValue>()
            };
            using (var client = new HttpClient { BaseAddress = address })
                client.PostAsync("api/LabelPrint/InsertARequest", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }
    }
}
