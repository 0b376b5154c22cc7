/*
 * Declares the Windows user32 call that marks the current process as DPI-aware.
 */
using System.Runtime.InteropServices;

namespace ObraTo
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        internal static extern bool SetProcessDPIAware();
    }
}
