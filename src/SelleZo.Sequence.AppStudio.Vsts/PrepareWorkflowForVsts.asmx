<%@ WebService Language="C#" CodeBehind="PrepareWorkflowForVsts.asmx.cs" Class="SelleZo.Sequence.AppStudio.Vsts.PrepareWorkflowForVsts" %>
