namespace SelleZo.Sequence.AppStudio.Vsts.Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Xml.Linq;
    using Xunit;

    public class PrepareTests
    {
        [Fact]
        public void PreparesTheWorkflowForACommit()
        {
            // An element held by another user is checked in; a workflow without the version extension is logged.
            Assert.True(Dialog.Open(Site.InvoiceArchive).IsDisabled("includeWfCheckBox"));
            Site.Prepare(Site.InvoiceArchive);
            Assert.False(Dialog.Open(Site.InvoiceArchive).IsDisabled("includeWfCheckBox"));
            Assert.Contains("Error: Version extension is not installed", Site.EventLog);

            float build = Build();
            Site.Prepare(Site.OrderApproval);
            // The default "major" increment (restored in finally) adds 1 to Build.
            Assert.Equal(build + 1, Build());
            // Preparing must leave no check-out behind.
            Assert.Empty(Site.SequenceData.Root.Elements("CheckOut"));

            Site.Restart("IncrementType", "minor");
            try
            {
                Site.Prepare(Site.OrderApproval);
                // Build is a float and 1.01 has no exact binary form, so the comparison is made to
                // four decimals.
                Assert.Equal(1.01, Build(), 4);

                // Without the setting the version can't be raised: the call fails, and the workflow it checked out is checked in again.
                Site.Restart("IncrementType", null);
                Assert.Throws<WebException>(() => Site.Prepare(Site.OrderApproval));
                Assert.DoesNotContain(Site.SequenceData.Root.Elements("CheckOut"), c => (Guid)c.Attribute("element") == Site.OrderApproval);
            }
            finally
            {
                Site.Restart("IncrementType", "major");
            }
        }

        private static float Build()
        {
            // Single throws if the workflow is missing or appears twice in the data file.
            XElement workflow = Site.SequenceData.Root.Elements("Workflow").Single(w => (Guid)w.Attribute("id") == Site.OrderApproval);
            return (float)workflow.Element("VersionExtension").Attribute("Build");
        }
    }
}
