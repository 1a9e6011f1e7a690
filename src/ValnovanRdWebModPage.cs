/*
 * Page type that binds the shared module page to the RD Web module.
 */
using System;

namespace Valnovan
{
	public sealed class ValnovanRdWebModPage : ValnovanHttpModPage
	{
		protected override Type ModuleType
		{
			get { return (typeof(ValnovanRdWebMod)); }
		}
	}
}
