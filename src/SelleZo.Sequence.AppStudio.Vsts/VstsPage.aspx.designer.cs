namespace SelleZo.Sequence.AppStudio.Vsts
{
    public partial class VstsPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager PageScriptManager;

        protected global::System.Web.UI.UpdatePanel uPanelWorkItems;

        protected global::System.Web.UI.WebControls.ValidationSummary validationSummary;

        protected global::System.Web.UI.WebControls.TextBox WorkflowItemIDTextBox;

        protected global::System.Web.UI.WebControls.Button ButtonAdd;

        protected global::System.Web.UI.WebControls.GridView WorkItemsGrid;

        protected global::System.Web.UI.WebControls.TextBox CommentTextBox;

        protected global::System.Web.UI.WebControls.CheckBox includeWfCheckBox;

        protected global::System.Web.UI.WebControls.TextBox txtWorkflowName;

        protected global::System.Web.UI.WebControls.DropDownList ddlDeployMethod;

        protected global::System.Web.UI.WebControls.Panel uPanelFiles;

        protected global::System.Web.UI.WebControls.GridView ExternalFilesGrid;

        protected global::System.Web.UI.WebControls.GridView ScriptsGrid;

        protected global::System.Web.UI.WebControls.CheckBox WorkflowPreparedCheckBox;

        protected global::System.Web.UI.WebControls.Panel WorkflowPreparationPanel;

        protected global::System.Web.UI.WebControls.Button CancelButton;

        protected global::System.Web.UI.WebControls.Button OkButton;

        protected global::System.Web.UI.WebControls.Button OKButtonGitHub;

        protected global::System.Web.UI.WebControls.Button HiddenButtonEnableOkBtn;

        protected global::System.Web.UI.WebControls.Button HiddenButtonOkClick;

        protected global::System.Web.UI.WebControls.Button HiddenButtonOkGitHubClick;

        protected global::System.Web.UI.UpdateProgress UpdateProgress1;
    }
}
