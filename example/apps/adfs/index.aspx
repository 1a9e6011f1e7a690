<%@ Page Language="C#" EnableSessionState="false" %>
<%-- AD FS's part in the example host: the sign-in result form that relying parties get, for the
     signed-in user. It holds a WS-Federation token (upn claim, or the claim that ?claim= names),
     or with ?saml=1 a SAML 2.0 response whose NameID is the user. --%>
<script runat="server">
    protected string Token()
    {
        string user = HttpUtility.HtmlEncode(User.Identity.Name);
        if (Request.QueryString["saml"] == "1")
        {
            string response = "<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\"><Assertion xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\">"
                + "<Subject><NameID>" + user + "</NameID></Subject></Assertion></samlp:Response>";
            return "<input type=\"hidden\" name=\"SAMLResponse\" value=\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(response)) + "\" />";
        }
        string token = "<t:RequestSecurityTokenResponse xmlns:t=\"http://schemas.xmlsoap.org/ws/2005/02/trust\"><t:RequestedSecurityToken>"
            + "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:1.0:assertion\"><saml:AttributeStatement>"
            + "<saml:Attribute AttributeName=\"" + HttpUtility.HtmlEncode(Request.QueryString["claim"] ?? "upn") + "\" AttributeNamespace=\"http://schemas.xmlsoap.org/ws/2005/05/identity/claims\">"
            + "<saml:AttributeValue>" + user + "</saml:AttributeValue></saml:Attribute>"
            + "</saml:AttributeStatement></saml:Assertion></t:RequestedSecurityToken></t:RequestSecurityTokenResponse>";
        return "<input type=\"hidden\" name=\"wresult\" value=\"" + HttpUtility.HtmlEncode(token) + "\" />";
    }

    protected override void OnLoad(EventArgs e)
    {
        Response.ContentType = "text/html";
        Response.Charset = "utf-8";
    }
</script>
<html><head><title>Working...</title></head><body>
<form method="POST" name="hiddenform" action="https://relying-party.example/">
<input type="hidden" name="wa" value="wsignin1.0" /><%= Token() %>
<noscript><p>Script is disabled. Click Submit to continue.</p><input type="submit" value="Submit" /></noscript>
</form></body></html>
