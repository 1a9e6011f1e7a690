using System;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using Microsoft.Web.Management.Client;
using Microsoft.Web.Management.Client.Win32;
using Microsoft.Web.Management.Server;

namespace Valnovan
{
    public sealed class ValnovanConfigModule : Microsoft.Web.Management.Client.Module
    {
        protected override void Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo)
        {
            base.Initialize(serviceProvider, moduleInfo);

            IControlPanel controlPanelService = (IControlPanel)GetService(typeof(IControlPanel));
            // The resource name has to match the embedded bitmap's manifest name exactly; if it
            // does not, the stream is null and the Bitmap constructor throws.
            Bitmap iconBitmap = new Bitmap(GetType().Assembly.GetManifestResourceStream("Valnovan.Resources.Valnovan.bmp"));

            controlPanelService.RegisterPage(new ModulePageInfo(this, typeof(ValnovanGenericHttpModPage), "Valnovan Security", "Configure the Valnovan Security Module", iconBitmap, iconBitmap));
            controlPanelService.RegisterPage(new ModulePageInfo(this, typeof(ValnovanRdWebModPage), "Valnovan Security: RD Web", "Configure the Valnovan Security RdWeb Module", iconBitmap, iconBitmap));
            controlPanelService.RegisterPage(new ModulePageInfo(this, typeof(ValnovanRpcModPage), "Valnovan Security: RD Gateway", "Configure the Valnovan Security RdGateway Module", iconBitmap, iconBitmap));
            controlPanelService.RegisterPage(new ModulePageInfo(this, typeof(ValnovanAdfsModPage), "Valnovan Security: ADFS", "Configure the Valnovan Security ADFS Module", iconBitmap, iconBitmap));
        }

        // NOTE: This function is called when navigation events occur, but does not appear able to modify the state of its arguments.
        //   There doesn't seem to be a way to invalidate the view or product an uneditable page for unsupported scopes.
        protected override bool IsPageEnabled(ModulePageInfo pageInfo)
        {
            if (!base.IsPageEnabled(pageInfo))
            {
                return false;
            }

            // A page is shown only when its type is the one GetConfigPageType picks for the
            // current scope, so at most one Valnovan page appears.
            Connection connection = (Connection)GetService(typeof(Connection));
            Type configuredPageType = GetConfigPageType(connection.ConfigurationPath);
            return (configuredPageType == pageInfo.PageType);
        }

        /// <summary>
        /// Maps an IIS configuration scope to the single Valnovan page it shows. Null means no page:
        /// server and file scopes, and anything unknown.
        /// </summary>
        private static Type GetConfigPageType(ManagementConfigurationPath path)
        {
            switch (path.PathType)
            {
                case ConfigurationPathType.Server:
                    return null;

                case ConfigurationPathType.Site:
                    return typeof(ValnovanGenericHttpModPage);

                case ConfigurationPathType.Application:
                    // The special pages apply only to these exact application paths under "Default
                    // Web Site". Each one also needs its role installed; otherwise the generic
                    // page is shown.
                    if (path.SiteName == "Default Web Site")
                    {
                        switch (path.ApplicationPath)
                        {
                            case "/RDWeb":
                                if (IisMgmt.IsRdWebInstalled())
                                {
                                    return typeof(ValnovanRdWebModPage);
                                }
                                break;

                            case "/Rpc":
                                if (IisMgmt.IsRdGatewayInstalled())
                                {
                                    return typeof(ValnovanRpcModPage);
                                }
                                break;

                            case "/adfs/ls":
                                if (IisMgmt.IsAdfsInstalled())
                                {
                                    return typeof(ValnovanAdfsModPage);
                                }
                                break;
                        }
                    }

                    // We'd like to show something to make it clear to the customer why they can't configure this module.
                    return typeof(ValnovanGenericHttpModPage);

                case ConfigurationPathType.File:
                    // We don't have a way to indicate anything in particular to remind the customer that this module is inert.
                    return null;

                default:
                    return null;
            }
        }
    }

    public sealed class ValnovanConfigProvider : ModuleProvider
    {
        public override Type ServiceType
        {
            get
            {
                return null;
            }
        }

        public override ModuleDefinition GetModuleDefinition(IManagementContext context)
        {
            // Name is this provider's registered name; the module is loaded by its
            // assembly-qualified type name.
            return new ModuleDefinition(Name, typeof(ValnovanConfigModule).AssemblyQualifiedName);
        }

        public override bool SupportsScope(ManagementScope scope)
        {
            // IIS Manager does not appear able to visually indicate why certain modules do not appear, but we still want to
            //   support it at all levels and allow an exception to be thrown if the configuration adds this module inappropriately.
            return true;
        }
    }

    // Used by web.config to specify the list of resources that can be loaded without requiring secondary auth.
    public class ValnovanConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("whitelistedResources", IsRequired=false)]
        public ResourcePathCollection WhitelistedResources
        {
            get
            {
                return (ResourcePathCollection)this["whitelistedResources"];
            }
        }

        [ConfigurationProperty("logoffResources", IsRequired=false)]
        public ResourcePathCollection LogoffResources
        {
            get
            {
                return (ResourcePathCollection)this["logoffResources"];
            }
        }

        [ConfigurationProperty("httpOnlyCookies", DefaultValue=true, IsRequired=false)]
        public bool HttpOnlyCookies
        {
            get
            {
                return (bool)this["httpOnlyCookies"];
            }
        }

        [ConfigurationCollectionAttribute(typeof(ResourcePath))]
        public class ResourcePathCollection : ConfigurationElementCollection
        {
            /// <summary>
            /// Applies to the whole list: entries are matched against the application-relative path
            /// instead of Request.Path.
            /// </summary>
            [ConfigurationProperty("isRelative", DefaultValue="false", IsRequired=false)]
            public bool IsRelative
            {
                get
                {
                    return (bool)this["isRelative"];
                }
            }

            protected override ConfigurationElement CreateNewElement()
            {
                return new ResourcePath();
            }

            /// <summary>
            /// Entries are keyed by "name", so a duplicate name in configuration is a configuration
            /// error.
            /// </summary>
            protected override Object GetElementKey(ConfigurationElement element)
            {
                return ((ResourcePath)element).Name;
            }
        }

        public class ResourcePath : ConfigurationElement
        {
            [ConfigurationProperty("name", IsRequired=true, IsKey=true)]
            public string Name
            {
                get
                {
                    return (string)this["name"];
                }
            }

            [ConfigurationProperty("resource", IsRequired=true, IsKey=false)]
            public string Resource
            {
                get
                {
                    return (string)this["resource"];
                }
            }
        }
    }
}
