using System;
using System.Configuration;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;

namespace SOLRILIO.WEBAPI.HostService
{
    public class SOLRILIOWEBAPIHostService : ServiceBase
    {
        #region Private Variables

        private string m_BaseAddress = ConfigurationManager.AppSettings["BASEADDRESS"];
        private string m_BaseProtocol = ConfigurationManager.AppSettings["PROTOCOL"];

        private HttpSelfHostServer m_Server = null;
        private HttpSelfHostConfiguration m_Config = null;

        private static string m_CorsOrigin = ConfigurationManager.AppSettings["CORS_ORIGIN"];
        private static string m_CorsHeader = ConfigurationManager.AppSettings["CORS_HEADER"];
        private static string m_CorsMethod = ConfigurationManager.AppSettings["CORS_METHOD"];
        #endregion

        #region components
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        #endregion

        #region Public Constructor
        public SOLRILIOWEBAPIHostService()
        {
            this.InitializeComponent();

            // When PROTOCOL is absent the BASEADDRESS setting is ignored and the fixed local
            // fallback address is used.
            if (m_BaseProtocol != null)
            {
                // Matching is case-insensitive, so "https" and "Https" also select transport
                // security; any other value is used as the scheme unchanged.
                if (m_BaseProtocol.ToUpper().Equals("HTTPS"))
                {
                    // HTTPS needs the subclass below so the binding uses transport security; a
                    // plain configuration would listen without TLS.
                    m_Config = new MyHttpsSelfHostConfiguration(m_BaseProtocol + "://" + m_BaseAddress);
                }
                else
                {
                    m_Config = new HttpSelfHostConfiguration(m_BaseProtocol + "://" + m_BaseAddress);
                }
            }
            else
            {
                m_Config = new HttpSelfHostConfiguration("http://localhost:9000");
            }

            // One PIN pad answers one job at a time and the helper refuses a second one at once,
            // so two receive slots serve a waiting job and a request beside it. Mono's self-host
            // holds a pool thread for each slot (by default 100 a CPU) and adds pool threads only
            // a few a second, so more slots keep every other work item waiting after a start.
            m_Config.MaxConcurrentRequests = 2;

            // The three CORS settings are read once per process because the fields are static;
            // changing them needs a service restart.
            EnableCorsAttribute objCorsAttribute = new EnableCorsAttribute(m_CorsOrigin, m_CorsHeader, m_CorsMethod);

            m_Config.EnableCors(objCorsAttribute);

            // Routes include the action name, so a request path reads api/{controller}/{action}
            // with an optional id.
            m_Config.Routes.MapHttpRoute("API Default", "api/{controller}/{action}/{id}", new { id = RouteParameter.Optional });
        }
        #endregion

        #region Private Event Methods
        protected override void OnStart(string[] args)
        {
            try
            {
                // Logs the configured address even when the fallback address is the one actually
                // used.
                EventLog.WriteEntry(" ** Base Addess:" + m_BaseProtocol + "://" + m_BaseAddress);
                m_Server = new HttpSelfHostServer(m_Config);
                // A failure to bind the address is logged below and fails the start.
                try
                {
                    m_Server.OpenAsync().GetAwaiter().GetResult();
                }
                catch (NullReferenceException ex) when (ex.StackTrace.Contains("HttpSelfHostServer.BeginAcceptChannel"))
                {
                    // Mono's self-host faults the open with this once the listener is open, when its
                    // first accept completes before BeginAcceptChannel returns; the listener goes on
                    // accepting through its callback, so the start goes on.
                }
                EventLog.WriteEntry("Service Started At:" + m_BaseProtocol + "://" + m_BaseAddress, System.Diagnostics.EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Error:" + ex.Message, System.Diagnostics.EventLogEntryType.Error);
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                // Null when start never got as far as creating the server.
                if (m_Server != null)
                {
                    m_Server.CloseAsync().Wait();
                    m_Server.Dispose();
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Error:" + ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region InitializeComponent
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "TelsaLio MagneFlex Powder (PinPad)";
        }
        #endregion

    }

    internal class MyHttpsSelfHostConfiguration : HttpSelfHostConfiguration
    {
        public MyHttpsSelfHostConfiguration(string baseAddress)
            : base(baseAddress)
        {
        }

        public MyHttpsSelfHostConfiguration(Uri baseAddress)
            : base(baseAddress)
        {
        }

        protected override BindingParameterCollection OnConfigureBinding(HttpBinding httpBinding)
        {
            // Transport mode makes the listener require TLS on the configured address.
            httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
            return base.OnConfigureBinding(httpBinding);
        }
    }
}
