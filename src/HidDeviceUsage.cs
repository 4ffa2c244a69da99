using System.Linq;
using HidSharp;

namespace CYRAREL
{
    /// <summary>
    /// Usage page and usage of the device's top-level collection, read from its report descriptor,
    /// where the first usage of the first device item is (usage page &lt;&lt; 16) | usage.
    /// </summary>
    public static class HidDeviceUsage
    {
        extension(HidDevice dev)
        {
            public int UsagePage => (int)(TopLevelUsage(dev) >> 16);
            public int Usage => (int)(TopLevelUsage(dev) & 0xFFFF);
        }

        private static uint TopLevelUsage(HidDevice dev) =>
            dev.GetReportDescriptor().DeviceItems[0].Usages.GetAllValues().First();
    }
}
