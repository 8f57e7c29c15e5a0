/*
 * Drives the check-in page end to end through Dialog. Each test opens a workflow's page, posts the
 * form back with a button and fields set, and checks the returned HTML, the alert text or whether
 * inputs are disabled. The tests share the running site's state, so the one that changes the PAT
 * restores it in a finally block.
 */
namespace SelleZo.Sequence.AppStudio.Vsts.Tests
{
    using System.Text.RegularExpressions;
    using Xunit;

    public class DialogTests
    {
        [Fact]
        public void OpensTheWorkflowWithItsFilesAndScripts()
        {
            Dialog dialog = Dialog.Open(Site.OrderApproval);

            Assert.Equal("Order Approval", dialog.Value("txtWorkflowName"));
            Assert.Contains(">terms.txt</span>", dialog.Html);
            Assert.Contains(">order-mail.html</span>", dialog.Html);
            // The title is matched by shape, not by value: two digits, a dash, three word
            // characters, a dash, four digits, a space and six digits.
            Assert.Matches("UpdateDateLabel_1\" title=\"\\d\\d-\\w{3}-\\d{4} \\d{6}\"", dialog.Html);
            // The script at index 0 has an empty connection label and the one at index 3 names
            // one, so both the blank and the filled case are checked.
            Assert.Contains("sqlScriptConnection_0\"></span>", dialog.Html);
            Assert.Contains("sqlScriptConnection_3\">ErpConnection</span>", dialog.Html);
            Assert.Contains("sqlScriptType_4\">UnresolvedEntity</span>", dialog.Html);
            // The pattern ends with a quote and a space, so it counts only attribute values ending
            // in that name; four are expected.
            Assert.Equal(4, Regex.Matches(dialog.Html, "includeScriptsCheckBox\" ").Count);
            Assert.False(dialog.IsDisabled("includeWfCheckBox"));
            // The other workflow's check box comes back disabled, which PrepareTests ties to an
            // element held by another user.
            Assert.True(Dialog.Open(Site.InvoiceArchive).IsDisabled("includeWfCheckBox"));
        }

        [Fact]
        public void AddsWorkItemsFoundInAzureDevOps()
        {
            // Each Post returns a new Dialog built from the response, so the second add is posted
            // from the page the first returned and item 1 stays listed.
            Dialog dialog = Dialog.Open(Site.OrderApproval).Post("ButtonAdd", "WorkflowItemIDTextBox", "1").Post("ButtonAdd", "WorkflowItemIDTextBox", "2");
            Assert.Contains(">1 - Order approval mail is not sent</span>", dialog.Html);
            Assert.Contains(">2 - Add the ERP sync procedure</span>", dialog.Html);

            // An unknown id only raises an alert and leaves the two items already added.
            dialog = dialog.Post("ButtonAdd", "WorkflowItemIDTextBox", "999");
            Assert.Equal("TF401232: Work item 999 does not exist, or you do not have permissions to read it.", dialog.Alert);
            Assert.Equal(2, Regex.Matches(dialog.Html, "WorkItemLabel").Count);
        }

        [Fact]
        public void SaysWhenAzureDevOpsRefusesThePat()
        {
            // Restart waits until the site has started again, so the next request already sends
            // the refused PAT.
            Site.Restart("PAT", "not-the-pat");
            try
            {
                Dialog dialog = Dialog.Open(Site.OrderApproval).Post("ButtonAdd", "WorkflowItemIDTextBox", "1");
                Assert.StartsWith("VS30063: You are not authorized", dialog.Alert);
                Assert.DoesNotContain("WorkItemLabel", dialog.Html);
            }
            finally
            {
                // Restoring the setting in finally keeps a failed assertion from leaving later
                // tests with a refused token.
                Site.Restart("PAT", "stand-in-pat");
            }
        }

        [Fact]
        public void RemovesAWorkItem()
        {
            Dialog dialog = Dialog.Open(Site.OrderApproval).Post("ButtonAdd", "WorkflowItemIDTextBox", "1").Post("ButtonAdd", "WorkflowItemIDTextBox", "2");

            // With no button, the postback is raised by naming the grid as event target and the
            // delete command for row 0, the first item added, as argument.
            dialog = dialog.Post(null, "__EVENTTARGET", "WorkItemsGrid", "__EVENTARGUMENT", "Delete$0");

            Assert.DoesNotContain(">1 - ", dialog.Html);
            Assert.Contains(">2 - Add the ERP sync procedure</span>", dialog.Html);
        }

        [Fact]
        public void EnablesOkOnlyWithAWorkItemAndSomethingTicked()
        {
            // Ticking the workflow alone leaves OK disabled, because no work item is listed yet.
            Dialog dialog = Dialog.Open(Site.OrderApproval).Post("HiddenButtonEnableOkBtn", "includeWfCheckBox", "on");
            Assert.True(dialog.IsDisabled("OkButton"));

            dialog = dialog.Post("ButtonAdd", "WorkflowItemIDTextBox", "1");
            Assert.False(dialog.IsDisabled("OkButton"));

            // A null value drops the field from the post, as a browser does for an unticked check
            // box.
            dialog = dialog.Post("HiddenButtonEnableOkBtn", "includeWfCheckBox", null, "ExternalFilesGrid$ctl03$includeFilesCheckBox", "on");
            Assert.False(dialog.IsDisabled("OkButton"));

            dialog = dialog.Post("HiddenButtonEnableOkBtn", "ExternalFilesGrid$ctl03$includeFilesCheckBox", null, "ScriptsGrid$ctl05$includeScriptsCheckBox", "on");
            Assert.False(dialog.IsDisabled("OkButton"));

            // With all three check boxes now cleared, OK is disabled again even though a work item
            // remains.
            dialog = dialog.Post("HiddenButtonEnableOkBtn", "ScriptsGrid$ctl05$includeScriptsCheckBox", null);
            Assert.True(dialog.IsDisabled("OkButton"));
        }
    }
}
