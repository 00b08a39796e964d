/*
 * Process-wide static state: four settable strings describing the server, version and base path,
 * plus a ReInitialise event that NotifyReInitialise raises with a null sender and empty arguments.
 */
using System;

namespace Common
{
    public static class Globals
    {
        /// <summary>
        /// Raised by NotifyReInitialise: scenarios subscribe to it to re-initialise.
        /// </summary>
        public static event EventHandler ReInitialise;

        public static string ServerName { get; set; }

        public static string ServerIp { get; set; }

        public static string VersionData { get; set; }

        public static string ApplicationBasePath { get; set; }

        public static void NotifyReInitialise()
        {
            // Copying the delegate first means an unsubscribe on another thread, between the null
            // check and the call, cannot leave a null to invoke.
            var handler = ReInitialise;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }
    }
}
