<%@ Application Codebehind="Global.asax.cs" Inherits="MobileServices.WebApiApplication" Language="C#" %>
