using System;
using System.Runtime.InteropServices;

namespace Torvobex
{
    internal static class SpeedLimiter
    {
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>
        /// Passes the flags to Windows' SetThreadExecutionState (1 keeps the machine from
        /// sleeping). Where that call does not exist it does nothing.
        /// </summary>
        public static void SetExecutionState(int flags)
        {
            try
            {
                SetThreadExecutionState((uint)flags);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
