/*
 * Page type that binds the shared module page to the RPC module.
 */
using System;

namespace Valnovan
{
	public sealed class ValnovanRpcModPage : ValnovanHttpModPage
	{
		protected override Type ModuleType
		{
			get { return (typeof(ValnovanRpcMod)); }
		}
	}
}
