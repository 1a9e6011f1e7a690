using System;
using System.Windows.Forms;

namespace Valnovan
{
    public sealed class ValnovanGenericHttpModPage : ValnovanHttpModPage
    {
        protected override Type ModuleType
        {
            // Binds this IIS Manager page to ValnovanGenericHttpMod.
            get { return typeof(ValnovanGenericHttpMod); }
        }
    }
}
