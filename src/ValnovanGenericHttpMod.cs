/*
 * Adds web.config-driven behaviour from the "valnovan" section on top of ValnovanWebHttpMod. At
 * first initialization it copies the httpOnlyCookies setting into the shared bakery. Per request,
 * it matches the request path against the whitelistedResources and logoffResources lists, using
 * exact or trailing-slash prefix rules.
 */
using System;
using System.Web;
using System.Web.Configuration;

namespace Valnovan
{
    public class ValnovanGenericHttpMod : ValnovanWebHttpMod
    {
        protected override void InitializeOnce(HttpApplication application, LogBuilder warnings)
        {
            base.InitializeOnce(application, warnings);

            // Read once at initialization, so this setting is fixed until the module initializes
            // again. The per-request checks below use context.GetSection instead, which resolves
            // configuration for the request's path.
            ValnovanConfigSection section = (ValnovanConfigSection)WebConfigurationManager.GetSection("valnovan");
            if (section != null)
            {
                // The bakery is static, so this setting applies to every instance.
                ValnovanWebHttpMod._bakery.UseHttpOnly = section.HttpOnlyCookies;
            }
        }

        protected static bool IsResourceInCollection(HttpContext context, ValnovanConfigSection.ResourcePathCollection collection)
        {
            // IsRelative selects the path relative to the application instead of the full request
            // path, for every entry in the collection.
            string resource = (collection.IsRelative) ? GetRequestedResourceRelativeToApplication(context) : context.Request.Path;

            foreach (ValnovanConfigSection.ResourcePath element in collection)
            {
                // An entry ending in "/" matches as a prefix, so "/public/" matches
                // "/public/css/a.css". Any other entry needs an exact match, so "/login" does not
                // match "/login/".
                if (element.Resource.EndsWith("/"))
                {
                    if (!resource.StartsWith(element.Resource))
                    {
                        continue;
                    }
                    return true;
                }

                if (resource == element.Resource)
                {
                    return true;
                }
            }

            return false;
        }

        protected override bool IsRequestedResourceWhitelisted(HttpContext context, LogBuilder log)
        {
            // With no "valnovan" section, nothing is whitelisted.
            ValnovanConfigSection section = (ValnovanConfigSection)context.GetSection("valnovan");
            if ((section != null) && IsResourceInCollection(context, section.WhitelistedResources))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same matching rules as the whitelist, but over logoffResources.
        /// </summary>
        protected override bool ShouldRequestedResourceLogOff(HttpContext context, LogBuilder log)
        {
            ValnovanConfigSection section = (ValnovanConfigSection)context.GetSection("valnovan");
            if ((section != null) && IsResourceInCollection(context, section.LogoffResources))
            {
                return true;
            }

            return false;
        }

        public override MachineConfiguration config
        {
            get
            {
                // The same lock-guarded lazy creation as the other modules.
                lock (this)
                {
                    if (_config == null)
                        _config = new MachineConfiguration(DefaultConfigKeyPath);
                }
                return _config;
            }
        }
    }
}
