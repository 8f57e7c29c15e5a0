/*
 * Raises a workflow's version build number so it is ready for packaging. The script-callable
 * method loads the workflow by id, opens an edit context and checks in items held by other users.
 * It checks the workflow out if needed, bumps the build according to the IncrementType app
 * setting, and submits. An unknown id does nothing.
 */
using SelleZo.Sequence.Runtime;
using SelleZo.Sequence.SourceControl;
using System;
using System.Linq;
using System.Web.Configuration;
using System.Web.Services;
using System.Web.Script.Services;
using SelleZo.Sequence.Diagnostics;

namespace SelleZo.Sequence.AppStudio.Vsts
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService]
    public class PrepareWorkflowForVsts : System.Web.Services.WebService
    {
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public void PrepareWorkflowForUploadToVsts(Guid workflowId)
        {
            IWorkflowEngine engine = WorkflowRuntime.Engine;

            IWorkflowDefinitionService workflowDefinitionService = engine.GetService<IWorkflowDefinitionService>();
            IWorkflowDesignService workflowDesignService = engine.GetService<IWorkflowDesignService>();
            ISourceControlService sourceControlService = engine.GetService<ISourceControlService>();
            var user = engine.GetCurrentUser();

            // Starts true so that, if anything throws before the check-out status is read, the
            // finally block skips checking in.
            var wasCheckedOut = true;

            Workflow workflow = workflowDefinitionService.GetWorkflow(workflowId);
            if (workflow != null)
            {
                try
                {
                    using (WorkflowEditContext editContext = workflowDesignService.RequestEditContext(workflow))
                    {
                        // The build is changed on the edit context's root element, so
                        // SubmitChanges below is what saves it.
                        Workflow workflowClone = (Workflow)editContext.RootWorkflowElement;
                        var versionExtension = workflowClone.Extensions.Find<SequenceEx.ProcessVersion.VersionExtension>();
                        // If any items checked out by others - check them in
                        // to prevent exception when creating packages

                        if (sourceControlService.GetWorkflowElementsStatus(workflow).Any(t => t.Value.IsCheckedOut && t.Value.CheckedOutByUserId != user.UserId))
                            sourceControlService.CheckIn(workflow, user.UserId, "Automatic before packaging", "On behalf of other", true);

                        // Only when the workflow was not already checked out does this call check
                        // it out, and later check it back in.
                        wasCheckedOut = sourceControlService.IsCheckedOut(workflow).IsCheckedOut;
                        if (!wasCheckedOut)
                        {
                            sourceControlService.CheckOut(workflow, user.UserId, false);
                        }

                        // A missing extension is only logged; the edit context is still submitted.
                        if (versionExtension == null)
                        {
                            DiagnosticUtility.EventLog.LogError("Version extension is not installed");
                        }
                        else
                        {
                            var incType = WebConfigurationManager.AppSettings["IncrementType"];
                            // Compared case-insensitively: "Minor" turns a Build of 3 into 3.01,
                            // any other value turns it into 4.
                            if (incType.ToLower() == "minor")
                            {
                                versionExtension.Build += 0.01f;
                            }
                            else
                            {
                                versionExtension.Build += 1;
                            }
                        }
                        editContext.SubmitChanges();
                    }
                }
                finally
                {
                    // Runs after the edit context is disposed, releasing this call's check-out
                    // even when the edit failed.
                    if (!wasCheckedOut)
                    {
                        sourceControlService.CheckIn(workflow, user.UserId, null, null, false);
                    }
                }
            }
        }

    }
}
