using System.Xml.Serialization;

namespace CylaLia.WebAPI.Model.UI.Workflows
{
    /// A screen flow sent to the terminal: its steps, read from a workflow XML file, bound to a BusinessItem.
    public class Workflow
    {
        /// 200 with the workflow as JSON (ResponseTools.GetWorkflowResponse).
        public System.Net.Http.HttpResponseMessage GetWorkflowResponse() => CylaLia.WebAPI.Tools.ResponseTools.GetWorkflowResponse(this);

        [XmlAttribute]
        public string Uid { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        public DataBinding DataBinding { get; set; } = new DataBinding();
        [XmlArrayItem("Step", typeof(Step)), XmlArrayItem("WebForm", typeof(CylaLia.WebAPI.Model.UI.Workflows.Steps.WebForm))]
        public Step[] Steps { get; set; } = new Step[0];
    }
}
