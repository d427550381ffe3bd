/*
 * Platform-invoke wrapper that opens files or devices through kernel32 CreateFile, plus a helper
 * that turns the last Win32 error into readable text.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Common {
    public static class WinApi {
        // Used for the CreateFile function parameter.
        public const uint FileFlagOverlapped = 0x40000000;

        /// <summary>
        /// SetLastError = true makes the runtime save the native error code, so GetLastErrorMessage
        /// can read it afterwards.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern SafeFileHandle CreateFile(
            string fileName,
            FileAccess desiredAccess,
            FileShare shareMode,
            IntPtr securityAttributes,
            FileMode creationDisposition,
            uint flags,
            IntPtr templateFile);

        public static string GetLastErrorMessage() {
            // Call this right after the failing native call, before any other SetLastError call
            // overwrites the saved code.
            var win32Exception = new Win32Exception(Marshal.GetLastWin32Error());
            return win32Exception.Message;
        }
    }
}
