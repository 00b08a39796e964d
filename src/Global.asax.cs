/*
 * Runs once per application domain to record the host name and first IPv4 address, find scenario
 * types in Scenario*.dll assemblies, and build a version string that lists them. The static
 * constructor fills Runnables and Globals before any event handler runs. The Tester service later
 * looks scenarios up in Runnables by simple type name. Application_Error logs failed requests with
 * this server's address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using Common;
using log4net;
using log4net.Config;
using ServiceUtilities;

namespace Service
{
    public class Global : HttpApplication
    {
        /// <summary>
        /// Keyed by the type's simple Name, so two assemblies defining the same class name make
        /// Dictionary.Add throw; the outer catch then logs and skips every file not yet scanned.
        /// </summary>
        public static readonly Dictionary<string, Type> Runnables = new Dictionary<string, Type>();

        private static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static Global()
        {
            ServicePointManager.DefaultConnectionLimit = 10000;

            XmlConfigurator.Configure();

            try
            {
                Globals.ServerName = Dns.GetHostName();
                // Kept when the host resolves to no IPv4 address.
                Globals.ServerIp = "127.0.0.1";
                foreach (IPAddress hostAddress in Dns.GetHostAddresses(Globals.ServerName))
                {
                    if (hostAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        Globals.ServerIp = hostAddress.ToString();
                        // Only the first IPv4 address is used; IPv6 entries are skipped.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Could not resolve server name or IP", e);
                Globals.ServerName = Globals.ServerIp = "<?>";
            }

            var strBuilder = new StringBuilder(FirstPart(Assembly.GetExecutingAssembly().FullName));

            try
            {
                //find types that implement IRunnable
                var dllFiles = Directory.GetFiles("/var/www/html/bin", "Scenario*.dll");

                foreach (var dllFile in dllFiles)
                {
                    log.InfoFormat("Searching {0} for Scenarios...", dllFile);

                    Assembly scenariosAssembly = Assembly.LoadFrom(dllFile);

                    // Accepts classes implementing IRunnable that have a public parameterless
                    // constructor, because Tester creates them with Activator.CreateInstance and
                    // no arguments.
                    foreach (Type type in scenariosAssembly.GetTypes().Where(t => t.GetInterfaces().Contains(typeof(IRunnable)) && t.IsClass && t.GetConstructor(Type.EmptyTypes) != null))
                    {
                        Runnables.Add(type.Name, type);
                        strBuilder.AppendFormat(Environment.NewLine + "-> {0}", FirstPart(type.AssemblyQualifiedName));
                    }
                }

                // An empty result is only logged; every Run will then report its scenario as
                // unknown.
                if (Runnables.Count == 0)
                    log.Error("No Runnables found");
            }
            catch (Exception e)
            {
                log.Error("Cannot enumerate IRunnables", e);
            }

            Globals.VersionData = strBuilder.ToString();

            // When the setting is true, every remote server certificate is accepted for
            // ServicePointManager connections in this process.
            if (SettingsHelper.GetBoolean("SSL.certificate.check.disable", false))
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
        }

        protected void Application_Start(object sender, EventArgs e)
        {
            log.InfoFormat("App Started on {0} ({1})", Globals.ServerName, Globals.ServerIp);
            ServicePointManager.DefaultConnectionLimit = 10000;
            Globals.ApplicationBasePath = HttpRuntime.AppDomainAppPath;
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_EndRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {
            log.Error(string.Format("{0} ({1}) Application Error -> URL={2}", Dns.GetHostName(), Globals.ServerIp, Request.RawUrl),
                Server.GetLastError());
        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }

        static string FirstPart(string s)
        {
            return s.Substring(0, s.IndexOf(", Culture=", StringComparison.Ordinal));
        }
    }
}
