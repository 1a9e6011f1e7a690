/*
 * Exercises IisMgmt's add, remove and has-module helpers against a web.config in a throwaway
 * applicationHost tree. MakeApplicationHost writes a config with one site holding a root
 * application and an /app application, points ServerManager at it through its environment
 * variable, and returns the folder. Change opens a ServerManager, runs the action on the /app
 * configuration and commits, so each call is one saved edit.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// IisMgmt on a real web.config through the Microsoft.Web.Administration stand-in.
    /// </summary>
    public class IisMgmtTests
    {
        internal static string MakeApplicationHost()
        {
            // A GUID-named temporary folder for each call keeps tests from sharing files; only the
            // app folder is created here.
            string folder = Path.Combine(Path.GetTempPath(), "valnovan-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "app"));
            string config = Path.Combine(folder, "applicationHost.config");
            File.WriteAllText(config,
                "<configuration><system.applicationHost><sites><site name=\"Default Web Site\" id=\"1\">" +
                "<application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"site\" /></application>" +
                "<application path=\"/app\"><virtualDirectory path=\"/\" physicalPath=\"app\" /></application>" +
                "</site></sites></system.applicationHost></configuration>");
            // This variable is process-wide, so the latest call decides the file that every
            // ServerManager opened afterwards in the process reads.
            Environment.SetEnvironmentVariable(ServerManager.ApplicationHostConfigVariable, config);
            return folder;
        }

        private static void Change(Action<Configuration> change)
        {
            using (ServerManager manager = new ServerManager())
            {
                change(manager.GetWebConfiguration("Default Web Site", "/app"));
                // Commits even when the action only reads.
                manager.CommitChanges();
            }
        }

        [Fact]
        public void AddRemoveAndHasChangeTheApplicationsWebConfig()
        {
            string folder = MakeApplicationHost();
            string webConfig = Path.Combine(folder, "app", "web.config");

            Change(config => IisMgmt.AddHttpModule(config, "ValnovanGenericHttpMod", "Valnovan.ValnovanGenericHttpMod, Valnovan"));
            // Adding twice leaves a single entry, so AddHttpModule must not duplicate a name that
            // is already present.
            Change(config => IisMgmt.AddHttpModule(config, "ValnovanGenericHttpMod", "Valnovan.ValnovanGenericHttpMod, Valnovan"));
            XElement[] added = XDocument.Load(webConfig).Descendants("modules").Elements("add").ToArray();
            Assert.Single(added);
            Assert.Equal("ValnovanGenericHttpMod", (string)added[0].Attribute("name"));
            // The entry is written with an empty preCondition attribute.
            Assert.Equal("", (string)added[0].Attribute("preCondition"));
            Change(config => Assert.True(IisMgmt.HasHttpModule(config, "ValnovanGenericHttpMod")));

            Change(config => IisMgmt.RemoveHttpModule(config, "ValnovanGenericHttpMod"));
            // Removing a module that is no longer there does not throw.
            Change(config => IisMgmt.RemoveHttpModule(config, "ValnovanGenericHttpMod"));
            Assert.Empty(XDocument.Load(webConfig).Descendants("modules").Elements("add"));
            Change(config => Assert.False(IisMgmt.HasHttpModule(config, "ValnovanGenericHttpMod")));
        }
    }
}
