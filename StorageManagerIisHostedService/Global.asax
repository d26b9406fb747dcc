<%@ Application Codebehind="Global.asax.cs" Inherits="StorageManagerIisHostedService.Global" Language="C#" %>
