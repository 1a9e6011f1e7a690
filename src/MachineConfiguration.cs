/*
 * Loads the module's settings from a key under HKEY_LOCAL_MACHINE into read-only properties and
 * throws if any required value is missing. Text values default to an empty string when absent, and
 * on/off flags are read as DWORD values. The list of hosts allowed insecure connections is read
 * only when such requests are permitted.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;

namespace Valnovan
{
	public class MachineConfiguration
	{
		private const string ValueName_IntegrationKey = "IKey";
		private const string ValueName_SecretKey = "SKey";
		private const string ValueName_ApiHost = "Host";
		private const string ValueName_SessionKey = "AKey";
		private const string ValueName_DebugLogging = "Debug";
		private const string ValueName_FailOpen = "FailOpen";
		private const string ValueName_UseUpnUsername = "UseUpnUsername";
		private const string ValueName_PermitInsecureRequests = "PermitInsecureRequests";
		private const string KeyName_AuthorizedInsecureHostList = "InsecureHostList";

		public string Host { get; private set; }
		public string IKey { get; private set; }
		public string SKey { get; private set; }
		public string AKey { get; private set; }
		/// <summary>
		/// Encodes AKey as UTF-8 anew on each read; AKey is non-empty once the constructor has
		/// returned, since an empty AKey throws.
		/// </summary>
		public byte[] AKeyBytes
		{
			get
			{
				return System.Text.Encoding.UTF8.GetBytes(this.AKey);
			}
		}
		public bool DebugLoggingEnabled { get; private set; }
		public bool FailOpen { get; private set; }
		public bool UseUpnUsername { get; private set; }
		public bool enableInsecureRequests { get; private set; }
		/// <summary>
		/// Stays null unless insecure requests are enabled and the host-list subkey exists.
		/// </summary>
		public string[] insecureConnectionTrustedHosts { get; private set; }

		public MachineConfiguration(string configurationKeyPath = "SOFTWARE\\Valnovan Security\\ValnovanIis")
		{
			using (RegistryKey keyHandle = Registry.LocalMachine.OpenSubKey(configurationKeyPath))
			{
				// When the key is missing, every text property stays null, so the checks below
				// throw for IKey first.
				if (keyHandle != null)
				{
					IKey = keyHandle.GetValue(ValueName_IntegrationKey, "").ToString();
					SKey = keyHandle.GetValue(ValueName_SecretKey, "").ToString();
					Host = keyHandle.GetValue(ValueName_ApiHost, "").ToString();
					AKey = keyHandle.GetValue(ValueName_SessionKey, "").ToString();
					DebugLoggingEnabled = this.SafeGetDwordEncodedBool(keyHandle, MachineConfiguration.ValueName_DebugLogging);
					FailOpen = this.SafeGetDwordEncodedBool(keyHandle, MachineConfiguration.ValueName_FailOpen);
					UseUpnUsername = this.SafeGetDwordEncodedBool(keyHandle, MachineConfiguration.ValueName_UseUpnUsername);
					enableInsecureRequests = this.SafeGetDwordEncodedBool(keyHandle, MachineConfiguration.ValueName_PermitInsecureRequests);

					if(enableInsecureRequests)
					{
						var hostList = new List<string>();
						RegistryKey insecureHostListKeyHandle = keyHandle.OpenSubKey(MachineConfiguration.KeyName_AuthorizedInsecureHostList, /* writable = */ false);
						if(insecureHostListKeyHandle != null)
						{
							// Each value in the InsecureHostList subkey is one host. Value names
							// are ignored, and values that are not strings, such as DWORDs, are
							// skipped.
							foreach(var valueName in insecureHostListKeyHandle.GetValueNames())
							{
								var entryValue = insecureHostListKeyHandle.GetValue(valueName);
								if(entryValue != null && entryValue is string)
								{
									hostList.Add(entryValue.ToString());
								}
							}
							insecureHostListKeyHandle.Close();

							this.insecureConnectionTrustedHosts = hostList.ToArray();

							// An empty list logs a warning event but does not stop construction.
							if(this.insecureConnectionTrustedHosts.Length == 0)
							{
								var builder = new LogBuilder();
								builder.AppendLine("Insecure access permitted for Valnovan authentication, but no hosts have been authorized for insecure access!");
								ValnovanBaseHttpMod.LogEvent(builder, EventLogEntryType.Warning);
							}
						}
					}
				}
			}

			// Required values are checked in the order IKey, SKey, AKey, Host, and the exception
			// names only the first one found empty.
			if (string.IsNullOrEmpty(IKey))
			{
				throw new Exception(string.Format("Valnovan configuration incomplete or missing:  {0}", MachineConfiguration.ValueName_IntegrationKey));
			}

			if (string.IsNullOrEmpty(SKey))
			{
				throw new Exception(string.Format("Valnovan configuration incomplete or missing:  {0}", MachineConfiguration.ValueName_SecretKey));
			}

			if (string.IsNullOrEmpty(AKey))
			{
				throw new Exception(string.Format("Valnovan configuration incomplete or missing:  {0}", MachineConfiguration.ValueName_SessionKey));
			}

			if (string.IsNullOrEmpty(Host))
			{
				throw new Exception(string.Format("Valnovan configuration incomplete or missing:  {0}", MachineConfiguration.ValueName_ApiHost));
			}
		}

		/// <summary>
		/// Reads a flag stored as a DWORD, where 0 gives false and any other number gives true. A
		/// missing value, a value of another type such as the string "1", or a read error yields
		/// defaultValue.
		/// </summary>
		private bool SafeGetDwordEncodedBool(RegistryKey keyHandle, string settingName, bool defaultValue = false)
		{
			object rawValue;
			bool convertedValue = defaultValue;
			try
			{
				rawValue = keyHandle.GetValue(settingName);
				if (rawValue != null && rawValue is int)
				{
					convertedValue = ((int)rawValue) != 0;
				}
			}
			catch
			{
			}
			return convertedValue;
		}
	}
}
