using System;
using Common;

namespace SoftstarterBL
{
    /// <summary>
    /// The connected unit's clock. The unit counts seconds from 1970-01-01 on its own wall time,
    /// as its event time stamps do, so no time zone is applied.
    /// </summary>
    public class DeviceRtc
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        public DateTime GetTime()
        {
            return Epoch.AddSeconds(BLInterface.SSCommManager.GetSoftstarterTime());
        }

        public ResultCodeType SetTime(DateTime time)
        {
            return BLInterface.SSCommManager.SetSoftStarterTime((int)(time - Epoch).TotalSeconds);
        }
    }
}
