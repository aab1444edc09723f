using System.Collections.Generic;

namespace JalraRel.Model
{
    class MainModel
    {
        public MainModel() { }

        /// <summary>
        /// Display name for each upgrade type. Indexing with an enum value missing here throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<UPGRADETYPE, string> UpgradeTypeDictonary = new Dictionary<UPGRADETYPE, string>()
        {
            {UPGRADETYPE.Controller, "Controller" },
            {UPGRADETYPE.TE,  "TE" },
            {UPGRADETYPE.Wheel, "Wheel"},

        };

        /// <summary>
        /// Pairs a display name with both the older and the current FTP device info for one upgrade
        /// type.
        /// </summary>
        public class UpgradeTypeClass
        {
            private string _TypeName;
            private GlobalClass.FtpOldDevcieInfo _FtpOldDevcieInfo;
            private GlobalClass.FtpDeviceInfo _FtpDeviceInfo;
            public string TypeName
            {
                get { return _TypeName; }
                set { _TypeName = value; }
            }
            public GlobalClass.FtpOldDevcieInfo FtpOldDevcieInfo
            {
                get { return _FtpOldDevcieInfo; }
                set { _FtpOldDevcieInfo = value; }
            }
            public GlobalClass.FtpDeviceInfo FtpDeviceInfo
            {
                get { return _FtpDeviceInfo; }
                set { _FtpDeviceInfo = value; }
            }
        }


        /// <summary>
        /// The numbers are explicit, so reordering members keeps each stored value.
        /// </summary>
        public enum UPGRADETYPE
        {
            Controller = 0,
            TE = 1,
            Wheel = 2,
        }
    }
}
