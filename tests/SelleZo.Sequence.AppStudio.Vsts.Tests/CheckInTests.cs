namespace SelleZo.Sequence.AppStudio.Vsts.Tests
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web.Script.Serialization;
    using Xunit;

    public class CheckInTests
    {
        private const string Root = "$/SequenceProject/Sequence";

        [Fact]
        public void ChecksInToAzureDevOps()
        {
            Dialog dialog = Dialog.Open(Site.OrderApproval).Post("ButtonAdd", "WorkflowItemIDTextBox", "1").Post("ButtonAdd", "WorkflowItemIDTextBox", "2");
            Site.Prepare(Site.OrderApproval);
            dialog = dialog.Post("HiddenButtonOkClick", "includeWfCheckBox", "on", "ScriptsGrid$ctl02$includeScriptsCheckBox", "on", "ExternalFilesGrid$ctl03$includeFilesCheckBox", "on");

            // If the alert does not match, Groups[1].Value is empty and int.Parse throws, so the
            // test fails before any other check.
            int changeset = int.Parse(Regex.Match(dialog.Alert, @"^Changeset #(\d+) was successfully created\.$").Groups[1].Value);
            string workflowPath = Root + "/Workflows/Sales/OrderApproval";
            // Assert.Subset takes the expected superset first, so this passes when every listed
            // path is among the changeset's items; these twelve plus eight unnamed items make the
            // twenty checked next.
            Assert.Subset(new HashSet<string>(ChangedItems(changeset)), new HashSet<string>
            {
                Root + "/Workflows", Root + "/End Point", Root + "/Data Incremental", Root + "/Data Overwrite", Root + "/Workflows/Sales", workflowPath,
                workflowPath + "/WorkflowPackage.zip", workflowPath + "/Documentation.html", workflowPath + "/Readme.md",
                Root + "/Views/Sales.dbo.vOpenOrders.sql", Root + "/ExternalResources/templates", Root + "/ExternalResources/templates/order-mail.html"
            });
            Assert.Equal(20, ChangedItems(changeset).Count());
            // The TFVC readme links by server path, with the space in Stored Procedures escaped as
            // %20 in the link but not in the label.
            Assert.Contains("- [Stored Procedures/Erp.erp.spSyncErp.sql]($/SequenceProject/Sequence/Stored%20Procedures/Erp.erp.spSyncErp.sql)", TfvcFile(workflowPath + "/Readme.md"));
            Assert.Contains("- [ExternalResources/templates/order-mail.html]", TfvcFile(workflowPath + "/Readme.md"));
            Assert.Equal(File.ReadAllText(Site.SiteFile("ExternalResources/templates/order-mail.html")), TfvcFile(Root + "/ExternalResources/templates/order-mail.html"));
            Assert.Equal(new[] { "Resolved", "Done" }, new[] { 1, 2 }.Select(id => WorkItem(id)["System.State"]));
            Assert.Contains("vstfs:///VersionControl/Changeset/" + changeset, File.ReadAllText(Site.StandInFile("workitems.json")));

            // Again, with the items now in TFVC (edited) and CloseWorkItemOnCheckIn false (the work item keeps its state).
            Site.Restart("CloseWorkItemOnCheckIn", "false");
            // The finally block restores the setting even when an assert below fails, so the site
            // ends this test as it started.
            try
            {
                dialog = Dialog.Open(Site.OrderApproval).Post("ButtonAdd", "WorkflowItemIDTextBox", "3");
                dialog = dialog.Post("HiddenButtonOkClick", "includeWfCheckBox", "on", "ScriptsGrid$ctl02$includeScriptsCheckBox", "on");
                int next = int.Parse(Regex.Match(dialog.Alert, @"^Changeset #(\d+) was successfully created\.$").Groups[1].Value);
                // Because this is an exact comparison of the sorted list, it also shows that the
                // folders added by the first check-in are not in this changeset, only the four
                // files.
                Assert.Equal(new[] { Root + "/Views/Sales.dbo.vOpenOrders.sql", workflowPath + "/Documentation.html", workflowPath + "/Readme.md", workflowPath + "/WorkflowPackage.zip" }, ChangedItems(next).OrderBy(p => p));
                Assert.Equal("Doing", WorkItem(3)["System.State"]);
                Assert.Contains("vstfs:///VersionControl/Changeset/" + next, File.ReadAllText(Site.StandInFile("workitems.json")));
            }
            finally
            {
                Site.Restart("CloseWorkItemOnCheckIn", "true");
            }
        }

        [Fact]
        public void CommitsToGitHub()
        {
            Dialog dialog = Dialog.Open(Site.OrderApproval).Post("ButtonAdd", "WorkflowItemIDTextBox", "1").Post("ButtonAdd", "WorkflowItemIDTextBox", "3");
            Site.Prepare(Site.OrderApproval);
            dialog = dialog.Post("HiddenButtonOkGitHubClick", "CommentTextBox", "Sync with the ERP", "includeWfCheckBox", "on", "ScriptsGrid$ctl05$includeScriptsCheckBox", "on", "ExternalFilesGrid$ctl02$includeFilesCheckBox", "on");

            Assert.Equal("GitHub changeset was successfully created.", dialog.Alert);
            // The message is the comment, a blank line, then one AB#id per added work item, the
            // form GitHub uses to link commits to Azure Boards items.
            Assert.Equal("Sync with the ERP\n\nAB#1 AB#3", Git("log", "-1", "--format=%B", "main"));
            Assert.Equal(
                new[] { "Sequence/ExternalResources/terms.txt", "Sequence/Stored Procedures/Erp.erp.spSyncErp.sql", "Sequence/Workflows/Sales/OrderApproval/Documentation.html", "Sequence/Workflows/Sales/OrderApproval/Readme.md", "Sequence/Workflows/Sales/OrderApproval/WorkflowPackage.zip" },
                Git("diff-tree", "--no-commit-id", "--name-only", "-r", "main").Split('\n'));
            Assert.Equal("CREATE PROCEDURE erp.spSyncErp AS SELECT 1", Git("show", "main:Sequence/Stored Procedures/Erp.erp.spSyncErp.sql"));
            // The readme links the view even though only the procedure's row was ticked, and it
            // uses a repository path starting at /Sequence instead of a TFVC path.
            Assert.Contains("- [Views/Sales.dbo.vOpenOrders.sql](/Sequence/Views/Sales.dbo.vOpenOrders.sql)", Git("show", "main:Sequence/Workflows/Sales/OrderApproval/Readme.md"));
        }

        private static IEnumerable<string> ChangedItems(int changeset)
        {
            // JavaScriptSerializer returns objects as Dictionary<string, object>, arrays as
            // object[] and small numbers as int, hence the casts; items is an object here but an
            // array in workitems.json.
            var items = (Dictionary<string, object>)Json(File.ReadAllText(Site.StandInFile("tfvc.json")))["items"];
            return items.Values.Cast<Dictionary<string, object>>().Where(i => (int)i["changesetVersion"] == changeset).Select(i => (string)i["path"]).ToList();
        }

        /// <summary>
        /// Substring(2) drops the $/ prefix, so $/SequenceProject/Sequence/Views/x.sql is read from
        /// tfvc/SequenceProject/Sequence/Views/x.sql.
        /// </summary>
        private static string TfvcFile(string path) => File.ReadAllText(Site.StandInFile("tfvc/" + path.Substring(2)));

        private static Dictionary<string, object> WorkItem(int id)
        {
            var items = (object[])Json(File.ReadAllText(Site.StandInFile("workitems.json")))["items"];
            return (Dictionary<string, object>)items.Cast<Dictionary<string, object>>().Single(i => (int)i["id"] == id)["fields"];
        }

        private static Dictionary<string, object> Json(string json) => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);

        private static string Git(params string[] arguments)
        {
            // Each argument is wrapped in double quotes, so one with a space, such as
            // main:Sequence/Stored Procedures/Erp.erp.spSyncErp.sql, stays a single argument; Trim
            // below removes git's trailing newline.
            var start = new ProcessStartInfo("git", "--git-dir=\"" + Site.StandInFile("github/sequence/workflows.git") + "\" " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process git = Process.Start(start))
            {
                return git.StandardOutput.ReadToEnd().Trim();
            }
        }
    }
}
