/*
 * Hooks the main window's Win32 message loop so that a device-change notification can reset the
 * view model's status to NORMAL. Window_Loaded registers the window handle for USB notifications
 * and installs DeviceChanged as a message hook. DeviceChanged ignores every message while a
 * firmware-upgrade status is shown or a search is running, and otherwise reacts only to message
 * 537 with wParam 0x8004.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace JalraRel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {

        public MainWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// This runs on Loaded because PresentationSource can supply an HwndSource only after the
        /// window is connected to one.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;

            GlobalClass.GlobalClass.RegisterUsbDeviceNotification(hwndSource.Handle);

            if (hwndSource == null)
                return;

            hwndSource.AddHook(DeviceChanged);
        }

        /// <summary>
        /// Called for each window message. It always returns IntPtr.Zero and never sets handled, so
        /// WPF still processes every message as usual.
        /// </summary>
        private IntPtr DeviceChanged(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {

            // Any UPGRADE_FW status or an active search blocks the reset. This stops a device
            // dropping or reconnecting during flashing or scanning from switching the UI back to
            // NORMAL partway through.
            if ((_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_FAILED) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_FINISH) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_1) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_2) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_3) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_4) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_5) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_6) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_7) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_8) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_9) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_10) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_11) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_12) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_13) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_14) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_15) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_16) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_17) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_18) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_19) ||
                (_mainVM.UICurrentStatus == GlobalClass.UIStatus.UPGRADE_FW_ING_20) ||
                _mainVM.Searching
                )
            {
                return IntPtr.Zero;
            }

            // Only message 537 is inspected, and within it only wParam 0x8004 changes state. Any
            // other wParam falls through to default and leaves the status as it is.
            if (msg == 537)
            {
                switch (wParam.ToInt32())
                {
                    case 0x8004:
                        _mainVM.UICurrentStatus = GlobalClass.UIStatus.NORMAL;
                        break;
                    default:
                        break;
                }

            }

            return IntPtr.Zero;
        }
    }
}
