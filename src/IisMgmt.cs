using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using Microsoft.Web.Administration;

namespace Valnovan
{
	/// <summary>
	/// Helpers that edit the IIS module list and detect installed server features. Detection
	/// returns false when a lookup fails instead of throwing.
	/// </summary>
	static class IisMgmt
	{
		/// Adds a new <add> element to the Configuration's collection of server modules.
		/// If a module with the provided name already exists, this function removes it first.
		public static void AddHttpModule(Configuration config, string name, string type)
		{
			// Removing first keeps one entry per name, so calling this again replaces the entry
			// instead of adding a duplicate.
			try {
				RemoveHttpModule(config, name);
			} catch {
				// Ignore any exceptions, usually if the modules don't exist.
			}

			ConfigurationElementCollection modulesCollection = config.GetSection("system.webServer/modules").GetCollection();
			ConfigurationElement add = modulesCollection.CreateElement("add");
			add.Attributes["name"].Value = name;
			add.Attributes["type"].Value = type;
			// An empty precondition makes IIS run the module for every request, not only managed
			// ones.
			add.Attributes["preCondition"].Value = "";	// Clear the default precondition so our module will be run for all requests.
			modulesCollection.Add(add);
		}

		public static void RemoveHttpModule(Configuration config, string name)
		{
			ConfigurationElementCollection modulesCollection = config.GetSection("system.webServer/modules").GetCollection();
			ConfigurationElement module_found = null;
			// If several entries share the name, only the last match is removed.
			foreach (ConfigurationElement elem in modulesCollection) {
				if (((string)elem.Attributes["name"].Value).ToString() == name) {	// Note: Checking .Name doesn't work.
					module_found = elem;
				}
			}
			if (module_found != null) {
				modulesCollection.Remove(module_found);	// Note: Deleting the element while enumerating breaks Remove().
			}
		}

		public static bool HasHttpModule(Configuration config, string name)
		{
			// Any exception, including one from an entry without a name, ends the search and
			// reports false.
			try {
				ConfigurationElementCollection modulesCollection = config.GetSection("system.webServer/modules").GetCollection();
				foreach (ConfigurationElement elem in modulesCollection) {
					if (((string)elem.Attributes["name"].Value).ToString() == name) {	// Note: Checking .Name doesn't work.
						return true;
					}
				}
			} catch {
				// Ignore any exceptions, usually if the modules don't exist.
			}
			return false;
		}

		// From http://www.iis.net/learn/web-hosting/configure-servers-in-bulk-using-powershell-and-iis-recommendations
		private static uint IIS_ROLEID = 2;
		private static uint ADFS_ROLEID = 8;
		private static uint IIS_ASP_NET_ROLEID = 148;
		private static uint IIS_ASP_NET45_ROLEID = 413;
		private static uint RD_GATEWAY_ROLEID = 132;
		private static uint RD_WEB_ROLEID = 134;

		/// <summary>
		/// Looks for the ID among the Win32_ServerFeature instances reported by WMI. Only
		/// ManagementException is caught; other exceptions reach the caller.
		/// </summary>
		private static bool HasServerFeatureById(UInt32 roleId)
		{
			try {
				using (ManagementClass mc = new ManagementClass("Win32_ServerFeature"))
				using (ManagementObjectCollection instances = mc.GetInstances())
				foreach (ManagementObject mo in instances)
				{
					using (mo)
					if ((UInt32)mo["ID"] == roleId)
						return true;
				}
			} catch (ManagementException err) {
				Console.WriteLine("Fail: {0}", err);
			}
			return false;
		}

		// Checks whether AD FS is installed on the current computer
		public static bool IsAdfsInstalled()
		{
			// The feature ID is tried first. Otherwise AD FS counts as installed if Default Web
			// Site has an /adfs/ls application.
			if (HasServerFeatureById(ADFS_ROLEID))
				return true;
			try
			{
				using (ServerManager mgr = new ServerManager()) {
					return (mgr.Sites["Default Web Site"].Applications["/adfs/ls"] != null);
				}
			} catch {
				return false;
			}
		}

		// Checks whether Exchange ActiveSync service is installed on the current computer
		public static bool IsExchangeActiveSyncInstalled()
		{
			// These application checks look only at Default Web Site, so an application hosted on
			// another site reports false.
			try
			{
				using (ServerManager mgr = new ServerManager())
				{
					return (mgr.Sites["Default Web Site"].Applications["/Microsoft-Server-ActiveSync"] != null);
				}
			}
			catch
			{
				return false;
			}
		}

		// Checks whether Exchange Web Services are installed on the current computer
		public static bool AreExchangeWebServicesInstalled()
		{
			try
			{
				using (ServerManager mgr = new ServerManager())
				{
					return (mgr.Sites["Default Web Site"].Applications["/EWS"] != null);
				}
			}
			catch
			{
				return false;
			}
		}

		// Checks whether Exchange Outlook Web Access is installed on the current computer
		public static bool IsOutlookWebAccessInstalled()
		{
			try
			{
				using (ServerManager mgr = new ServerManager())
				{
					return (mgr.Sites["Default Web Site"].Applications["/owa"] != null);
				}
			}
			catch
			{
				return false;
			}
		}

		// Checks whether Exchange Control Panel is installed on the current computer
		public static bool IsExchangeControlPanelInstalled() {
			try {
				using (ServerManager mgr = new ServerManager()) {
					return (mgr.Sites["Default Web Site"].Applications["/ecp"] != null);
				}
			} catch {
				return false;
			}
		}

		// Checks whether IIS is installed on the current computer
		public static bool IsIisInstalled()
		{
			return HasServerFeatureById(IIS_ROLEID);
		}

		// Checks whether IIS+ASP.NET is installed on the current computer
		public static bool IsIisAspNetInstalled()
		{
			return HasServerFeatureById(IIS_ASP_NET_ROLEID);
		}

		// Checks whether RD Gateway is installed on the current computer
		public static bool IsRdGatewayInstalled()
		{
			return HasServerFeatureById(RD_GATEWAY_ROLEID);
		}

		// Checks whether RD Web is installed on the current computer
		public static bool IsRdWebInstalled()
		{
			return HasServerFeatureById(RD_WEB_ROLEID);
		}

		// Checks whether RPC over HTTP is installed on the current computer
		public static bool IsRpcOverHttpInstalled()
		{
			try
			{
				using (ServerManager mgr = new ServerManager())
				{
					return (mgr.Sites["Default Web Site"].Applications["/Rpc"] != null);
				}
			}
			catch
			{
				return false;
			}
		}
	}
}
