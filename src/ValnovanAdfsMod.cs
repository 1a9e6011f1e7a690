/*
 * Buffers every response in memory, then looks in HTML for a WS-Federation "wresult" or SAML
 * "SAMLResponse" hidden form field to learn which user just signed in. Before that page reaches
 * the browser, the user must also pass secondary authentication. BeginRequest installs a
 * ValnovanAdfsResponseFilter as Response.Filter and also stores it in context.Items. EndRequest
 * takes the filter back out, checks the buffered page, and either replays the bytes or withholds
 * them. One LogBuilder travels inside the filter, so both halves of a request log to one entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Valnovan
{
    public class ValnovanAdfsMod : ValnovanWebHttpMod
    {
        /// <summary>
        /// The lazy capture ends at the first following `" /&gt;`, so the attribute order, the
        /// quoting and the exact self-closing spacing must match this pattern or no token is found.
        /// </summary>
        private static Regex _WsFederationResponseRegex = new Regex("<input type=\"hidden\" name=\"wresult\" value=\"(.*?)\" />", RegexOptions.Compiled);
        /// <summary>
        /// Same page shape as the wresult pattern, but the captured value here is Base64 text,
        /// which GetUsernameFromSamlResponse decodes.
        /// </summary>
        private static Regex _SamlResponseRegex = new Regex("<input type=\"hidden\" name=\"SAMLResponse\" value=\"(.*?)\" />", RegexOptions.Compiled);

        /// <summary>
        /// BeginRequest must run before EndRequest for each request, because EndRequest expects to
        /// find the filter that BeginRequest stored.
        /// </summary>
        protected override void InitializeApplicationEventHandlers(HttpApplication application)
        {
            application.BeginRequest += Application_BeginRequest;
            application.EndRequest += Application_EndRequest;
        }

        /// <summary>
        /// This is a case-sensitive exact match on the "wa" query value, so "wsignout1.0" logs the
        /// user off but "WSIGNOUT1.0" or "wsignout1.0x" does not.
        /// </summary>
        protected override bool ShouldRequestedResourceLogOff(HttpContext context, LogBuilder log)
        {
            string wa = context.Request.QueryString["wa"];

            return !String.IsNullOrEmpty(wa) && (wa == "wsignout1.0");
        }

        private void Application_BeginRequest(Object source, EventArgs args)
        {
            HttpContext context = HttpContext.Current;
            // The filter takes this LogBuilder, so EndRequest can continue the same log.
            LogBuilder requestLog = new LogBuilder();

            try
            {
                LogContext(context, requestLog);

                requestLog.AppendLine("Attaching the response filter");

                Stream oldResponseFilter = context.Response.Filter;
                // From here on, output written by the handler collects in the filter's memory
                // stream and does not go to the client. Keying Items by the filter's type lets
                // EndRequest fetch it without relying on Response.Filter.
                context.Items[typeof(ValnovanAdfsResponseFilter)] = context.Response.Filter = new ValnovanAdfsResponseFilter(requestLog);
            }
            catch (Exception exception)
            {
                requestLog.AppendLine(String.Format("Caught exception while processing request: {0}", exception));

                LogEvent(requestLog, EventLogEntryType.Error);
                // The exception is rethrown after logging so the host still sees the failure.
                throw;
            }
        }

        private void Application_EndRequest(Object source, EventArgs args)
        {
            HttpContext context = HttpContext.Current;
            LogBuilder requestLog = new LogBuilder();

            try
            {
                // Discards pending response content, so the only body sent is what this method
                // writes back from the filter.
                context.Response.ClearContent();

                // EndRequest depends on BeginRequest having installed this filter; without it the
                // request ends with an exception. It is read from Items, since a host may drop
                // Response.Filter once the response has passed through it (Mono does).
                ValnovanAdfsResponseFilter filter = context.Items[typeof(ValnovanAdfsResponseFilter)] as ValnovanAdfsResponseFilter;
                if (filter == null)
                {
                    throw new Exception("Response filter is of an unexpected type");
                }
                // Replaces the fresh LogBuilder from above, which is used only if the filter
                // lookup fails.
                requestLog = filter.RequestLog;

                // Without this detach, writing the buffered bytes to OutputStream below would feed
                // them back into the same filter instead of sending them to the client.
                context.Response.Filter = null;

                // If we fail to handle the response for whatever reason, then behave as if the request succeeded -
                //   no secondary login and no change to the Valnovan cookie.
                bool writeBufferedResponse = true;

                // Only a 200 response with content type exactly "text/html" is inspected. A
                // redirect, an error page or other content is logged and then replayed unchanged.
                if (context.Response.StatusCode != 200)
                {
                    requestLog.AppendLine("Response has non-successful status: " + context.Response.Status);
                }
                else if (context.Response.ContentType != "text/html")
                {
                    requestLog.AppendLine("Response is not HTML content: " + context.Response.ContentType);
                }
                else
                {
                    // The charset check is a case-sensitive comparison, so "UTF-8" or an empty
                    // charset throws. The catch below then rethrows, and no buffered bytes are
                    // written.
                    if (context.Response.Charset != "utf-8")
                    {
                        throw new Exception("Cannot handle non-UTF8 HTML content!");
                    }

                    // On logoff the cookie is cleared and the buffered page is still written out.
                    if (ShouldRequestedResourceLogOff(context, requestLog))
                    {
                        requestLog.AppendLine("Resource is a logoff URI; clearing Valnovan cookie");
                        _bakery.ClearCookie(context);
                    }
                    else
                    {
                        string html = filter.GetBufferedResponseAsUTF8String();

                        // True means secondary authentication did not succeed, so the page
                        // carrying the sign-in token is kept from the client.
                        if (HandleSamlResponse(context, requestLog, html))
                        {
                            writeBufferedResponse = false;
                        }
                    }
                }

                if (writeBufferedResponse)
                {
                    // MemoryStream.WriteTo copies the whole buffer whatever the current Position
                    // is, so the earlier read in GetBufferedResponseAsUTF8String does not cut the
                    // output short.
                    if (filter.Length > 0)
                    {
                        requestLog.AppendDebugLine("Writing buffered response");
                        filter.WriteTo(context.Response.OutputStream);
                    }
                    else
                    {
                        requestLog.AppendDebugLine("Buffered response is empty");
                    }
                }

                LogEvent(requestLog, EventLogEntryType.Information);
            }
            catch (Exception exception)
            {
                requestLog.AppendLine(String.Format("Caught exception while processing request: {0}", exception));

                LogEvent(requestLog, EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns false in three cases: no token is found, the cookie already verifies for this
        /// username, or ValnovanAuthenticateRequest returns true. It returns true only when the
        /// token's user is neither cookie-verified nor authenticated.
        /// </summary>
        private bool HandleSamlResponse(HttpContext context, LogBuilder log, String html)
        {
            string username = GetUsernameFromAdfsResponse(html);
            if (String.IsNullOrEmpty(username))
            {
                log.AppendLine("SAML token not found in response");
                return false;
            }
            log.AppendLine(String.Format("Username from SAML token: {0}", username));

            if (_bakery.VerifyRequest(context, username, log))
            {
                return false;
            }

            if (ValnovanAuthenticateRequest(context, username, log))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries the WS-Federation field first and SAML second. An empty string means neither field
        /// appeared, while parse failures in the helpers propagate to EndRequest.
        /// </summary>
        private static string GetUsernameFromAdfsResponse(string html)
        {
            Match match = _WsFederationResponseRegex.Match(html);
            if (match.Success)
            {
                return GetUsernameFromWsFederationResponse(match.Groups[1].Value);
            }

            match = _SamlResponseRegex.Match(html);
            if (match.Success)
            {
                return GetUsernameFromSamlResponse(match.Groups[1].Value);
            }

            return String.Empty;
        }

        private static string GetUsernameFromWsFederationResponse(string encodedXml)
        {
            // The token sits inside an HTML attribute with its markup entity-encoded, so it must
            // be decoded before XML parsing.
            string rawXml = HttpUtility.HtmlDecode(encodedXml);

            XmlDocument xml = new XmlDocument();
            // A null XmlResolver stops LoadXml from fetching external DTDs or entities that the
            // token text refers to.
            xml.XmlResolver = null;
            xml.LoadXml(rawXml);

            // Claims are tried in a fixed priority, and the first non-empty value wins: Windows
            // account name, then upn, then UPN in the second namespace, then email address in both
            // namespaces.
            string username = GetSamlAttributeValue(xml, "http://schemas.microsoft.com/ws/2008/06/identity/claims", "windowsaccountname");
            if (!String.IsNullOrEmpty(username))
            {
                return username;
            }
            username = GetSamlAttributeValue(xml, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims", "upn");
            if (!String.IsNullOrEmpty(username))
            {
                return username;
            }
            username = GetSamlAttributeValue(xml, "http://schemas.xmlsoap.org/claims", "UPN");
            if (!String.IsNullOrEmpty(username))
            {
                return username;
            }
            username = GetSamlAttributeValue(xml, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims", "emailaddress");
            if (!String.IsNullOrEmpty(username))
            {
                return username;
            }
            username = GetSamlAttributeValue(xml, "http://schemas.xmlsoap.org/claims", "EmailAddress");
            if (!String.IsNullOrEmpty(username))
            {
                return username;
            }

            // Throwing here, instead of returning empty, sends the raw token into EndRequest's
            // error log, and the buffered page is not written.
            throw new Exception(String.Format("Unable to parse username from SAML token:\n\n{0}", rawXml));
        }

        /// <summary>
        /// Elements are matched by the qualified name "saml:Attribute", so a token using another
        /// prefix yields nothing. Only each attribute's first child is read, and it must be named
        /// "saml:AttributeValue" and hold non-empty text.
        /// </summary>
        private static string GetSamlAttributeValue(XmlDocument xml, String attributeNamespace, String attributeName)
        {
            foreach (XmlNode node in xml.GetElementsByTagName("saml:Attribute"))
            {
                if (node.Attributes != null)
                {
                    XmlAttribute attributeNamespaceAttr = node.Attributes["AttributeNamespace"];
                    XmlAttribute attributeNameAttr = node.Attributes["AttributeName"];
                    if ((attributeNamespaceAttr != null) && (attributeNameAttr != null)
                        && (attributeNamespaceAttr.Value == attributeNamespace)
                        && (attributeNameAttr.Value == attributeName))
                    {
                        XmlNode valueElement = node.FirstChild;
                        if ((valueElement != null) && (valueElement.Name == "saml:AttributeValue") && !String.IsNullOrEmpty(valueElement.InnerText))
                        {
                            return valueElement.InnerText;
                        }
                    }
                }
            }
            return String.Empty;
        }

        private static string GetUsernameFromSamlResponse(string encodedXml)
        {
            // Invalid Base64 throws FormatException, which reaches EndRequest's catch like any
            // other parse error.
            string rawXml = Encoding.UTF8.GetString(Convert.FromBase64String(encodedXml));

            XmlDocument xml = new XmlDocument();
            xml.XmlResolver = null;
            xml.LoadXml(rawXml);

            // Looks first for NameID in the SAML 2.0 protocol namespace. It then falls back to any
            // element whose qualified name is exactly "NameID", so a prefixed name such as
            // "saml:NameID" is not found by the second loop.
            foreach (XmlNode node in xml.GetElementsByTagName("NameID", "urn:oasis:names:tc:SAML:2.0:protocol"))
            {
                if (!String.IsNullOrEmpty(node.InnerText))
                {
                    return node.InnerText;
                }
            }

            foreach (XmlNode node in xml.GetElementsByTagName("NameID"))
            {
                if (!String.IsNullOrEmpty(node.InnerText))
                {
                    return node.InnerText;
                }
            }

            throw new Exception(String.Format("Unable to parse username from SAML token:\n\n{0}", rawXml));
        }

        public override MachineConfiguration config
        { 
            get
            {
                // The lock makes concurrent first reads create only one MachineConfiguration, and
                // later reads return the cached instance.
                lock (this)
                {
                    if (_config == null)
                    {
                        _config = new MachineConfiguration(DefaultConfigKeyPath);
                    }

                    return _config;
                }
            }
        }
    }
}
