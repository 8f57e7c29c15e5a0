/*
 * Holds the helpers every test uses against the running site: paths into its folders, readers for
 * its event log and data file, raw HTTP calls, and Dialog, which replays the page's form like a
 * browser. Restart changes state the whole site shares, copying the sample data back and rewriting
 * Web.config, so the assembly attribute turns off parallel test runs. A Dialog never changes: Post
 * builds a new one from the response and keeps the page path.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SelleZo.Sequence.AppStudio.Vsts.Tests
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using Xunit;

    /// <summary>The site that ./run.sh test started, and the state of its stand-ins.</summary>
    internal static class Site
    {
        public const string Url = "http://127.0.0.1:8090/";
        public static readonly Guid OrderApproval = new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301");
        public static readonly Guid InvoiceArchive = new Guid("7c9e6679-7425-40de-944b-e07fc1f90ae7");
        /// <summary>
        /// The run folder is resolved five levels above the test output directory, and every site
        /// path below is built from it.
        /// </summary>
        public static readonly string Run = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../run"));
        private static readonly string SampleData = Path.Combine(Run, "../stubs/Sequence/Site/App_Data/Sequence.xml");

        public static string SiteFile(string path) => Path.Combine(Run, "site", path);

        public static string StandInFile(string path) => Path.Combine(Run, "standin", path);

        /// <summary>
        /// The file is read again on each access, so callers see entries written since their last
        /// read.
        /// </summary>
        public static string EventLog => File.ReadAllText(SiteFile("App_Data/EventLog.log"));

        public static XDocument SequenceData => XDocument.Load(SiteFile("App_Data/Sequence.xml"));

        public static string Send(string path, string contentType, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                // A null body makes a GET. Otherwise the body is posted with the given content
                // type.
                return body == null ? client.DownloadString(Url + path) : client.UploadString(Url + path, body);
            }
        }

        /// <summary>Sets an appSetting (a null value leaves it out) and puts the sample data back; ASP.NET restarts the application on the change.</summary>
        public static void Restart(string key, string value)
        {
            // This count of start entries from before the change is what the wait loop compares
            // against.
            int starts = Regex.Matches(EventLog, "runtime started").Count;
            // Copying the sample data back first means every restart also resets the workflows and
            // check-outs a previous test changed.
            File.Copy(SampleData, SiteFile("App_Data/Sequence.xml"), true);
            XDocument config = XDocument.Load(SiteFile("Web.config"));
            // Removing any existing entry keeps the key at most once. SingleOrDefault throws if it
            // already appears more than once.
            config.Descendants("add").SingleOrDefault(a => (string)a.Attribute("key") == key)?.Remove();
            if (value != null)
            {
                config.Descendants("appSettings").Single().Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }

            config.Save(SiteFile("Web.config"));
            // Polls once a second for up to 120 tries until a new start entry appears. Each
            // request wakes the application, and WebExceptions during the restart are ignored. If
            // no start appears in time, the method returns without failing.
            for (int i = 0; i < 120 && Regex.Matches(EventLog, "runtime started").Count == starts; i++)
            {
                Thread.Sleep(1000);
                try
                {
                    Send("VstsPage.aspx?WorkflowId=" + OrderApproval, null, null);
                }
                catch (WebException)
                {
                }
            }
        }

        public static void Prepare(Guid workflowId)
        {
            // The JSON body is built by hand. A failing call surfaces as a WebException from Send,
            // which PrepareTests expects.
            Send("PrepareWorkflowForVsts.asmx/PrepareWorkflowForUploadToVsts", "application/json; charset=utf-8", "{\"workflowId\":\"" + workflowId + "\"}");
        }
    }

    /// <summary>The check-in dialog as a browser has it: its form, posted back with the button pressed.</summary>
    internal class Dialog
    {
        private readonly string path;

        private Dialog(string path, string html)
        {
            this.path = path;
            Html = html;
        }

        public string Html { get; }

        public static Dialog Open(Guid workflowId)
        {
            string path = "VstsPage.aspx?WorkflowId=" + workflowId;
            return new Dialog(path, Site.Send(path, null, null));
        }

        public string Value(string name) => Attribute(Input(name), "value");

        public bool IsChecked(string name) => Input(name).Contains("checked=\"checked\"");

        public bool IsDisabled(string name) => Input(name).Contains("disabled=\"disabled\"");

        /// <summary>
        /// Gives the text of the first alert call in the page, not unescaped, or an empty string
        /// when there is none.
        /// </summary>
        public string Alert => Regex.Match(Html, @"alert\('(.*?)'\)").Groups[1].Value;

        /// <summary>Posts the form with the given fields set ("name", "value", ...; a null value clears a check box) and the button, if any, pressed.</summary>
        public Dialog Post(string button, params string[] fields)
        {
            // Starts from what a browser would submit: enabled hidden and text inputs with their
            // values, and ticked check boxes only, each as "on".
            var form = new NameValueCollection();
            foreach (Match input in Regex.Matches(Html, "<input [^>]*>"))
            {
                string type = Attribute(input.Value, "type"), name = Attribute(input.Value, "name");
                if (!input.Value.Contains("disabled=") && (type == "hidden" || type == "text" || (type == "checkbox" && input.Value.Contains("checked="))))
                {
                    form[name] = type == "checkbox" ? "on" : Attribute(input.Value, "value") ?? "";
                }
            }
            // The deploy method is not an input tag, so the scan above misses it and its value is
            // set directly.
            form["ddlDeployMethod"] = "Standard";
            // Fields come in name/value pairs. An odd count makes fields[i + 1] throw.
            for (int i = 0; i < fields.Length; i += 2)
            {
                form.Remove(fields[i]);
                if (fields[i + 1] != null)
                {
                    form[fields[i]] = fields[i + 1];
                }
            }
            if (button != null)
            {
                // The pressed button is sent with its value, as a submit input is. It is looked up
                // in the current Html.
                form[button] = Attribute(Input(button), "value");
            }
            using (var client = new WebClient())
            {
                return new Dialog(path, Encoding.UTF8.GetString(client.UploadValues(Site.Url + path, form)));
            }
        }

        /// <summary>
        /// Returns the first input tag with exactly that name, or an empty string, for which
        /// IsChecked and IsDisabled give false.
        /// </summary>
        private string Input(string name) => Regex.Match(Html, "<input [^>]*name=\"" + Regex.Escape(name) + "\"[^>]*>").Value;

        private static string Attribute(string tag, string name)
        {
            // The leading space stops, for example, "name" from matching inside "data-name".
            // Values are HTML-decoded, and a missing attribute gives null.
            Match match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }
    }
}
