/*
 * Creates a hidden Temp folder beside the running executable when the application starts, and
 * deletes that folder with all its contents when the application exits.
 */
using System.IO;
using System.Windows;
using System.Diagnostics;

namespace JalraRel
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            CheckTempFolderExist();
        }
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            if (Directory.Exists(TempFolder ?? ""))
            {
                Directory.Delete(TempFolder ?? "", true);
            }
        }
        /// <summary>
        /// Creates the folder only if it is missing, then marks it Hidden so it does not clutter
        /// the program directory.
        /// </summary>
        private void CheckTempFolderExist()
        {
            if (!Directory.Exists(TempFolder))
            {
                var temp = Directory.CreateDirectory(TempFolder);
                temp.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
        }

        /// <summary>
        /// Resolved once from the current process's main module, so TempFolder always sits next to
        /// the executable and ends in a backslash.
        /// </summary>
        private static string appFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        public static string TempFolder = appFolder + @"\Temp\";

    }

}
