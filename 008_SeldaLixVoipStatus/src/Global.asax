<%@ Application Codebehind="Global.asax.cs" Inherits="SeldaLix.VoipStatus.MvcApplication" Language="C#" %>
