/*
 * Names one chart's application, device address and the channel columns that chart plots.
 */
namespace Website.MonitorDataService.Classes
{
    public class ChartInfo
    {
        public string ApplicationID;
        public string DeviceAddress;
        public string[] Channels;
    }
}
