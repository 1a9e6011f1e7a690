// Stand-in for Microsoft.Web.Management, IIS Manager's SDK, which is not served. Only the members
// the Valnovan extension calls are here, plus IModule and IModulePage, through which a host
// (stubs/IisManager) hands a module its service provider and a page its connection.
using System;
using System.Drawing;

namespace Microsoft.Web.Management.Client
{
    public enum ConfigurationPathType
    {
        Server,
        Site,
        Application,
        Folder,
        File
    }

    public sealed class ManagementConfigurationPath
    {
        public ManagementConfigurationPath(ConfigurationPathType pathType, string siteName, string applicationPath, string folderPath)
        {
            PathType = pathType;
            SiteName = siteName;
            ApplicationPath = applicationPath;
            FolderPath = folderPath;
        }

        public ConfigurationPathType PathType { get; private set; }
        public string SiteName { get; private set; }
        public string ApplicationPath { get; private set; }
        public string FolderPath { get; private set; }
    }

    public class Connection
    {
        public Connection(ManagementConfigurationPath configurationPath)
        {
            ConfigurationPath = configurationPath;
        }

        public ManagementConfigurationPath ConfigurationPath { get; private set; }
    }

    public sealed class ModuleInfo
    {
        public ModuleInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public sealed class ModulePageInfo
    {
        /// <summary>
        /// Keeps only the page type and title; the associated module, description and images are
        /// dropped, while the real class exposes them.
        /// </summary>
        public ModulePageInfo(Module associatedModule, Type pageType, string title, string description, Image smallImage, Image largeImage)
        {
            PageType = pageType;
            Title = title;
        }

        public Type PageType { get; private set; }
        public string Title { get; private set; }
    }

    public interface IControlPanel
    {
        void RegisterPage(ModulePageInfo pageInfo);
    }

    /// <summary>
    /// What IIS Manager calls on a module it has created.
    /// </summary>
    public interface IModule
    {
        void Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo);
        bool IsPageEnabled(ModulePageInfo pageInfo);
    }

    public abstract class Module : IModule
    {
        private IServiceProvider _serviceProvider;

        protected virtual void Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo)
        {
            _serviceProvider = serviceProvider;
        }

        protected virtual bool IsPageEnabled(ModulePageInfo pageInfo)
        {
            return true;
        }

        protected object GetService(Type serviceType)
        {
            return _serviceProvider.GetService(serviceType);
        }

        void IModule.Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo)
        {
            Initialize(serviceProvider, moduleInfo);
        }

        bool IModule.IsPageEnabled(ModulePageInfo pageInfo)
        {
            return IsPageEnabled(pageInfo);
        }
    }
}

namespace Microsoft.Web.Management.Client.Win32
{
    /// <summary>
    /// What IIS Manager calls on a page it shows.
    /// </summary>
    public interface IModulePage
    {
        void Initialize(Connection connection);
        void OnActivated(bool initialActivation);
    }

    public class ModulePage : System.Windows.Forms.ContainerControl, IModulePage
    {
        protected Connection Connection { get; private set; }

        protected virtual void OnActivated(bool initialActivation)
        {
        }

        void IModulePage.Initialize(Connection connection)
        {
            Connection = connection;
        }

        void IModulePage.OnActivated(bool initialActivation)
        {
            OnActivated(initialActivation);
        }
    }
}

namespace Microsoft.Web.Management.Server
{
    public enum ManagementScope
    {
        Server,
        Site,
        Application
    }

    public interface IManagementContext
    {
    }

    public sealed class ModuleDefinition
    {
        public ModuleDefinition(string name, string clientModuleTypeName)
        {
            Name = name;
            ClientModuleTypeName = clientModuleTypeName;
        }

        public string Name { get; private set; }
        public string ClientModuleTypeName { get; private set; }
    }

    public abstract class ModuleProvider
    {
        /// <summary>
        /// The name the provider is registered under; the host sets it.
        /// </summary>
        public string Name { get; set; }

        public abstract Type ServiceType { get; }

        public abstract ModuleDefinition GetModuleDefinition(IManagementContext context);

        public abstract bool SupportsScope(ManagementScope scope);
    }
}
