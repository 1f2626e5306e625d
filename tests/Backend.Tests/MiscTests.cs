using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>A3 menu tree, A5 client log upload, A58 scales, A59 attachment upload, A60 values/test/purchase orders.</summary>
    public class MiscTests
    {
        private static MultipartFormDataContent File(string name, string text, string hardwareKey = null)
        {
            var form = new MultipartFormDataContent();
            if (hardwareKey != null) form.Add(new StringContent(hardwareKey), "hardwareKey");
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", name);
            return form;
        }

        [Fact]
        public void ClientLogIsSavedUnderItsTerminalAndAPathOutsideIsRefused()
        {
            var client = ServiceHost.Client();
            Assert.Equal(HttpStatusCode.OK, client.PutAsync("api/LogMessage", new StringContent("bench 12 ms")).Result.StatusCode);
            var saved = client.PostAsync("api/log/savelog", File("term.log", "client log A5", "HW-A5")).Result;
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            var message = saved.Content.ReadAsStringAsync().Result;
            Assert.StartsWith("File saved '", message);
            Assert.Contains("HW-A5", message);
            Assert.Equal("client log A5", System.IO.File.ReadAllText(message.Substring(12, message.Length - 13)));
            Assert.Equal("", client.PostAsync("api/log/savelog", File("x.log", "x", "..")).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void MenuTreeBuildsTheAddNewItemWorkflowFromItsFiles()
        {
            var client = ServiceHost.Client(ServiceHost.Register());
            var workflows = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(10, 10, ""), "MenuTree");
            var objects = Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "MenuTree");
            Directory.CreateDirectory(workflows);
            Directory.CreateDirectory(objects);
            System.IO.File.WriteAllText(Path.Combine(workflows, "addnewitem.xml"), "<Workflow Uid=\"A3-ADD\" Name=\"Add new item\"><Steps><Step Name=\"Item\" Uid=\"s1\" /></Steps></Workflow>");
            System.IO.File.WriteAllText(Path.Combine(objects, "BOAddNewItem.xml"), "<BusinessObject Id=\"AddNewItem\"><Header><PropertyInfo Name=\"ItemCode\" DataType=\"String\"><DefaultValue xmlns:q1=\"http://www.w3.org/2001/XMLSchema\" p2:type=\"q1:string\" xmlns:p2=\"http://www.w3.org/2001/XMLSchema-instance\">A3-ITEM</DefaultValue></PropertyInfo></Header></BusinessObject>");

            var workflow = JObject.Parse(client.PutAsync("api/menutree/AddNewItem", new StringContent("{}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("A3-ADD", (string)workflow["Uid"]);
            Assert.Equal("A3-ITEM", (string)workflow["DataBinding"]["Object"]["Header"][0]["Value"]);
            var other = client.PutAsync("api/menutree/other", new StringContent("{}", Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.OK, other.StatusCode);
            Assert.True(other.Content == null || other.Content.ReadAsStringAsync().Result == "");
        }

        [Fact]
        public void ScalesSetTheWeighedQuantity()
        {
            var response = ServiceHost.Client(ServiceHost.Register()).PutAsync("api/scales/setweight?value=12.5",
                new StringContent("{\"Header\":[{\"Name\":\"ItemCode\",\"Value\":\"A58\"}]}", Encoding.UTF8, "application/json")).Result;
            Assert.Contains("{\"Name\":\"Quantity\",\"Value\":12.5", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void AttachmentIsStoredInTheTempFolderAndNonMultipartIsRefused()
        {
            var client = ServiceHost.Client(ServiceHost.Register());
            var path = (string)JToken.Parse(client.PostAsync("api/attachments/loafile", File("a59.txt", "attachment A59")).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "a59.txt"), path);
            Assert.Equal("attachment A59", System.IO.File.ReadAllText(path));
            var refused = client.PostAsync("api/attachments/loafile", new StringContent("plain")).Result;
            Assert.Equal(HttpStatusCode.NotAcceptable, refused.StatusCode);
        }

        [Fact]
        public void TestCalvezoAndPurchaseOrdersAnswer()
        {
            Assert.Equal("\"OK\"", ServiceHost.Client().GetAsync("api/Test").Result.Content.ReadAsStringAsync().Result);
            var client = ServiceHost.Client(ServiceHost.Register());
            Assert.Equal("test1", client.GetAsync("api/calvezo1").Result.Content.ReadAsStringAsync().Result);
            var orders = JArray.Parse(client.GetAsync("api/purchaseorders/details?orderId=1").Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(4, orders.Count);
        }
    }
}
