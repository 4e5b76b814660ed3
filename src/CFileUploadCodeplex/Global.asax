<%@ Application Codebehind="Global.asax.cs" Inherits="CFileUploadCodeplex.MvcApplication" Language="C#" %>
