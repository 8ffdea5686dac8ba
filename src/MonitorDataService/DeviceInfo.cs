/*
 * Pairs a device address string with a list of Channel objects.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Data.SQLite;

namespace MonitorDataService
{
    public class DeviceInfo
    {
        public string DeviceAddress;
        /// <summary>
        /// Starts as an empty list, so callers can add channels without a null check.
        /// </summary>
        public List<Channel> channels = new List<Channel>();
    }
}
