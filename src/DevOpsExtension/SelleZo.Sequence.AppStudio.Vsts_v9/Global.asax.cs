/*
 * Ties the host's lifetime to the ASP.NET application: Application_Start starts a Bootstrapper and
 * keeps it in a static field, and Application_End shuts it down. Failures in either are written to
 * the Windows Application event log and then rethrown.
 */
using System;
using System.Diagnostics;

namespace SelleZo.Sequence.AppStudio.Vsts_v9
{
    public class Global : System.Web.HttpApplication
    {
        private static Bootstrapper bootstrapper;

        protected void Application_Start(object sender, EventArgs e)
        {
            try
            {
                bootstrapper = Bootstrapper.Start();
            }
            catch (Exception exception)
            {
                EventLogHelper.LogError(exception.ToString());
                throw;
            }
        }

        protected void Application_End(object sender, EventArgs e)
        {
            try
            {
                // The null-conditional call skips shutdown when no bootstrapper was assigned, as
                // when Bootstrapper.Start threw.
                bootstrapper?.Shutdown();
            }
            catch (Exception exception)
            {
                EventLogHelper.LogError(exception.ToString());
                throw;
            }
        }

        private static class EventLogHelper
        {
            internal static void LogError(string message)
            {
                // Entries go to the Application log under the ".NET Runtime" source name.
                EventLog eventLog = new EventLog { Source = ".NET Runtime", Log = "Application" };
                eventLog.WriteEntry(message, EventLogEntryType.Error);
            }
        }
    }
}
