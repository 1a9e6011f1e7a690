using System;
using System.Windows.Forms;

namespace Valnovan
{
    public sealed class ValnovanAdfsModPage : ValnovanHttpModPage
    {
        /// <summary>
        /// Binds this IIS Manager page to ValnovanAdfsMod.
        /// </summary>
        protected override Type ModuleType
        {
            get { return typeof(ValnovanAdfsMod); }
        }
    }
}
