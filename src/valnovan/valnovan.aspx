<%@ Page Language="C#" Inherits="Valnovan.ValnovanPage" EnableSessionState="false" %>
