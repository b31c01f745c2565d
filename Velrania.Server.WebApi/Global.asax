<%@ Application Inherits="Velrania.Server.WebApi.ApiApplication" Language="C#" %>
