<%@ Application Language="C#" Inherits="Velrania.Server.WebViewer.ViewerApplication" %>
