// Stand-in for IIS Manager: loads one module provider the way IIS Manager does and shows the page
// its module enables for a connection path, in a WinForms window (under Xvfb where there is no
// display). Nothing else of IIS Manager is here.
// Usage: mono IisManager.exe PROVIDER-NAME PROVIDER-TYPE [SITE [APPLICATION-PATH]]
// PROVIDER-TYPE is the assembly-qualified type name that administration.config lists; its
// assembly must be where Mono finds it (MONO_PATH).
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Web.Management.Client;
using Microsoft.Web.Management.Client.Win32;
using Microsoft.Web.Management.Server;

namespace Valnovan.IisManager
{
    public class IisManagerHost : IServiceProvider, IControlPanel, IManagementContext
    {
        private readonly Connection _connection;
        private readonly List<ModulePageInfo> _pages = new List<ModulePageInfo>();

        public IisManagerHost(ManagementConfigurationPath path)
        {
            _connection = new Connection(path);
        }

        [STAThread]
        public static int Main(string[] args)
        {
            ManagementConfigurationPath path = new ManagementConfigurationPath(
                args.Length > 3 ? ConfigurationPathType.Application : args.Length > 2 ? ConfigurationPathType.Site : ConfigurationPathType.Server,
                args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : "/", "");

            ModulePageInfo pageInfo;
            ModulePage page = new IisManagerHost(path).OpenPage(args[0], args[1], out pageInfo);
            if (page == null)
            {
                Console.WriteLine("No page is enabled for this connection");
                return 1;
            }

            Console.WriteLine("Showing page: {0}", pageInfo.Title);
            Form window = new Form { Text = pageInfo.Title, Width = 640, Height = 240 };
            page.Dock = DockStyle.Fill;
            window.Controls.Add(page);
            window.Shown += delegate { ((IModulePage)page).OnActivated(true); };
            Application.Run(window);
            return 0;
        }

        /// <summary>
        /// Creates the provider and its module, and the first page the module enables for the
        /// connection, handed its connection. Null when the scope or no page is supported.
        /// </summary>
        public ModulePage OpenPage(string providerName, string providerTypeName, out ModulePageInfo pageInfo)
        {
            pageInfo = null;
            ModuleProvider provider = (ModuleProvider)Activator.CreateInstance(Type.GetType(providerTypeName, true));
            provider.Name = providerName;
            if (!provider.SupportsScope(GetScope(_connection.ConfigurationPath.PathType)))
            {
                Console.WriteLine("The provider does not support this scope");
                return null;
            }

            ModuleDefinition definition = provider.GetModuleDefinition(this);
            IModule module = (IModule)Activator.CreateInstance(Type.GetType(definition.ClientModuleTypeName, true));
            module.Initialize(this, new ModuleInfo(definition.Name));

            foreach (ModulePageInfo registered in _pages)
            {
                try
                {
                    if (!module.IsPageEnabled(registered))
                        continue;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error in page {0}: {1}", registered.Title, e);
                    continue;
                }

                ModulePage page = (ModulePage)Activator.CreateInstance(registered.PageType);
                ((IModulePage)page).Initialize(_connection);
                pageInfo = registered;
                return page;
            }
            return null;
        }

        private static ManagementScope GetScope(ConfigurationPathType pathType)
        {
            if (pathType == ConfigurationPathType.Server)
                return ManagementScope.Server;
            return pathType == ConfigurationPathType.Site ? ManagementScope.Site : ManagementScope.Application;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IControlPanel))
                return this;
            if (serviceType == typeof(Connection))
                return _connection;
            return null;
        }

        public void RegisterPage(ModulePageInfo pageInfo)
        {
            _pages.Add(pageInfo);
        }
    }
}
