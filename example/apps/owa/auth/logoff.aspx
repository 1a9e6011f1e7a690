<%@ Page Language="C#" %>OWA signed off
