/*
 * Checks that the runtime starts and stops with the application: after a forced restart the log
 * must end with a stop then a start, and the page must still load.
 */
namespace SelleZo.Sequence.AppStudio.Vsts.Tests
{
    using System.Linq;
    using System.Text.RegularExpressions;
    using Xunit;

    public class HostTests
    {
        [Fact]
        public void StartsTheSequenceHostWithTheSiteAndStopsItWithTheSite()
        {
            Site.Restart("RootFolderName", "Sequence"); // the same value: any change of Web.config restarts the site

            string[] events = Regex.Matches(Site.EventLog, "Sequence runtime (started|stopped)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal("started", events.First());
            // The first entry is a start, so the log holds at least one start before this one.
            Assert.Equal(new[] { "stopped", "started" }, events.Skip(events.Length - 2));
            Assert.Equal("Order Approval", Dialog.Open(Site.OrderApproval).Value("txtWorkflowName"));
        }
    }
}
