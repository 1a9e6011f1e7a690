/*
 * Variant of the web module that answers every authentication request with 407 Proxy
 * Authentication Required and ends the request. Its settings come from the default registry key.
 */
using System;
using System.Web;
using System.Net;

namespace Valnovan
{
	internal class ValnovanRpcMod : ValnovanWebHttpMod
	{
		protected override bool ValnovanAuthenticateRequest(HttpContext context, string username, LogBuilder log)
		{
			context.Response.StatusCode = (int)HttpStatusCode.ProxyAuthenticationRequired;
			context.ApplicationInstance.CompleteRequest();
			return (false);
		}

		public override MachineConfiguration config
		{
			get
			{
				lock (this)
				{
					if (_config == null)
					{
						_config = new MachineConfiguration(DefaultConfigKeyPath);
					}
				}
				return (_config);
			}
		}
	}
}
