<%@ Application Codebehind="Global.asax.cs" Inherits="MdbStorageManagerWcfRestService.Global" Language="C#" %>
