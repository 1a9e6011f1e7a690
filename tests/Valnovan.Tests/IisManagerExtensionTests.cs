/*
 * Opens the Valnovan page through an IIS Manager host object for site, application and folder
 * paths, and checks that its single button adds and removes the generic module in the matching
 * web.config. Each test first writes a fresh applicationHost.config with
 * IisMgmtTests.MakeApplicationHost, which points the environment at it, so the page edits files in
 * that temporary tree. ClickTwice shows the page in a real form, activates it, then clicks enable
 * and disable, checking the file and the button text after each click.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.Management.Client;
using Microsoft.Web.Management.Client.Win32;
using Valnovan.IisManager;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// Provider, module and page joined by the IIS Manager stand-in; needs an X display.
    /// </summary>
    public class IisManagerExtensionTests
    {
        private static ModulePage Open(ConfigurationPathType pathType, string site, string application, out ModulePageInfo pageInfo)
        {
            IisManagerHost host = new IisManagerHost(new ManagementConfigurationPath(pathType, site, application, ""));
            // Opens the page registered under the name Valnovan by the config provider; the result
            // is null where the provider offers no page, as at server scope.
            return host.OpenPage("Valnovan", typeof(ValnovanConfigProvider).AssemblyQualifiedName, out pageInfo);
        }

        [Theory]
        [InlineData(ConfigurationPathType.Site, "/", "site")]
        [InlineData(ConfigurationPathType.Application, "/app", "app")]
        public void ButtonTogglesTheGenericModuleInThatWebConfig(ConfigurationPathType pathType, string application, string folder)
        {
            // The site path maps to the site folder and /app to the app folder, as
            // MakeApplicationHost lays them out.
            string webConfig = Path.Combine(IisMgmtTests.MakeApplicationHost(), folder, "web.config");
            ModulePageInfo pageInfo;
            ModulePage page = Open(pathType, "Default Web Site", application, out pageInfo);
            Assert.Equal("Valnovan Security", pageInfo.Title);
            Assert.IsType<ValnovanGenericHttpModPage>(page);
            ClickTwice(page, webConfig);
        }

        /// <summary>
        /// IIS Manager can keep a page shown when the user moves on to a folder of the application.
        /// </summary>
        [Fact]
        public void ButtonOnAFolderShowsTheStateOfThatFoldersWebConfig()
        {
            string webConfig = Path.Combine(IisMgmtTests.MakeApplicationHost(), "app", "sub", "web.config");
            // Built and initialized directly with a folder path; /sub under the /app application
            // maps to app/sub.
            ModulePage page = new ValnovanGenericHttpModPage();
            ((IModulePage)page).Initialize(new Connection(new ManagementConfigurationPath(ConfigurationPathType.Folder, "Default Web Site", "/app", "/sub")));
            ClickTwice(page, webConfig);
        }

        private static void ClickTwice(ModulePage page, string webConfig)
        {
            using (Form window = new Form())
            {
                window.Controls.Add(page);
                // Shown in a form and activated, as IIS Manager would do, before the button is
                // read.
                window.Show();
                ((IModulePage)page).OnActivated(true);
                // Single throws unless the page has exactly one button.
                Button button = page.Controls.OfType<Button>().Single();
                Assert.Equal("Enable Valnovan Security Authentication Module", button.Text);

                button.PerformClick();
                // Exactly one module entry must be written, with the module's name and its
                // assembly-qualified type.
                XElement added = XDocument.Load(webConfig).Descendants("modules").Elements("add").Single();
                Assert.Equal("ValnovanGenericHttpMod", (string)added.Attribute("name"));
                Assert.Equal(typeof(ValnovanGenericHttpMod).AssemblyQualifiedName, (string)added.Attribute("type"));
                Assert.Equal("Disable Valnovan Security Authentication Module", button.Text);

                button.PerformClick();
                // The second click leaves no add entry under modules.
                Assert.Empty(XDocument.Load(webConfig).Descendants("modules").Elements("add"));
                Assert.Equal("Enable Valnovan Security Authentication Module", button.Text);
            }
        }

        [Fact]
        public void ServerScopeHasNoPage()
        {
            ModulePageInfo pageInfo;
            Assert.Null(Open(ConfigurationPathType.Server, null, "/", out pageInfo));
        }
    }
}
