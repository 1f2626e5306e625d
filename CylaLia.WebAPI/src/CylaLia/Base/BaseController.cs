using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Web.Http;
using System.Xml.Serialization;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using NLog;
using OpenNETCF.IoC;

namespace CylaLia.Base
{
    /// The base of the WMS controllers: the caller's connection (by its "token" header), session, translator, custom configuration and barcode decoder.
    public abstract class BaseController : ApiController
    {
        private static readonly ConditionalWeakTable<string, object> locks = new ConditionalWeakTable<string, object>();
        private static readonly object anonymousLock = new object();
        private WMSConnection connection;

        protected BaseController() : this(true) { }

        protected BaseController(bool requiresConnection) { RequiresConnection = requiresConnection; }

        /// Whether the actions need a logged-in connection (Connection answers 401 without one).
        public bool RequiresConnection { get; }

        public Logger Log { get; } = LogManager.GetLogger("CylaLia WMS Server");
        public Logger Logger => Log;

        public WMSConnection Connection => connection ?? (connection = Request.GetWMSConnection(RequiresConnection));

        public WMSSession Session
        {
            get
            {
                var conn = Connection;
                if (conn == null) return null;
                var token = Request.GetHeader("token");
                var manager = RootWorkItem.Items.Get<SessionManager>("SessionManager_" + conn.ServerName + "_" + conn.DatabaseName);
                return manager == null ? null : manager.Get(token) ?? manager.CreateSession(token);
            }
        }

        /// The translator of the user's language, kept in the session.
        public Translator Translator
        {
            get
            {
                var session = Session;
                var translator = session?.Get<Translator>("Translator");
                if (translator == null)
                {
                    translator = Connection.Translator();
                    session?.Set("Translator", translator);
                }
                return translator;
            }
        }

        public ICustomConfigReaderDB CustomConfiguration => CustomConfigurationManager.GetReader(Connection);

        /// The terminal's barcode decoder, set up at login.
        public BarcodeDecoder Decoder => Session?.Get<BarcodeDecoder>("BarcodeDecoder");

        /// The lock that serialises the requests of one terminal (by token).
        public static object LockObject(HttpRequestMessage request)
        {
            var token = request.GetHeader("token");
            if (token == null) return anonymousLock;
            lock (locks) return locks.GetValue(string.Intern(token), t => new object());
        }

        public WMSConnection conn => Connection;

        public bool IsHana => Connection.IsHana;

        /// Reads the business object definition file, with the given header defaults (added when the file lacks them); id names the action.
        public BusinessObject GetBusinessObject(string path, Dictionary<string, object> headerDefaults = null, string id = null)
        {
            BusinessObject bo;
            using (var reader = File.OpenRead(path))
                bo = (BusinessObject)new XmlSerializer(typeof(BusinessObject)).Deserialize(reader);
            if (id != null) bo.Id = id;
            foreach (var pair in headerDefaults ?? new Dictionary<string, object>())
            {
                var property = bo.Header.FirstOrDefault(p => string.Equals(p.Name, pair.Key, StringComparison.InvariantCultureIgnoreCase));
                if (property == null) bo.Header.Add(property = new PropertyInfo { Name = pair.Key });
                property.DefaultValue = pair.Value;
            }
            return bo;
        }

        /// Reads the workflow file (a relative path is under the Workflows folder) and binds it to the business item.
        public Workflow GetWorkflow(string path, BusinessItem bi)
        {
            Workflow workflow;
            using (var reader = File.OpenRead(Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(), path)))
                workflow = (Workflow)new XmlSerializer(typeof(Workflow)).Deserialize(reader);
            workflow.DataBinding.Object = bi ?? new BusinessItem();
            return workflow;
        }
    }
}
