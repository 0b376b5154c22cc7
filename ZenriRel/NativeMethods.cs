/*
 * Exposes the user32 call that marks this process as DPI-aware to managed code.
 */
using System.Runtime.InteropServices;

namespace ZenriRel
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        internal static extern bool SetProcessDPIAware();
    }
}
