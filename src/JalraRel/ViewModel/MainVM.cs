/*
 * Watches for the device over USB, reads its current firmware version, fetches a version file and
 * a hex image over FTP, then streams the image to the device in 65-byte packets checked by
 * sequence numbers and checksums. A DispatcherTimer polls on the UI thread while the status is
 * NORMAL. On a match it fills the firmware-type list and moves to DEVICE_PLUG. Choosing a type
 * caches that type's version file in App.TempFolder, and the start command then runs
 * FtpFileDownload and RunUpgradeFW on worker threads, which push status back through the
 * dispatcher. The shared packNo counter must stay in step with the device: every sent packet and
 * every matched reply advances it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using GlobalClass;
using JalraRel.Base;
using JalraRel.Model;
using static JalraRel.Model.MainModel;

namespace JalraRel.ViewModel
{
    /// <summary>
    /// Bindable state and commands for the single update window; the UICurrentStatus setter doubles
    /// as the trigger that restarts USB searching.
    /// </summary>
    internal class MainVM : NotifyPropertyBase
    {
        private string _deviceName;
        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                if (_deviceName != value)
                {
                    SetProperty(ref _deviceName, value);
                }
            }
        }

        /// <summary>
        /// Device path returned by Get_USB_Device on the last successful probe; every later Open
        /// call reuses it, so the probes must run before any transfer.
        /// </summary>
        private string devicePath;
        /// <summary>
        /// Hex text such as "0x1A2B" taken from the version file, compared with the device's final
        /// checksum once the last packet is sent.
        /// </summary>
        private string finalChecksum;
        private string fileName;
        /// <summary>
        /// Sequence number shared by all device commands; SyncPackNo resets it to 0 and each send
        /// and matched reply moves it up by one.
        /// </summary>
        private int packNo;

        /// <summary>
        /// Nothing in this class assigns it, so the Change_To_* methods build 32-byte buffers led
        /// by 0x05.
        /// </summary>
        private bool isPS3 = false;

        public bool Searching;

        /// <summary>
        /// VID and PID are hex strings, parsed with Convert.ToInt32(..., 16) at each probe.
        /// </summary>
        List<APDeviceInfo> APROM_USB_LIST = new List<APDeviceInfo>() { };

        /// <summary>
        /// LDROM probe target; "5055" is parsed as hex, giving 0x5055, not decimal 5055.
        /// </summary>
        List<LDDeviceInfo> LDROM_USB_LIST = new List<LDDeviceInfo>() { new LDDeviceInfo() { VID = "5055", PID = "280F" } };

        /// <summary>
        /// Poll period for the device search; the tick handler stops the timer while it probes, so
        /// ticks never overlap.
        /// </summary>
        public DispatcherTimer Search_USB_Timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };

        TalviNo.USBDevice usbDevice = new TalviNo.USBDevice();


        TalviNo.NorsatiaFTP norsatiaFTP = new TalviNo.NorsatiaFTP();

        /// <summary>
        /// Prefix joined directly to FTP folder names, so it has to carry its own trailing
        /// separator when the folder name has none.
        /// </summary>
        private readonly string ftpServer = ConfigurationManager.AppSettings["FtpServer"];

        /// <summary>
        /// A process name such as "JalraRel_Beta" lowers to "jalrarel_beta", contains "beta", and
        /// so selects the beta version file everywhere.
        /// </summary>
        private bool isBeta = Process.GetCurrentProcess().ProcessName.ToLower().Contains("beta");

        /// <summary>
        /// Setting NORMAL goes through the setter, which starts the search timer; without this line
        /// no device would ever be found.
        /// </summary>
        public MainVM()
        {
            Search_USB_Timer.Tick += Search_USB_Timer_Tick;
            this.UICurrentStatus = UIStatus.NORMAL;
        }

        private string _windowsTitle = "JalraRel";
        public string WindowsTitle
        {
            get { return _windowsTitle; }
            set
            {
                if (_windowsTitle != value)
                {
                    SetProperty(ref _windowsTitle, value);
                }
            }
        }
        private string _promptText;
        public string PromptText
        {

            get { return _promptText; }
            set
            {
                if (_promptText != value)
                {
                    SetProperty(ref _promptText, value);
                }
            }
        }

        private string _latestVersion;
        public string LatestVersion
        {

            get { return _latestVersion; }
            set
            {
                if (_latestVersion != value)
                {
                    SetProperty(ref _latestVersion, value);
                }
            }
        }

        private string _currentVersion;
        public string CurrentVersion
        {

            get { return _currentVersion; }
            set
            {
                if (_currentVersion != value)
                {
                    SetProperty(ref _currentVersion, value);
                }
            }
        }

        private UIStatus _uiCurrentStatus;
        public UIStatus UICurrentStatus
        {

            get { return _uiCurrentStatus; }
            set
            {
                if (_uiCurrentStatus != value)
                {
                    SetProperty(ref _uiCurrentStatus, value);
                }

                // This switch runs even when the value did not change, so assigning NORMAL again
                // still restarts the timer and resets the prompt.
                switch (_uiCurrentStatus)
                {
                    case UIStatus.NORMAL:
                        Search_USB_Timer.Start();
                        PromptText = "搜尋中...";
                        break;
                    case UIStatus.DEVICE_PLUG:
                        break;
                    case UIStatus.FTP_DOWNLOAD:
                        break;
                    case UIStatus.DOWNLOAD_FAILED:
                        break;
                    case UIStatus.UPGRADE_FW:
                        break;
                    case UIStatus.UPGRADE_FW_FAILED:
                        break;
                    case UIStatus.UPGRADE_FW_FINISH:
                        break;
                }
            }
        }

        #region
        private UpgradeTypeClass _firmwareTypeSelected;
        public UpgradeTypeClass FirmwareTypeSelected
        {
            get
            {
                return _firmwareTypeSelected;
            }
            set
            {
                if (_firmwareTypeSelected != value)
                {
                    SetProperty(ref _firmwareTypeSelected, value);

                    // Rebuilding UpgradeTypes can clear the selection to null; there is then
                    // nothing to download.
                    if (_firmwareTypeSelected == null)
                    {
                        return;
                    }

                    string s_ver = isBeta ? _firmwareTypeSelected.FtpDeviceInfo.FtpBetaFile : _firmwareTypeSelected.FtpDeviceInfo.FtpFile;
                    // Every type names its version file alike, so it is saved under its FtpRoot.
                    string localVer = _firmwareTypeSelected.FtpDeviceInfo.FtpRoot + "_" + s_ver;

                    // The version file is downloaded only when no copy exists in App.TempFolder,
                    // so a cached copy is reused until the folder is cleared.
                    if (!File.Exists(App.TempFolder + @"\" + localVer))
                    {
                        if (!norsatiaFTP.GetFile(App.TempFolder, ftpServer + _firmwareTypeSelected.FtpDeviceInfo.FtpRoot, s_ver, localVer)) //Download VER.txt
                        {
                            UICurrentStatus = UIStatus.DOWNLOAD_FAILED;
                            return;
                        }
                    }

                    //get FW release version for GUI display
                    string versionspec = File.ReadLines(App.TempFolder + @"\" + localVer).Where(x => x.Substring(0, 2) != "--").FirstOrDefault().Split(',').Where(x => x.ToLower().Trim()[0] == 'v').FirstOrDefault();
                    // The version spec is appended to a fixed prefix; if no field starts with 'v',
                    // only the prefix and a space remain.
                    LatestVersion = "最新韌體不適用於當前版本 " + versionspec;

                }
            }
        }

        /// <summary>
        /// Replaced with a fresh collection on every device detection, which resets the selection
        /// the setter above reacts to.
        /// </summary>
        private ObservableCollection<UpgradeTypeClass> _upgradeTypes;
        public ObservableCollection<UpgradeTypeClass> UpgradeTypes
        {
            get { return _upgradeTypes; }
            set
            {
                if (_upgradeTypes != value)
                {
                    SetProperty(ref _upgradeTypes, value);
                }
            }
        }
        private string partNumber;

        /// <summary>
        /// Read once from ViewModelLocator.Pic when the view model is built; it never changes
        /// afterwards.
        /// </summary>
        private readonly string _deviceImg = ViewModelLocator.Pic;

        public string DeviceImg { get { return _deviceImg; } }

        /// <summary>
        /// Runs FtpFileDownload first and runs RunUpgradeFW only if it returns true; the results
        /// map to UPGRADE_FW_FINISH, UPGRADE_FW_FAILED or DOWNLOAD_FAILED. Both steps run on worker
        /// threads, which is why they switch status through the dispatcher. The getter builds a new
        /// command on every read.
        /// </summary>
        public ICommand ButtonStart { get { return new RelayCommand(async (x) => { UICurrentStatus = await Task.Run(() => FtpFileDownload()) ? await Task.Run(() => RunUpgradeFW()) ? UIStatus.UPGRADE_FW_FINISH : UIStatus.UPGRADE_FW_FAILED : UIStatus.DOWNLOAD_FAILED; }); } }

        /// <summary>
        /// Returning to NORMAL restarts the device search through the status setter.
        /// </summary>
        public ICommand ButtonConfirm { get { return new RelayCommand((x) => { UICurrentStatus = UIStatus.NORMAL; }); } }
        #endregion

        private void Search_USB_Timer_Tick(object sender, EventArgs e)
        {
            if (UICurrentStatus == UIStatus.NORMAL)
            {
                // The timer is stopped so a slow probe cannot be re-entered. It is restarted at
                // the end of the method unless a device was found and the method returned.
                Search_USB_Timer.Stop();
                foreach (APDeviceInfo apDeviceInfo in APROM_USB_LIST)
                {
                    string result = usbDevice.Get_USB_Device(Convert.ToInt32(apDeviceInfo.VID, 16), Convert.ToInt32(apDeviceInfo.PID, 16));

                    if (result != null)
                    {
                        devicePath = result;

                        Set_FWType_ComboBox();


                        UICurrentStatus = UIStatus.DEVICE_PLUG;

                        return;
                    }
                }

                // LDROM devices also get a sequence sync and a version read before the list is
                // shown; the version stays unset for the APROM path above.
                foreach (LDDeviceInfo ldDeviceInfo in LDROM_USB_LIST)
                {
                    string result = usbDevice.Get_USB_Device(Convert.ToInt32(ldDeviceInfo.VID, 16), Convert.ToInt32(ldDeviceInfo.PID, 16));

                    if (result != null)
                    {
                        devicePath = result;
                        // If the sync fails, the loop is left and the timer restarts below, so the
                        // next tick tries again.
                        if (!SyncPackNo())
                        {
                            break;
                        }

                        byte[] buf = GetFWInfo();
                        CurrentVersion = GetCurrentVersion(buf);

                        Set_FWType_ComboBox();
                        UICurrentStatus = UIStatus.DEVICE_PLUG;
                        return;
                    }
                }
            }

            Search_USB_Timer.Start();
        }

        /// <summary>
        /// Sends command 0xA6 with the low byte of packNo in slot 5 and waits for the reply that
        /// echoes packNo+1. Right after SyncPackNo the send uses 2, the reply must carry 3, and
        /// packNo ends at 4. Returns the reply, or null if the open or the write fails;
        /// ReadCheckPackNo can also return null.
        /// </summary>
        private byte[] GetFWInfo()
        {
            if (usbDevice.Open(devicePath))
            {
                byte[] buffer = new byte[65];
                buffer[1] = 0xA6;
                buffer[5] = (byte)packNo;
                buffer[9] = 0x5A;
                buffer[10] = 0x50;

                if (usbDevice.WriteByte(buffer))
                {
                    packNo++;
                    byte[] buf = ReadCheckPackNo(packNo);
                    packNo++;
                    usbDevice.Close();
                    return buf;
                }
                else
                {
                    usbDevice.Close();
                }
            }
            return null;
        }

        private string GetCurrentVersion(byte[] buf)
        {
            if (buf == null)
            {
                return null;
            }

            byte reg0xC0 = buf[48];
            byte reg0xBF = buf[47];
            byte reg0xBE = buf[46];
            byte reg0xBD = buf[45];

            if (reg0xC0 == 0xFF && reg0xBF == 0xFF && reg0xBE == 0xFF && reg0xBD == 0xFF || reg0xC0 == 0 && reg0xBF == 0 && reg0xBE == 0 && reg0xBD == 0)
            {
                return null;
            }
            if (reg0xBD != 0)
            {
                return String.Format("{0}.{1}.{2}.{3}", reg0xC0, reg0xBF, reg0xBE, reg0xBD);
            }
            else if (reg0xBE != 0 && reg0xBD == 0)
            {
                return String.Format("{0}.{1}.{2}", reg0xC0, reg0xBF, reg0xBE);
            }
            else
            {
                return String.Format("{0}.{1}", reg0xC0, reg0xBF);
            }
        }

        /// <summary>
        /// Depends on the version file cached by the FirmwareTypeSelected setter. With no
        /// selection, the property access throws, the message is shown and false is returned.
        /// </summary>
        private bool FtpFileDownload()
        {
            try
            {
                string s_ver = FirmwareTypeSelected.FtpDeviceInfo.FtpRoot + "_" + (isBeta ? FirmwareTypeSelected.FtpDeviceInfo.FtpBetaFile : FirmwareTypeSelected.FtpDeviceInfo.FtpFile);

                //skip comment line
                string[] dataArray = File.ReadAllLines(App.TempFolder + "\\" + s_ver).Where(x => x.Substring(0, 2) != "--").FirstOrDefault().Split(',');

                // This runs on a worker thread, so the bound status must be set through the
                // dispatcher.
                Application.Current.Dispatcher.Invoke(() => UICurrentStatus = UIStatus.FTP_DOWNLOAD);

                //checksum tag
                finalChecksum = dataArray.FirstOrDefault(x => x.ToLower().Trim()[0] == '0' && x.ToLower().Trim()[1] == 'x');


                //firmware file name
                fileName = Path.GetFileName(dataArray.FirstOrDefault(x => x.ToLower().Trim().Contains(".hex")));

                if (!File.Exists(App.TempFolder + @"\" + fileName))
                {
                    // The FTP folder is the directory part of the first field containing a
                    // backslash, here "\ZPFT-1800B", joined to ftpServer. As with the version
                    // file, an already cached image is not downloaded again.
                    if (!norsatiaFTP.GetFile(App.TempFolder, ftpServer + Path.GetDirectoryName(dataArray.FirstOrDefault(x => x.ToLower().Trim().Contains("\\"))), fileName))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Offers two fixed types. FtpRoot serves both as the FTP folder and as the prefix of the
        /// cached version file. A missing key in UpgradeTypeDictionary ends up in the message box.
        /// </summary>
        private void Set_FWType_ComboBox()
        {
            try
            {
                UpgradeTypes = new ObservableCollection<UpgradeTypeClass>() {
                    new UpgradeTypeClass() { TypeName = UpgradeTypeDictionary[UPGRADETYPE.TE], FtpDeviceInfo = new FtpDeviceInfo() { FtpRoot = "ZPFT-1800B", FtpFile = "VER.txt", FtpBetaFile = "VER_BETA.txt"} },
                    new UpgradeTypeClass() { TypeName = UpgradeTypeDictionary[UPGRADETYPE.Controller], FtpDeviceInfo = new FtpDeviceInfo() { FtpRoot = "ZPFT-1800BIF12", FtpFile = "VER.txt", FtpBetaFile = "VER_BETA.txt"} }
                };
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Order matters: find the LDROM device and refresh devicePath, stream the image, then send
        /// the closing command. MessageBox.Show is called here from the worker thread.
        /// </summary>
        private bool RunUpgradeFW()
        {
            Application.Current.Dispatcher.Invoke(() => UICurrentStatus = UIStatus.UPGRADE_FW);

            // With 500, up to 501 probe passes run about 10 ms apart before giving up.
            if (!Connect_To_LDROM(500))
            {
                MessageBox.Show(string.Format("{0} {1}", "未找到裝置", TalviNo.NativeMethods.GetLastError()));
                return false;
            }

            if (!StartUpgradeFW())
            {
                MessageBox.Show(string.Format("{0} {1}", "下載失敗", TalviNo.NativeMethods.GetLastError()));
                return false;
            }

            EndUpgradeFW();

            return true;
        }

        /// <summary>
        /// A null retry keeps polling every 100 ms until a device appears. Otherwise it gives up
        /// after retry+1 empty passes. On success devicePath is updated.
        /// </summary>
        private bool Connect_To_APROM(int? retry)
        {
            int count = 0;

            while (true)
            {
                System.Threading.Thread.Sleep(100);

                foreach (APDeviceInfo apDeviceInfo in APROM_USB_LIST)
                {
                    string result = usbDevice.Get_USB_Device(Convert.ToInt32(apDeviceInfo.VID, 16), Convert.ToInt32(apDeviceInfo.PID, 16));

                    if (result != null)
                    {
                        devicePath = result;
                        return true;
                    }
                }

                if (retry != null)
                {
                    count++;
                    if (count > retry)
                    {
                        break;
                    }
                }
            }
            return false;
        }

        private bool Connect_To_LDROM(int retry)
        {
            int count = 0;

            while (true)
            {
                foreach (LDDeviceInfo ldDeviceInfo in LDROM_USB_LIST)
                {
                    string result = usbDevice.Get_USB_Device(Convert.ToInt32(ldDeviceInfo.VID, 16), Convert.ToInt32(ldDeviceInfo.PID, 16));
                    if (result != null)
                    {
                        devicePath = result;
                        return true;
                    }
                }

                // The count rises only after a full pass finds nothing, so retry n allows n+1
                // passes and n sleeps.
                count++;

                if (count > retry)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Reads until a reply has bytes 0..2 equal to 1,1,2 and byte 4 equal to 192. It has no
        /// timeout and returns true only when such a reply arrives. A null read fails the first
        /// null-conditional test, so buf[4] is never reached on null.
        /// </summary>
        private bool CheckStatus()
        {
            while (true)
            {
                byte[] buf = usbDevice.ReadByte();

                if (buf?[0] == 1 && buf?[1] == 1 && buf?[2] == 2 && buf[4] == 192)
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Makes up to retry+1 reads, 50 ms apart. A reply counts when bytes 0..2 are 1,1,2, bit
        /// 0x10 of byte 4 is set and bit 0x20 is clear. Such a reply then means failure if bit 0x02
        /// is set and success otherwise.
        /// </summary>
        private bool CheckBCodeStatus(int retry)
        {
            int count = 0;

            do
            {
                System.Threading.Thread.Sleep(50);
                byte[] buf = usbDevice.ReadByte();
                Log(buf);

                if (buf?[0] == 1 && buf?[1] == 1 && buf?[2] == 2 && (buf?[4] & 0x10) == 0x10 && (buf?[4] & 0x20) == 0)
                {
                    if ((buf[4] & 0x02) != 0)
                    {
                        return false;
                    }
                    return true;
                }

                count++;
            }
            while (count <= retry);

            return false;
        }

        /// <summary>
        /// Adds up every byte; skipping zeros does not change the total.
        /// </summary>
        private int GetCheckSum(byte[] buffer)
        {
            int checksum = 0;
            buffer.Where(x => x != 0).ToList().ForEach(y => checksum += y);

            return checksum;
        }

        /// <summary>
        /// Resets the counter through SyncPackNo, which opens and closes the device itself, then
        /// reopens it for streaming. Each packet takes two sequence numbers, one for the reply and
        /// one for the next send. Every return path closes the device.
        /// </summary>
        private bool StartUpgradeFW()
        {
            SyncPackNo();
            if (usbDevice.Open(devicePath))
            {
                int load = 0;
                int process;

                byte[] file = ReadHexFile(App.TempFolder + "\\" + fileName);

                int totalLength = file.Length;

                int remainLength = totalLength;

                int offset = 0;

                byte[] buffer = new byte[65];
                while (true)
                {
                    System.Array.Clear(buffer, 0, buffer.Length);

                    // The first packet carries command 0xA0, packNo little-endian in slots 5-6,
                    // the 24-bit image length in slots 13-15, and the first 48 image bytes in
                    // slots 17-64.
                    if (offset == 0)
                    {
                        buffer[1] = 0xA0;
                        buffer[5] = (byte)(packNo & 0xFF);
                        buffer[6] = (byte)(packNo >> 8);
                        buffer[13] = (byte)(file.Length & 0xFF);
                        buffer[14] = (byte)(file.Length >> 8 & 0xFF);
                        buffer[15] = (byte)(file.Length >> 16 & 0xFF);
                        System.Array.Copy(file.SubArray(0, 48), 0, buffer, 17, 48);
                        remainLength -= 48;
                        offset += 48;
                    }
                    else
                    {
                        // Later packets carry 56 bytes in slots 9-64. For a 200-byte image the
                        // chunks are 48, 56, 56, then 40 padded with zeros, after which
                        // remainLength reaches -16 and the loop ends.
                        if (remainLength < 56)
                        {
                            buffer[5] = (byte)(packNo & 0xFF);
                            buffer[6] = (byte)(packNo >> 8);
                            System.Array.Copy(file.SubArray(offset, remainLength), 0, buffer, 9, remainLength);
                            remainLength -= 56;
                            offset += 56;
                        }
                        else
                        {
                            buffer[5] = (byte)(packNo & 0xFF);
                            buffer[6] = (byte)(packNo >> 8);
                            System.Array.Copy(file.SubArray(offset, 56), 0, buffer, 9, 56);
                            remainLength -= 56;
                            offset += 56;
                        }
                    }

                    if (usbDevice.WriteByte(buffer))
                    {
                        Log(buffer);

                        packNo++;

                        // Waits for the device to echo the incremented number; a null result means
                        // no matching reply, and the transfer is abandoned.
                        byte[] rBuffer = ReadCheckPackNo(packNo);

                        if (rBuffer == null)
                        {
                            usbDevice.Close();
                            return false;
                        }

                        if (remainLength <= 0)
                        {
                            // After the last packet the reply holds the device's running checksum
                            // in bytes 9-10, low byte first; it must equal the version file's
                            // value read as hex.
                            int checksum = rBuffer[9] + (rBuffer[10] << 8);

                            if (checksum != Convert.ToInt32(finalChecksum, 16))
                            {
                                MessageBox.Show("Upgrade Failed " + checksum.ToString("X4"),
                                                WindowsTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                                usbDevice.Close();
                                return false;
                            }
                            Application.Current.Dispatcher.Invoke(() => UICurrentStatus = UIStatus.UPGRADE_FW_ING_20);
                            packNo++;
                            usbDevice.Close();
                            return true;
                        }

                        // Packets before the last one are checked one by one against the reply's
                        // checksum echo; the last one is checked only through the total above.
                        if (!ConfirmChecksum(buffer, rBuffer))
                        {
                            MessageBox.Show("Unknown Error", WindowsTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                            usbDevice.Close();
                            return false;
                        }
                        packNo++;

                        // Progress runs from 0 to 20. At offset 104 of 200 it is 10, and status
                        // becomes UPGRADE_FW_ING + 10, sent only when the step changes.
                        process = (offset * 20) / totalLength;

                        if (load != process)
                        {
                            load = process;

                            Application.Current.Dispatcher.Invoke(() => UICurrentStatus = UIStatus.UPGRADE_FW_ING + process);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                usbDevice.Close();
                return false;
            }
            usbDevice.Close();
            return false;
        }

        /// <summary>
        /// Sends closing command 0xAB with the current packNo and reads no reply; the result is
        /// whether the write succeeded.
        /// </summary>
        private bool EndUpgradeFW()
        {
            if (!usbDevice.Open(devicePath))
            {
                return false;
            }
            byte[] buffer = new byte[65];
            buffer[1] = 0xAB;
            buffer[5] = (byte)(packNo & 0xFF);
            buffer[6] = (byte)(packNo >> 8);

            bool WriteReturn = usbDevice.WriteByte(buffer);
            usbDevice.Close();
            return WriteReturn;
        }

        /// <summary>
        /// Sends command 0xA4 with the start number in slots 5 and 9 and expects a reply echoing
        /// start+1. On success packNo ends at start+2, so 2 by default. On failure it is left at
        /// start or start+1, and Close runs even if Open failed.
        /// </summary>
        private bool SyncPackNo(int PackNo = 0)
        {
            if (usbDevice.Open(devicePath))
            {
                packNo = PackNo;
                byte[] buffer = new byte[65];
                buffer[1] = 0xA4;
                buffer[5] = (byte)packNo;
                buffer[9] = (byte)packNo;

                if (usbDevice.WriteByte(buffer))
                {
                    packNo++;
                    byte[] buf = ReadCheckPackNo(packNo);

                    if (buf != null)
                    {
                        packNo++;
                        usbDevice.Close();
                        return true;
                    }
                }
            }
            usbDevice.Close();
            return false;
        }

        /// <summary>
        /// Adds up all 65 written bytes, zero padding included, and compares the total with reply
        /// bytes 1-2 read low byte first. A total of 0x1234 must come back as 0x34, 0x12.
        /// </summary>
        private bool ConfirmChecksum(byte[] wBuffer, byte[] rBuffer)
        {
            int wChecksum = 0;
            foreach (byte item in wBuffer)
            {
                wChecksum = wChecksum + item;
            }

            int rChecksum = rBuffer[1] + (rBuffer[2] << 8);

            return wChecksum == rChecksum;
        }

        /// <summary>
        /// Reads the sequence number from reply bytes 5-7 as 24-bit little-endian. Null reads and
        /// replies with other numbers are both discarded and counted. After 501 such reads it
        /// returns null.
        /// </summary>
        private byte[] ReadCheckPackNo(int PackNo)
        {
            int count = 0;
            do
            {
                byte[] rBuffer = usbDevice.ReadByte();

                if (rBuffer == null)
                {
                    count++;
                }
                else
                {
                    int rPackNo = rBuffer[5] + (rBuffer[6] << 8) + (rBuffer[7] << 16);

                    if (rPackNo == PackNo)
                    {
                        return rBuffer;
                    }
                    else
                    {
                        count++;
                    }


                }
            } while (count <= 500);

            return null;
        }

        /// <summary>
        /// Parses Intel HEX text. Only data records (type "00" at characters 7-8) are kept. The
        /// leading colon, length, address and type (9 characters) and the trailing 2-character
        /// checksum are stripped. Record addresses are ignored, so data is joined in file order. A
        /// missing file gives null.
        /// </summary>
        private byte[] ReadHexFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            byte[] array = new byte[0];

            File.ReadLines(filePath).ToList().ForEach(x =>
            {
                if (x[7] == '0' && x[8] == '0')
                {
                    string raw = x.Remove(0, 9);
                    byte[] tempArray = raw.Remove(raw.Length - 2, 2).StringToByteArrayFastest();

                    array = array.Concat(tempArray).ToArray();

                }
            });


            return array;
        }

        /// <summary>
        /// Formats bytes as two-digit hex, adding extra spacing after every 8, "- " after every 16
        /// and a line break after every 32.
        /// </summary>
        private void Log(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString("X2") + "  ");
                if ((i + 1) % 8 == 0)
                {
                    sb.Append("    ");
                }
                if ((i + 1) % 16 == 0)
                {
                    sb.Append("- ");
                }
                if ((i + 1) % 32 == 0)
                {
                    sb.Append(Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Buffer size and first byte depend on isPS3: 49 bytes led by 0x01, otherwise 32 led by
        /// 0x05. It differs from Change_To_APROM only in slots 5 and 6.
        /// </summary>
        private bool Change_To_LDROM()
        {
            if (!usbDevice.Open(devicePath))
            {
                return false;
            }

            byte[] data = new byte[isPS3 ? 49 : 32];

            data[0] = isPS3 ? (byte)0x01 : (byte)0x05;
            data[1] = 0x06;
            data[2] = 0x04;
            data[3] = 0x89;
            data[4] = 0x66;
            data[5] = 0x57;
            data[6] = 0x4F;

            bool result = usbDevice.WriteByte(data);

            usbDevice.Close();

            return result;
        }

        /// <summary>
        /// Same framing as Change_To_LDROM with different values in slots 5 and 6; it reports only
        /// whether the write succeeded.
        /// </summary>
        private bool Change_To_APROM()
        {
            if (!usbDevice.Open(devicePath))
            {
                return false;
            }

            byte[] data = new byte[isPS3 ? 49 : 32];

            data[0] = isPS3 ? (byte)0x01 : (byte)0x05;
            data[1] = 0x06;
            data[2] = 0x04;
            data[3] = 0x89;
            data[4] = 0x66;
            data[5] = 0x74;
            data[6] = 0x6C;

            bool result = usbDevice.WriteByte(data);

            usbDevice.Close();

            return result;
        }
    }
}
