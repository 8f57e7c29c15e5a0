<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="VstsPage.aspx.cs" Inherits="SelleZo.Sequence.AppStudio.Vsts.VstsPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Check in to Azure DevOps / GitHub</title>
    <script type="text/javascript">
        // Prepares the workflow through the web service, then lets the server commit it.
        function prepareAndCommit(hiddenButtonId) {
            document.getElementById('WorkflowPreparationPanel').style.display = '';
            SelleZo.Sequence.AppStudio.Vsts.PrepareWorkflowForVsts.PrepareWorkflowForUploadToVsts(workflowId,
                function () {
                    document.getElementById('WorkflowPreparedCheckBox').checked = true;
                    document.getElementById(hiddenButtonId).click();
                },
                function (error) {
                    document.getElementById('WorkflowPreparationPanel').style.display = 'none';
                    alert('The preparation of the workflow failed: ' + error.get_message());
                });
            return false;
        }

        // Ticking what to check in tells the server, which enables OkButton.
        function includeChanged() {
            document.getElementById('HiddenButtonEnableOkBtn').click();
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="PageScriptManager" runat="server">
            <Services>
                <asp:ServiceReference Path="~/PrepareWorkflowForVsts.asmx" />
            </Services>
        </asp:ScriptManager>
        <asp:UpdatePanel ID="uPanelWorkItems" runat="server">
            <ContentTemplate>
                <asp:ValidationSummary ID="validationSummary" runat="server" />
                Work item ID: <asp:TextBox ID="WorkflowItemIDTextBox" runat="server" />
                <asp:Button ID="ButtonAdd" runat="server" Text="Add" OnClick="AddWorkItem" />
                <asp:GridView ID="WorkItemsGrid" runat="server" AutoGenerateColumns="false" OnRowDataBound="WorkItemsGrid_ItemDataBound" OnRowDeleting="WorkItemsGrid_DeleteCommand">
                    <Columns>
                        <asp:TemplateField HeaderText="Work item">
                            <ItemTemplate><asp:Label ID="WorkItemLabel" runat="server" /></ItemTemplate>
                        </asp:TemplateField>
                        <asp:CommandField ShowDeleteButton="true" ButtonType="Button" />
                    </Columns>
                </asp:GridView>
                <p>Comment: <asp:TextBox ID="CommentTextBox" runat="server" /></p>
                <p>
                    <asp:CheckBox ID="includeWfCheckBox" runat="server" Text="Include the workflow" onclick="includeChanged()" />
                    <asp:TextBox ID="txtWorkflowName" runat="server" ReadOnly="true" />
                    <asp:DropDownList ID="ddlDeployMethod" runat="server" OnSelectedIndexChanged="ddlDeployMethod_SelectedIndexChanged">
                        <asp:ListItem>Standard</asp:ListItem>
                        <asp:ListItem>End Point</asp:ListItem>
                        <asp:ListItem>Data Incremental</asp:ListItem>
                        <asp:ListItem>Data Overwrite</asp:ListItem>
                    </asp:DropDownList>
                </p>
                <asp:Panel ID="uPanelFiles" runat="server">
                    <asp:GridView ID="ExternalFilesGrid" runat="server" AutoGenerateColumns="false" OnRowDataBound="ExternalFilesGrid_RowDataBound">
                        <Columns>
                            <asp:TemplateField HeaderText="File">
                                <ItemTemplate>
                                    <asp:CheckBox ID="includeFilesCheckBox" runat="server" onclick="includeChanged()" />
                                    <asp:Label ID="filesLabel" runat="server" />
                                    <asp:Label ID="filesRealPathLabel" runat="server" Visible="false" />
                                    <asp:Label ID="filesVstsPathLabel" runat="server" Visible="false" />
                                </ItemTemplate>
                            </asp:TemplateField>
                            <asp:TemplateField HeaderText="Updated">
                                <ItemTemplate><asp:Label ID="UpdateDateLabel" runat="server" /></ItemTemplate>
                            </asp:TemplateField>
                        </Columns>
                    </asp:GridView>
                    <asp:GridView ID="ScriptsGrid" runat="server" AutoGenerateColumns="false" OnRowDataBound="ScriptsGrid_RowDataBound" OnSelectedIndexChanged="ScriptsGrid_SelectedIndexChanged">
                        <Columns>
                            <asp:TemplateField HeaderText="Connection">
                                <ItemTemplate>
                                    <asp:CheckBox ID="includeScriptsCheckBox" runat="server" onclick="includeChanged()" />
                                    <asp:Label ID="sqlScriptConnection" runat="server" />
                                </ItemTemplate>
                            </asp:TemplateField>
                            <asp:TemplateField HeaderText="Schema">
                                <ItemTemplate><asp:Label ID="sqlScriptSchema" runat="server" /></ItemTemplate>
                            </asp:TemplateField>
                            <asp:TemplateField HeaderText="Name">
                                <ItemTemplate>
                                    <asp:Label ID="sqlScriptNameLabel" runat="server" />
                                    <asp:Label ID="sqlScriptDB" runat="server" Visible="false" />
                                    <asp:Label ID="sqlScript" runat="server" Visible="false" />
                                </ItemTemplate>
                            </asp:TemplateField>
                            <asp:TemplateField HeaderText="Type">
                                <ItemTemplate><asp:Label ID="sqlScriptType" runat="server" /></ItemTemplate>
                            </asp:TemplateField>
                        </Columns>
                    </asp:GridView>
                </asp:Panel>
                <asp:Panel ID="WorkflowPreparationPanel" runat="server" style="display: none">
                    Preparing the workflow... <asp:CheckBox ID="WorkflowPreparedCheckBox" runat="server" Enabled="false" />
                </asp:Panel>
                <asp:Button ID="CancelButton" runat="server" Text="Cancel" OnClientClick="window.close(); return false;" />
                <asp:Button ID="OkButton" runat="server" Text="Check in to Azure DevOps" OnClientClick="return prepareAndCommit('HiddenButtonOkClick');" />
                <asp:Button ID="OKButtonGitHub" runat="server" Text="Commit to GitHub" OnClientClick="return prepareAndCommit('HiddenButtonOkGitHubClick');" />
                <asp:Button ID="HiddenButtonEnableOkBtn" runat="server" OnClick="HiddenButtonEnableOkBtn_Click" style="display: none" />
                <asp:Button ID="HiddenButtonOkClick" runat="server" OnClick="HiddenButtonOkClick_Click" style="display: none" />
                <asp:Button ID="HiddenButtonOkGitHubClick" runat="server" OnClick="HiddenButtonGitHubOkClick_Click" style="display: none" />
            </ContentTemplate>
        </asp:UpdatePanel>
        <asp:UpdateProgress ID="UpdateProgress1" runat="server" AssociatedUpdatePanelID="uPanelWorkItems">
            <ProgressTemplate>Working...</ProgressTemplate>
        </asp:UpdateProgress>
    </form>
</body>
</html>
