/*
 * An IIS Manager page with a single button that adds or removes the subclass's module in the web
 * configuration at the scope being viewed. Each click commits the change and then reads the
 * configuration again to relabel the button "Enable" or "Disable".
 */
using System;
using System.Windows.Forms;

namespace Valnovan
{
    public abstract class ValnovanHttpModPage : Microsoft.Web.Management.Client.Win32.ModulePage
    {
        /// <summary>
        /// The button's left and top offset within the page.
        /// </summary>
        protected static int cPageMargin = 20;

        protected Button _installButton;

        public ValnovanHttpModPage()
        {
            _installButton = new Button();
            _installButton.Click += OnInstall;
            _installButton.Left = cPageMargin;
            _installButton.AutoSize = true;
            _installButton.Top = cPageMargin;
            Controls.Add(_installButton);
        }

        protected override void OnActivated(Boolean initialActivation)
        {
            // The label is computed on first activation only, and OnInstall refreshes it after
            // each toggle.
            if (initialActivation)
            {
                UpdateUi();
            }
        }

        protected virtual void OnInstall(Object sender, EventArgs e)
        {
            using (Microsoft.Web.Administration.ServerManager serverManager = new Microsoft.Web.Administration.ServerManager())
            {
                // Combining site, application path and folder path targets the exact scope shown
                // in IIS Manager.
                Microsoft.Web.Administration.Configuration config =
                    serverManager.GetWebConfiguration(Connection.ConfigurationPath.SiteName, Connection.ConfigurationPath.ApplicationPath + Connection.ConfigurationPath.FolderPath);

                // Presence is tested by the short type name, while the added entry records the
                // assembly-qualified name.
                if (IisMgmt.HasHttpModule(config, ModuleType.Name))
                {
                    IisMgmt.RemoveHttpModule(config, ModuleType.Name);
                }
                else
                {
                    IisMgmt.AddHttpModule(config, ModuleType.Name, ModuleType.AssemblyQualifiedName);
                }

                // UpdateUi then opens a new ServerManager, so the label reflects what was actually
                // committed.
                serverManager.CommitChanges();
            }

            UpdateUi();
        }

        protected virtual void UpdateUi()
        {
            using (Microsoft.Web.Administration.ServerManager serverManager = new Microsoft.Web.Administration.ServerManager())
            {
                Microsoft.Web.Administration.Configuration config =
                    serverManager.GetWebConfiguration(Connection.ConfigurationPath.SiteName, Connection.ConfigurationPath.ApplicationPath + Connection.ConfigurationPath.FolderPath);

                if (IisMgmt.HasHttpModule(config, ModuleType.Name))
                {
                    // The label shows the action the next click performs.
                    _installButton.Text = "Disable " + ModuleDescription;
                }
                else
                {
                    _installButton.Text = "Enable " + ModuleDescription;
                }
            }
        }

        /// <summary>
        /// Each concrete page supplies the module type it toggles.
        /// </summary>
        protected abstract Type ModuleType { get; }

        protected virtual string ModuleDescription
        {
            get { return "Valnovan Security Authentication Module"; }
        }
    }
}
