/*
 * Serves a dialog page that gathers a workflow's work items, external files and SQL scripts, then
 * submits them either as a VSTS changeset or to GitHub. On the first request OnPreRender loads the
 * workflow alias and binds the file and script grids from VstsHandler. It also disables the
 * workflow checkbox when another user has an element of the workflow checked out. Work items live
 * in view state through the WorkItems list; AddWorkItem adds to it and the grid's delete command
 * removes from it. The row-bound handlers write HTML-encoded values into labels, and the two OK
 * handlers read them back through GetLabelText, build the path and selection lists, hand them to
 * the matching handler, and close the window with client script.
 */
namespace SelleZo.Sequence.AppStudio.Vsts
{
    using SelleZo.Sequence.DataModel;
    using SelleZo.Sequence.Design;
    using SelleZo.Sequence.Diagnostics;
    using SelleZo.Sequence.Runtime;
    using SelleZo.Sequence.SourceControl;
    using SelleZo.Sequence.Specification;
    using DataModelSearcherApp;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.IO;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Script.Serialization;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

    using SelleZo.Sequence.Persistence.Contract;

    public partial class VstsPage : System.Web.UI.Page
    {
        /// <summary>
        /// Work items the user has added, kept in view state so they survive postbacks. The list is
        /// created and stored on first access, so callers never get null and can add or remove
        /// items in place without storing the list back.
        /// </summary>
        private List<WorkItemData> WorkItems
        {
            get
            {
                List<WorkItemData> workItems = (List<WorkItemData>)ViewState["WorkItems"];

                if (workItems == null)
                {
                    ViewState.Add("WorkItems", workItems = new List<WorkItemData>());
                }

                return workItems;
            }
        }

        /// <summary>
        /// Puts each work item's text into its row label, HTML-encoded for the label text and
        /// unencoded in the tooltip.
        /// </summary>
        protected void WorkItemsGrid_ItemDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                WorkItemData wiData = (WorkItemData)e.Row.DataItem;

                Label lblWorkItem = e.Row.FindControl("WorkItemLabel") as Label;
                lblWorkItem.Text = HttpUtility.HtmlEncode(wiData.Text);
                lblWorkItem.ToolTip = wiData.Text;
            }
        }

        /// <summary>
        /// Writes each FilePathes field into its row's labels HTML-encoded. These labels are where
        /// the submit handlers later read file data from, and GetLabelText decodes them again so
        /// the round trip returns the bound values.
        /// </summary>
        protected void ExternalFilesGrid_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                FilePathes filePathes = (FilePathes)e.Row.DataItem;

                Label lblFile = e.Row.FindControl("filesLabel") as Label;
                Label filesRealPathLabel = e.Row.FindControl("filesRealPathLabel") as Label;
                Label filesVstsPathLabel = e.Row.FindControl("filesVstsPathLabel") as Label;
                Label lblUpdateDate = e.Row.FindControl("UpdateDateLabel") as Label;
                lblFile.Text = HttpUtility.HtmlEncode(filePathes.FileName);
                lblFile.ToolTip = filePathes.FileName;
                filesRealPathLabel.Text = HttpUtility.HtmlEncode(filePathes.RealPath);
                filesVstsPathLabel.Text = HttpUtility.HtmlEncode(filePathes.VstsPath);
                lblUpdateDate.Text = HttpUtility.HtmlEncode(filePathes.UpdateDate);
                lblUpdateDate.ToolTip = filePathes.UpdateDate;
            }
        }

        /// <summary>
        /// Fills a script row's labels with encoded values. The submit handlers later rebuild a
        /// SqlScript from these labels, so every field needed for upload must be written here.
        /// </summary>
        protected void ScriptsGrid_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                SqlScript sqlScript = (SqlScript)e.Row.DataItem;

                Label sqlScriptNameLabel = e.Row.FindControl("sqlScriptNameLabel") as Label;
                Label lblSqlObjectDB = e.Row.FindControl("sqlScriptDB") as Label;
                Label lblType = e.Row.FindControl("sqlScriptType") as Label;
                Label lblSql = e.Row.FindControl("sqlScript") as Label;
                Label lblSchema = e.Row.FindControl("sqlScriptSchema") as Label;
                Label lblConn = e.Row.FindControl("sqlScriptConnection") as Label;
                sqlScriptNameLabel.Text = HttpUtility.HtmlEncode(sqlScript.Name);
                lblSqlObjectDB.Text = HttpUtility.HtmlEncode(sqlScript.Database);
                lblType.Text = HttpUtility.HtmlEncode(sqlScript.Type);
                lblSql.Text = HttpUtility.HtmlEncode(sqlScript.SQL);
                lblSchema.Text = HttpUtility.HtmlEncode(sqlScript.Schema);
                // For a local connection the connection label stays empty, so the submit handlers
                // read back an empty ConnectionName for that row.
                if(!sqlScript.IsLocalConnection()){
                    lblConn.Text = HttpUtility.HtmlEncode(sqlScript.ConnectionName);
                }
                CheckBox includeSql = e.Row.FindControl("includeScriptsCheckBox") as CheckBox;
                // Rows whose type is UnresolvedEntity cannot be included, so their checkbox is
                // hidden. The submit handlers also leave such rows out of both the path list and
                // the script list.
                if (lblType.Text == "UnresolvedEntity")
                {
                    includeSql.Visible = false;
                }
            }
        }

        /// <summary>
        /// Runs on every request, first requests and postbacks alike. The work item grid is rebound
        /// and the OK button re-evaluated here, so the button reflects the current list after any
        /// event handler in the same request has run.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            GridView gridView = (GridView)FindControl("WorkItemsGrid");
            Button okButton = (Button)FindControl("OkButton");
            Button cancelButton = (Button)FindControl("CancelButton");
            

            Guid workflowId;
            // When the query string value is missing or not a GUID, TryParse leaves Guid.Empty,
            // and that value is used for every lookup below.
            Guid.TryParse(Request.QueryString["WorkflowId"], out workflowId);

            // Exposes the id to client script as a global, for example var workflowId = "<guid>";.
            string script = string.Format(CultureInfo.InvariantCulture, "var workflowId = \"{0}\";\n", workflowId);

            ScriptManager.RegisterStartupScript(this, this.GetType(), "jsVariables", script, true);

            // Rebinding on each render keeps the grid in step with WorkItems after an add or
            // delete earlier in this request.
            gridView.DataSource = WorkItems;
            gridView.DataBind();

            RegisterControlOnClient("okButton", okButton);
            RegisterControlOnClient("cancelButton", cancelButton);

            // On the first request WorkItems is still empty, so this leaves OK disabled.
            EnableOkButton();
            // The file and script grids, the workflow alias and the checkbox state are set only on
            // the first request. On postbacks the grids keep the rows they rendered, and the click
            // handlers read those rows.
            if (!this.Page.IsPostBack)
            {
                ViewAllExternalFiles(workflowId);
                ViewAllSqlScripts(workflowId);

                TextBox txtWfName = (TextBox)this.FindControl("txtWorkflowName");
                IWorkflowDefinitionService service = WorkflowRuntime.Engine.GetServiceWithCheck<IWorkflowDefinitionService>();
                txtWfName.Text = service.GetWorkflow(workflowId).Alias;


                IDictionary<WorkflowElement, WorkflowElementSourceControlStatus> statuses = WorkflowRuntime.Engine.GetService<SourceControlService>().GetWorkflowElementsStatus(workflowId);
                bool enableInclude = true;
                // For example, if one element is checked out by another user, the loop stops and
                // the workflow checkbox is disabled. Elements that are not checked out, or are
                // checked out by the current user, leave it enabled.
                foreach (KeyValuePair<WorkflowElement, WorkflowElementSourceControlStatus> pair in statuses)
                {
                    if (pair.Value.IsCheckedOut && //it is checked out
                       !(WorkflowRuntime.Engine.GetCurrentUser().CurrentUserInfo.UserId == pair.Value.CheckedOutByUserId))//the change was done by a different user
                    {
                        enableInclude = false;
                        break;
                    }
                }
                CheckBox includeWfCheckBox = (CheckBox)FindControl("includeWfCheckBox");
                includeWfCheckBox.Enabled = enableInclude;
                
            }

        }

        /// <summary>
        /// Binds the workflow's SQL scripts, as returned by VstsHandler, to the script grid.
        /// </summary>
        private void ViewAllSqlScripts(Guid workflowId)
        {
            VstsHandler handler = new VstsHandler();

            List<SqlScript> sqlScripts = handler.ViewAllSqlScripts(workflowId);

            ScriptsGrid.DataSource = sqlScripts;
            ScriptsGrid.DataBind();
        }

        private void ViewAllExternalFiles(Guid workflowId)
        {
            VstsHandler handler = new VstsHandler();

            // External files are looked up under the application's ExternalResources folder,
            // mapped to a physical path. The submit handlers pass the same mapped path to the
            // upload call.
            List<FilePathes> pathesList = handler.ViewAllExternalFiles(workflowId, Server.MapPath("~/ExternalResources"));

            GridView gridFilePathes = (GridView)FindControl("ExternalFilesGrid");

            gridFilePathes.DataSource = pathesList;
            gridFilePathes.DataBind();
        }

        /// <summary>
        /// OK is enabled only when there is at least one work item and something to submit: the
        /// workflow checkbox, any script checkbox, or any file checkbox. For example, two work
        /// items with the workflow unchecked and one file row checked give enabled; zero work items
        /// give disabled whatever is checked.
        /// </summary>
        protected void EnableOkButton()
        {
            bool enable = false;
            if (WorkItems.Count > 0)
            {
                CheckBox includeWfCheckBox = (CheckBox)FindControl("includeWfCheckBox");
                if (includeWfCheckBox.Checked)
                {
                    enable = true;
                }
                else
                {
                    foreach (GridViewRow row in ScriptsGrid.Rows)
                    {
                        CheckBox chk = row.FindControl("includeScriptsCheckBox") as CheckBox;
                        if (chk.Checked)
                        {
                            enable = true;
                            break;
                        }
                    }
                    // The file rows are only scanned when no script row was checked.
                    if (!enable)
                    {
                        foreach (GridViewRow row in ExternalFilesGrid.Rows)
                        {
                            CheckBox chk = row.FindControl("includeFilesCheckBox") as CheckBox;
                            if (chk.Checked)
                            {
                                enable = true;
                                break;
                            }
                        }
                    }
                }
            }

            OkButton.Enabled = enable;
        }


        /// <summary>
        /// Submits the selection to GitHub. Scripts and files are rebuilt from the grid labels,
        /// because the grids are bound only on the first request and have no data source on a
        /// postback.
        /// </summary>
        protected void btnOkGitHub_Click(object sender, EventArgs e)
        { 
            try
            {

                DiagnosticUtility.EventLog.LogInformation("Started btnOkGitHub_Click function. (Alex)");

                GridView gridExternalFiles = (GridView)FindControl("ExternalFilesGrid");
                GridView gridScripts = (GridView)FindControl("ScriptsGrid");
                TextBox tfsComment = (TextBox)FindControl("CommentTextBox");
                Guid workflowId;
                Guid.TryParse(Request.QueryString["WorkflowId"], out workflowId);
                Workflow wf;
                WorkflowRuntime.Engine.GetServiceWithCheck<IWorkflowDefinitionService>().TryGetWorkflow(workflowId, out wf);
                CheckBox includeWfCheckBox = (CheckBox)FindControl("includeWfCheckBox");

                //WorkItemIds
                List<int> workItemIds = new List<int>();
                foreach (WorkItemData workItemData in WorkItems)
                {
                    workItemIds.Add(workItemData.Id);
                }


                DropDownList ddlDeployMethod = this.FindControl("ddlDeploymethod") as DropDownList;
                string deployMethod = ddlDeployMethod.SelectedItem.ToString();
                // The Standard item is sent as "Workflows"; any other item's text is passed
                // unchanged.
                if (deployMethod == "Standard")
                    deployMethod = "Workflows";

                List<FilePathes> filePathesList = new List<FilePathes>();
                List<SqlScript> sqlList = new List<SqlScript>();

                //List of all file pathes (workflowName + Scripts + FilePathes).
                List<string> filePaths = new List<string>();

                string scriptType = string.Empty;

                // Every resolved script row adds its target path to filePaths whether or not it is
                // checked, while only checked rows go into sqlList. For example, a checked
                // StoredProcedure row adds "Stored Procedures/<UniqueName>.sql" to filePaths and
                // the script to sqlList.
                foreach (GridViewRow row in gridScripts.Rows)
                {
                    CheckBox includeSql = row.FindControl("includeScriptsCheckBox") as CheckBox;

                    SqlScript sqlScript = new SqlScript();
                    sqlScript.Name = GetLabelText(row, "sqlScriptNameLabel");
                    sqlScript.Database = GetLabelText(row, "sqlScriptDB");
                    sqlScript.Type = GetLabelText(row, "sqlScriptType");
                    sqlScript.SQL = GetLabelText(row, "sqlScript");
                    sqlScript.Schema = GetLabelText(row, "sqlScriptSchema");
                    sqlScript.ConnectionName = GetLabelText(row, "sqlScriptConnection");

                    //Scripts File Directories.
                    switch (sqlScript.Type.ToLower())
                    {
                        case "view":
                            scriptType = "Views";
                            break;
                        case "userdefinedfunction":
                            scriptType = "Functions";
                            break;
                        case "storedprocedure":
                            scriptType = "Stored Procedures";
                            break;
                        case "unresolvedentity":
                        scriptType = "UnresolvedEntity";
                            break;
                    }

                    
                    if (scriptType != "UnresolvedEntity")
                    {
                        filePaths.Add(scriptType + "/" + sqlScript.UniqueName + ".sql");

                        if (includeSql.Checked)
                        {
                            sqlList.Add(sqlScript);
                        }
                    }
                }


                // The prefix comes from the ProjectName app setting. For example, with ProjectName
                // "Proj" the prefix is "$/Proj/Sequence", and a row with VstsPath
                // "$/Proj/Sequence/ExternalResources" and file "a.js" yields
                // "/ExternalResources/a.js".
                string prefixDir = "$/" + System.Web.Configuration.WebConfigurationManager.AppSettings["ProjectName"] + "/Sequence";
                foreach (GridViewRow row in gridExternalFiles.Rows)
                {
                    CheckBox chk = row.FindControl("includeFilesCheckBox") as CheckBox;
                    FilePathes filePathes = new FilePathes();
                    filePathes.FileName = GetLabelText(row, "filesLabel");
                    filePathes.RealPath = GetLabelText(row, "filesRealPathLabel");
                    filePathes.VstsPath = GetLabelText(row, "filesVstsPathLabel");

                    // Only checked files are uploaded, but every file row contributes its path to
                    // filePaths.
                    if (chk.Checked)
                    {
                        filePathesList.Add(filePathes);
                    }
                    filePaths.Add((filePathes.VstsPath.Replace(prefixDir, "")) + "/" + filePathes.FileName);
                }

                GitHubHandler handler = new GitHubHandler();

                // A null comment is sent as an empty string. Unlike the VSTS path, no author line
                // is prepended.
                handler.UploadWorkflowToGitHub(wf, workItemIds, tfsComment.Text ?? "", Server.MapPath("~/ExternalResources"),
                    filePathesList, sqlList, deployMethod, includeWfCheckBox.Checked, filePaths);

                // On success the page shows an alert, then registers script that closes the window
                // and the enclosing dialog.
                string message = "GitHub changeset was successfully created.";
                string script = "alert('" + message + "')";
                ScriptManager.RegisterStartupScript(this, this.GetType(), "close", script, true);
                ScriptManager.RegisterStartupScript(this, this.GetType(), "close1", "window.close();top.closeDialog(window);", true);
            }
            catch (Exception exception)
            {
                // A failure anywhere above is logged in full, and only its message is shown. The
                // message is JavaScript-encoded so quotes in it cannot break the alert string.
                DiagnosticUtility.EventLog.LogError(exception.ToString());
                ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "alertMessage", "alert('" + HttpUtility.JavaScriptStringEncode(exception.Message) + "')", true);
            }
        }

        /// <summary>
        /// Submits the same selection as a VSTS changeset. Rows are collected exactly as in
        /// btnOkGitHub_Click; this path differs in the comment prefix and in reporting the returned
        /// changeset number.
        /// </summary>
        protected void btnOk_Click(object sender, EventArgs e)
        {          
            try
            {
                DiagnosticUtility.EventLog.LogInformation("Started btnOk_Click function. (Alex)");
                VstsHandler handler = new VstsHandler();
                GridView gridExternalFiles = (GridView)FindControl("ExternalFilesGrid");
                GridView gridScripts = (GridView)FindControl("ScriptsGrid");
                TextBox tfsComment = (TextBox)FindControl("CommentTextBox");
                Guid workflowId;
                Guid.TryParse(Request.QueryString["WorkflowId"], out workflowId);
                Workflow wf;
                WorkflowRuntime.Engine.GetServiceWithCheck<IWorkflowDefinitionService>().TryGetWorkflow(workflowId, out wf);
                CheckBox includeWfCheckBox = (CheckBox)FindControl("includeWfCheckBox");

                //WorkItemIds
                List<int> workItemIds = new List<int>();
                foreach (WorkItemData workItemData in WorkItems)
                {
                    workItemIds.Add(workItemData.Id);
                }


                DropDownList ddlDeployMethod = this.FindControl("ddlDeploymethod") as DropDownList;
                string deployMethod = ddlDeployMethod.SelectedItem.ToString();
                if (deployMethod == "Standard")
                    deployMethod = "Workflows";

                List<FilePathes> filePathesList = new List<FilePathes>();
                List<SqlScript> sqlList = new List<SqlScript>();

                //List of all file pathes (workflowName + Scripts + FilePathes).
                List<string> filePaths = new List<string>();

                string scriptType = string.Empty;

                foreach (GridViewRow row in gridScripts.Rows)
                {
                    CheckBox includeSql = row.FindControl("includeScriptsCheckBox") as CheckBox;

                    SqlScript sqlScript = new SqlScript();
                    sqlScript.Name = GetLabelText(row, "sqlScriptNameLabel");
                    sqlScript.Database = GetLabelText(row, "sqlScriptDB");
                    sqlScript.Type = GetLabelText(row, "sqlScriptType");
                    sqlScript.SQL = GetLabelText(row, "sqlScript");
                    sqlScript.Schema = GetLabelText(row, "sqlScriptSchema");
                    sqlScript.ConnectionName = GetLabelText(row, "sqlScriptConnection");

                    //Scripts File Directories.
                    switch (sqlScript.Type.ToLower())
                    {
                        case "view":
                            scriptType = "Views";
                            break;
                        case "userdefinedfunction":
                            scriptType = "Functions";
                            break;
                        case "storedprocedure":
                            scriptType = "Stored Procedures";
                            break;
                        case "unresolvedentity":
                        scriptType = "UnresolvedEntity";
                            break;
                    }

                    
                    if (scriptType != "UnresolvedEntity")
                    {
                        filePaths.Add(scriptType + "/" + sqlScript.UniqueName + ".sql");

                        if (includeSql.Checked)
                        {
                            sqlList.Add(sqlScript);
                        }
                    }
                }


                string prefixDir = "$/" + System.Web.Configuration.WebConfigurationManager.AppSettings["ProjectName"] + "/Sequence";
                foreach (GridViewRow row in gridExternalFiles.Rows)
                {
                    CheckBox chk = row.FindControl("includeFilesCheckBox") as CheckBox;
                    FilePathes filePathes = new FilePathes();
                    filePathes.FileName = GetLabelText(row, "filesLabel");
                    filePathes.RealPath = GetLabelText(row, "filesRealPathLabel");
                    filePathes.VstsPath = GetLabelText(row, "filesVstsPathLabel");

                    if (chk.Checked)
                    {
                        filePathesList.Add(filePathes);
                    }
                    filePaths.Add((filePathes.VstsPath.Replace(prefixDir, "")) + "/" + filePathes.FileName);
                }

                
                // The comment is the author line followed directly by the user's text. For
                // example, "This changeset was created by <name>." is followed by "Fix", with no
                // space, giving "...<name>.Fix".
                int changesetId = handler.UploadWorkflowToVsts(wf, workItemIds, "This changeset was created by " + WorkflowRuntime.Engine.GetCurrentUser().CurrentUserInfo.DisplayName + "." + tfsComment.Text, Server.MapPath("~/ExternalResources"),
                    filePathesList, sqlList, deployMethod, includeWfCheckBox.Checked, filePaths);

                // The number returned by the handler appears in the alert, for example "Changeset
                // #57 was successfully created."
                string message = "Changeset #" + changesetId.ToString() + " was successfully created.";
                string script = "alert('" + message + "')";
                ScriptManager.RegisterStartupScript(this, this.GetType(), "close", script, true);
                ScriptManager.RegisterStartupScript(this, this.GetType(), "close1", "window.close();top.closeDialog(window);", true);
            }
            catch (Exception exception)
            {
                DiagnosticUtility.EventLog.LogError(exception.ToString());
                ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "alertMessage", "alert('" + HttpUtility.JavaScriptStringEncode(exception.Message) + "')", true);
            }
        }

        /// <summary>
        /// Decodes the HTML-encoded label text, so the value read back matches what the row-bound
        /// handler encoded.
        /// </summary>
        private static string GetLabelText(GridViewRow row, string labelId)
        {
            return HttpUtility.HtmlDecode((row.FindControl(labelId) as Label).Text);
        }

        /// <summary>
        /// Compares headers ignoring case and surrounding spaces, and returns the index of the
        /// first matching column, or -1 if none match.
        /// </summary>
        private int GetColumnIndexByName(GridView grid, string name)
        {
            foreach (DataControlField f in grid.Columns)
            {
                if (f.HeaderText.ToLower().Trim() == name.ToLower().Trim())
                {
                    return grid.Columns.IndexOf(f);
                }
            }
            return -1;
        }

        /// <summary>
        /// The row index equals the list index because the grid is bound directly to WorkItems in
        /// the same order.
        /// </summary>
        protected void WorkItemsGrid_DeleteCommand(object sender, GridViewDeleteEventArgs e)
        {
            WorkItems.RemoveAt(e.RowIndex);
            WorkItemsGrid.DataSource = WorkItems;
            WorkItemsGrid.DataBind();
        }

        /// <summary>
        /// Looks up the work item whose number is typed into WorkflowItemIDTextBox and appends it
        /// to WorkItems. The grid and the OK button are then refreshed.
        /// </summary>
        protected void AddWorkItem(object sender, EventArgs e)
        {
            DiagnosticUtility.EventLog.LogInformation("Started AddWorkItem function. (Alex)");

            //This line to get the button what fire the add button function.
            Button btnAction = (Button)sender;
            DiagnosticUtility.EventLog.LogInformation("senderButton: " + btnAction.Text);


            TextBox workflowItemIdTextBox = (TextBox)FindControl("WorkflowItemIDTextBox");

            int id = int.Parse(workflowItemIdTextBox.Text);
            try
            {
                VstsHandler handler = new VstsHandler();
                var workItem = handler.GetWorkItemById(id);

                // The display text is "Id - Title"; for example, item 42 titled "Login" becomes
                // "42 - Login".
                WorkItems.Add(
                    new WorkItemData
                    {
                        Id = workItem.Id.Value,
                        Text = string.Format("{0} - {1}", workItem.Id, workItem.Fields["System.Title"])
                    }
                );
            }
            catch (Exception ex)
            {
               DiagnosticUtility.EventLog.LogError(ex.ToString());
               // Shows the inner exception's message when there is one, otherwise the exception's
               // own message.
               ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "alertMessage2", "alert('" + HttpUtility.JavaScriptStringEncode((ex.InnerException ?? ex).Message) + "')", true);
            }

            // The rebind and OK re-evaluation also run when the lookup failed, so the grid and
            // button show the list unchanged.
            WorkItemsGrid.DataSource = WorkItems;
            WorkItemsGrid.DataBind();
            DiagnosticUtility.EventLog.LogInformation("Before EnableOkButton()");

            EnableOkButton();

        }
        /// <summary>
        /// No body; the deploy method is read from the dropdown only when a submit handler runs.
        /// </summary>
        protected void ddlDeployMethod_SelectedIndexChanged(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Emits a global client variable for the control, for example var okButton =
        /// document.getElementById('&lt;ClientID&gt;');. ScriptManager is used when the page has
        /// one, so the script is also sent on partial postbacks; otherwise ClientScript is used.
        /// The key includes the ClientID, so the registration for a control is made only once per
        /// response.
        /// </summary>
        private void RegisterControlOnClient(string clientId, Control control)
        {
            if (control != null && Page != null)
            {
                if (ScriptManager.GetCurrent(Page) != null)
                {
                    ScriptManager.RegisterStartupScript(Page, typeof(System.Web.UI.Control), string.Format(CultureInfo.CurrentCulture, "register{0}OnClient", control.ClientID), string.Format(CultureInfo.CurrentCulture, "var {0} = document.getElementById('{1}');\n", clientId, control.ClientID), true);
                }
                else
                {
                    Page.ClientScript.RegisterStartupScript(typeof(System.Web.UI.Control), string.Format(CultureInfo.CurrentCulture, "register{0}OnClient", control.ClientID), string.Format(CultureInfo.CurrentCulture, "var {0} = document.getElementById('{1}');\n", clientId, control.ClientID), true);
                }
            }
        }

        /// <summary>
        /// Recomputes OK enablement when the hidden button posts back.
        /// </summary>
        protected void HiddenButtonEnableOkBtn_Click(object sender, EventArgs e)
        {
            EnableOkButton();
        }

        /// <summary>
        /// Routes a hidden-button postback through the same VSTS submit logic as OK.
        /// </summary>
        protected void HiddenButtonOkClick_Click(object sender, EventArgs e)
        {
            btnOk_Click(sender, e);
        }

        /// <summary>
        /// Routes a hidden-button postback through the same GitHub submit logic.
        /// </summary>
        protected void HiddenButtonGitHubOkClick_Click(object sender, EventArgs e)
        {
            btnOkGitHub_Click(sender, e);
        }


        /// <summary>
        /// No body; selecting a script row triggers no server-side action.
        /// </summary>
        protected void ScriptsGrid_SelectedIndexChanged(object sender, EventArgs e)
        {

        }


    }
}
