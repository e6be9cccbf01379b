<%@ Application Language="C#" Inherits="GarvaNia.EnterpriseLibrary.SampleWebApplication.Global" %>
