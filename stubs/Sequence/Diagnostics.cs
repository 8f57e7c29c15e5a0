// Stand-in for the Sequence platform's diagnostics (SelleZo.Sequence.Diagnostics): not the product, a plain stand-in
// written from the extension's calls. The event log is the file App_Data/EventLog.log of the site.
namespace SelleZo.Sequence.Diagnostics
{
    using System;
    using System.IO;

    public static class DiagnosticUtility
    {
        public static EventLog EventLog { get; } = new EventLog();
    }

    public class EventLog
    {
        private readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "EventLog.log");

        public void LogError(string message, Exception exception = null)
        {
            Write("Error", exception == null ? message : message + Environment.NewLine + exception);
        }

        public void LogWarning(string message)
        {
            Write("Warning", message);
        }

        public void LogInformation(string message)
        {
            Write("Information", message);
        }

        private void Write(string level, string message)
        {
            lock (this)
            {
                File.AppendAllText(path, DateTime.Now.ToString("s") + " " + level + ": " + message + Environment.NewLine);
            }
        }
    }
}
