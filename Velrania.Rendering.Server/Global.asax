<%@ Application Codebehind="Global.asax.cs" Inherits="Velrania.Rendering.Server.Global" Language="C#" %>
