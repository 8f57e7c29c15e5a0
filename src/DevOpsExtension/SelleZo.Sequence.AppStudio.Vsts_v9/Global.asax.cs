using System;
using System.Diagnostics;

namespace SelleZo.Sequence.AppStudio.Vsts_v9
{
    public class Global
    {
        private Bootstrapper bootstrapper;

        protected void Application_Start(object sender, EventArgs e)
        {
            try
            {
                this.bootstrapper = Bootstrapper.Start();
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
                this.bootstrapper?.Shutdown();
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
                EventLog eventLog = new EventLog { Source = ".NET Runtime", Log = "Application" };
                eventLog.WriteEntry(message, EventLogEntryType.Error);
            }
        }
    }
}
