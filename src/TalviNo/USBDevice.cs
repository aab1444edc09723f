using System;
using System.Linq;
using HidSharp;

namespace TalviNo
{
    /// <summary>
    /// One HID device, found by VID and PID, opened by its path, written and read one report at a
    /// time. Report ID is at [0] of every report.
    /// </summary>
    public class USBDevice
    {
        /// <summary>
        /// How long ReadByte waits for one input report, in milliseconds.
        /// </summary>
        private const int ReadTimeout = 10;

        private HidStream hidStream;

        /// <summary>
        /// The path of the first attached HID device with this VID and PID, or null.
        /// </summary>
        public string Get_USB_Device(int vid, int pid)
        {
            return DeviceList.Local.GetHidDevices(vid, pid).FirstOrDefault()?.DevicePath;
        }

        public bool Open(string devicePath)
        {
            HidDevice device = DeviceList.Local.GetHidDevices().FirstOrDefault(x => x.DevicePath == devicePath);

            if (device == null || !device.TryOpen(out hidStream))
            {
                return false;
            }
            hidStream.ReadTimeout = ReadTimeout;
            return true;
        }

        public void Close()
        {
            hidStream?.Close();
            hidStream = null;
        }

        public bool WriteByte(byte[] data)
        {
            try
            {
                hidStream.Write(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One input report, or null when none comes within ReadTimeout or the read fails.
        /// </summary>
        public byte[] ReadByte()
        {
            try
            {
                return hidStream.Read();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
