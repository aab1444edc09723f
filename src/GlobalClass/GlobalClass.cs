using System;
using System.Runtime.InteropServices;

namespace GlobalClass
{
    /// <summary>
    /// Screen states of MainVM. UPGRADE_FW_ING to UPGRADE_FW_ING_20 stay consecutive, because the
    /// upgrade progress is UPGRADE_FW_ING plus its step.
    /// </summary>
    public enum UIStatus
    {
        NORMAL,
        DEVICE_PLUG,
        FTP_DOWNLOAD,
        DOWNLOAD_FAILED,
        UPGRADE_FW,
        UPGRADE_FW_FAILED,
        UPGRADE_FW_FINISH,
        UPGRADE_FW_ING,
        UPGRADE_FW_ING_1,
        UPGRADE_FW_ING_2,
        UPGRADE_FW_ING_3,
        UPGRADE_FW_ING_4,
        UPGRADE_FW_ING_5,
        UPGRADE_FW_ING_6,
        UPGRADE_FW_ING_7,
        UPGRADE_FW_ING_8,
        UPGRADE_FW_ING_9,
        UPGRADE_FW_ING_10,
        UPGRADE_FW_ING_11,
        UPGRADE_FW_ING_12,
        UPGRADE_FW_ING_13,
        UPGRADE_FW_ING_14,
        UPGRADE_FW_ING_15,
        UPGRADE_FW_ING_16,
        UPGRADE_FW_ING_17,
        UPGRADE_FW_ING_18,
        UPGRADE_FW_ING_19,
        UPGRADE_FW_ING_20,
    }

    /// <summary>
    /// The FTP folder of one firmware type and the names of its version files in it.
    /// </summary>
    public class FtpDeviceInfo
    {
        public string FtpRoot { get; set; }
        public string FtpFile { get; set; }
        public string FtpBetaFile { get; set; }
    }

    public class FtpOldDeviceInfo
    {
    }

    /// <summary>
    /// VID and PID in hex of a device running its application (APROM).
    /// </summary>
    public class APDeviceInfo
    {
        public string VID { get; set; }
        public string PID { get; set; }
    }

    /// <summary>
    /// VID and PID in hex of a device waiting in its bootloader (LDROM).
    /// </summary>
    public class LDDeviceInfo
    {
        public string VID { get; set; }
        public string PID { get; set; }
    }

    public static class GlobalClass
    {
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE notificationFilter, int flags);

        /// <summary>
        /// Sends WM_DEVICECHANGE for USB devices, arrival and removal, to the window hwnd.
        /// </summary>
        public static void RegisterUsbDeviceNotification(IntPtr hwnd)
        {
            DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE
            {
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_classguid = GUID_DEVINTERFACE_USB_DEVICE,
            };
            filter.dbcc_size = Marshal.SizeOf(filter);

            RegisterDeviceNotification(hwnd, ref filter, DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        /// <summary>
        /// A copy of length items of data from index on.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        /// <summary>
        /// The bytes of a string of hex digits, two digits a byte, upper or lower case.
        /// </summary>
        public static byte[] StringToByteArrayFastest(this string hex)
        {
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return result;
        }
    }
}
