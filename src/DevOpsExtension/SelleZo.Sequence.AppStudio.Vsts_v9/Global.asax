<%@ Application Language="C#" Inherits="SelleZo.Sequence.AppStudio.Vsts_v9.Global" %>
