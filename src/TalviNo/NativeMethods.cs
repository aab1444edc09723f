using System.Runtime.InteropServices;

namespace TalviNo
{
    public static class NativeMethods
    {
        /// <summary>
        /// The error code of the last failed Win32 call made with SetLastError.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
