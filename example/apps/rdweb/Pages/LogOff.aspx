<%@ Page Language="C#" %>RD Web signed off
