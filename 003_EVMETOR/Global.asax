<%@ Application Codebehind="Global.asax.cs" Inherits="EVMETOR.WebApiApplication" Language="C#" %>
