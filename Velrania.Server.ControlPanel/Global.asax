<%@ Application Codebehind="MvcApplication.cs" Inherits="Velrania.Server.ControlPanel.MvcApplication" Language="C#" %>
