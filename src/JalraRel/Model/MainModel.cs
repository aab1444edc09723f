/*
 * Defines the upgrade targets: the UPGRADETYPE enum, a static map from each of its three values to
 * a display string, and UpgradeTypeClass, which pairs a type name with two kinds of FTP device
 * info.
 */
using System.Collections.Generic;

namespace JalraRel.Model
{
    class MainModel
    {
        public MainModel() { }

        /// <summary>
        /// The map is static and mutable, so one instance is shared by all callers. Each enum value
        /// maps to text identical to its member name.
        /// </summary>
        public static Dictionary<UPGRADETYPE, string> UpgradeTypeDictionary = new Dictionary<UPGRADETYPE, string>()
        {
            {UPGRADETYPE.Controller, "Controller" },
            {UPGRADETYPE.TE,  "TE" },
            {UPGRADETYPE.Wheel, "Wheel"},

        };

        public class UpgradeTypeClass
        {
            private string _TypeName;
            private GlobalClass.FtpOldDeviceInfo _FtpOldDeviceInfo;
            private GlobalClass.FtpDeviceInfo _FtpDeviceInfo;
            public string TypeName
            {
                get { return _TypeName; }
                set { _TypeName = value; }
            }
            public GlobalClass.FtpOldDeviceInfo FtpOldDeviceInfo
            {
                get { return _FtpOldDeviceInfo; }
                set { _FtpOldDeviceInfo = value; }
            }
            public GlobalClass.FtpDeviceInfo FtpDeviceInfo
            {
                get { return _FtpDeviceInfo; }
                set { _FtpDeviceInfo = value; }
            }
        }


        public enum UPGRADETYPE
        {
            Controller = 0,
            TE = 1,
            Wheel = 2,
        }
    }
}
