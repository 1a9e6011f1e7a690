<%@ Page Language="C#" %>RD Web sign-in page
