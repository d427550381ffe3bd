/*
 * Platform calls for opening files and devices through the Win32 CreateFile function and for
 * turning the last Win32 error code into a readable message. GetLastErrorMessage only gives a
 * useful result right after a failed CreateFile call on the same thread.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Common
{
    public static class WinApi
    {
        /// <summary>
        /// The Win32 FILE_FLAG_OVERLAPPED value; passing it in flags opens the handle for
        /// asynchronous I/O.
        /// </summary>
        public const uint FileFlagOverlapped = 0x40000000;

        /// <summary>
        /// SetLastError = true makes the runtime save the Win32 error code for
        /// Marshal.GetLastWin32Error. CharSet.Auto selects the Unicode entry point on current
        /// Windows versions. The FileAccess, FileShare and FileMode values are marshalled as 32-bit
        /// unsigned integers.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CreateFile")]
        public static extern SafeFileHandle CreateFile(
            string fileName,
            [MarshalAs(UnmanagedType.U4)] FileAccess desiredAccess,
            [MarshalAs(UnmanagedType.U4)] FileShare shareMode,
            IntPtr securityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
            uint flags,
            IntPtr templateFile);

        /// <summary>
        /// Возвращает последнее сообщение об ошибке, возникшей при взаимодействии с встроенной платформой
        /// </summary>
        /// <returns></returns>
        public static string GetLastErrorMessage()
        {
            // Reads the error code saved by the last platform call made with SetLastError on this
            // thread, so any other such call in between replaces it.
            int errno = Marshal.GetLastWin32Error();
            Win32Exception e = new Win32Exception(errno);
            return e.Message;
        }
    }
}
