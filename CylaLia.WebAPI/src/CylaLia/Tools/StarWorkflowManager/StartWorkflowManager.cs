/*
 * Swaps the start screen's form descriptions for customised ones read from XML, choosing a user's
 * own file before the shared one.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CylaLia.Base.Tools.Workflows;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.UI.ApplicationDescription;

namespace CylaLia.Tools.StarWorkflowManager
{
    /// The start screen's customised forms: Workflows/Customization/Start_{user}.xml, else Start.xml there, replaces the forms of the same Uid.
    public class StartWorkflowManager
    {
        public static StartWorkflowManager Manager { get; } = new StartWorkflowManager();

        public FormDescription[] CustomizationFormDescriptions(WMSConnection conn, FormDescription[] forms, string userName)
        {
            // The user name goes into the file name as is: "jan" looks for Start_jan.xml.
            var file = Path.Combine(WorkflowTools.CustomizationFolder, "Start_" + userName + ".xml");
            if (!File.Exists(file)) file = Path.Combine(WorkflowTools.CustomizationFolder, "Start.xml");
            // Without either file the same input array comes back.
            if (!File.Exists(file)) return forms;
            CT_Application custom;
            // The file is read and deserialised on every call.
            using (var reader = File.OpenRead(file)) custom = (CT_Application)new XmlSerializer(typeof(CT_Application)).Deserialize(reader);
            // Only input forms are kept, in input order; custom forms matching no Uid are ignored.
            return forms.Select(f => custom.Forms.FirstOrDefault(c => string.Equals(c.Uid, f.Uid, StringComparison.InvariantCultureIgnoreCase)) ?? f).ToArray();
        }
    }
}
