/*
 * Builds a per-device list of channels from an application's rows. Each row becomes a DeviceInfo
 * whose address comes from the "deviceaddress" column. Each of seven fixed channel names becomes a
 * Channel carrying the alias from the matching "<name>alias" column. The disabled-channel list is
 * read once from the saved setup configuration. A channel matching an entry is left out unless
 * includeDisabled is set.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;

namespace Website.MonitorDataService.Classes
{
    public class ApplicationInfo
    {
        public string ApplicationID;
        public List<DeviceInfo> DeviceInfos = new List<DeviceInfo>();
        public ApplicationInfo() { }
        public ApplicationInfo(DataTable dt, Boolean includeDisabled)
        {
            // Reads the first row only, so an empty table throws here.
            ApplicationID = dt.Rows[0]["applicationid"].ToString();

            string[] channelNames =
            {
                "ch1","ch2","aux1","aux2","aux3","aux4","aux5"
            };

            // Loaded once, before the loop, so every row and channel is checked against the same
            // list. Get returns a default instance when no configuration file exists, and then
            // DisabledChannels is null.
            SetupProperties setupProperties = new SetupProperties().Get();




            foreach (DataRow row in dt.Rows)
            {
                DeviceInfo info = new DeviceInfo();

                foreach (string channelName in channelNames)
                {
                    info.DeviceAddress = row["deviceaddress"].ToString();
                    string alias = row[channelName + "alias"].ToString();

                    Boolean isDisabled = false;
                    if (setupProperties.DisabledChannels != null)
                    {
                        foreach (DisabledChannel chan in setupProperties.DisabledChannels)
                        {
                            // The name match ignores case, e.g. channel "ch1" matches a stored
                            // "CH1KWH". The address is compared as text, so a stored 5 matches "5"
                            // but not "05".
                            if (chan.DeviceAddress.ToString() == info.DeviceAddress && chan.ChannelName.ToUpper() == channelName.ToUpper()+"KWH")
                            {
                                isDisabled = true;
                            }
                        }
                    }

                    // Convert.ToInt32 throws if the address text is not a number.
                    Channel ch = new Channel(channelName, alias,Convert.ToInt32(info.DeviceAddress));
                    

                    // With includeDisabled every channel is kept; otherwise only channels that
                    // matched no entry.
                    if (includeDisabled)
                    {
                        info.channels.Add(ch);
                    }
                    else if (!isDisabled)
                    {
                        info.channels.Add(ch);
                    }


                }

                DeviceInfos.Add(info);
            }



        }
    }

    public class DeviceInfo
    {
        public string DeviceAddress;
        public List<Channel> channels = new List<Channel>();

        public DeviceInfo() { }
    }

    public class Channel
    {
        public string Name;
        public string Alias;
        public int DeviceAddress;

        private Channel() { }
        public Channel(string name, string alias, int deviceaddress)
        {
            this.Name = name;
            this.Alias = alias;
            this.DeviceAddress = deviceaddress;
        }
    }
}
