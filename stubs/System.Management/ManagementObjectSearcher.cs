// Stand-in for Windows' WMI (System.Management), compiled in on hosts other than Windows: it answers
// the two queries the library asks, Win32_USBHub and Win32_USBControllerDevice, from the USB devices
// that /sys/bus/usb/devices lists.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    internal class ManagementObject : Dictionary<string, object>
    {
    }

    internal class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    internal class ManagementObjectSearcher : IDisposable
    {
        private const string UsbDevices = "/sys/bus/usb/devices";
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var collection = new ManagementObjectCollection();
            foreach (string device in Directory.Exists(UsbDevices) ? Directory.GetDirectories(UsbDevices) : [])
            {
                string vid = Attribute(device, "idVendor"), pid = Attribute(device, "idProduct");
                if (vid == null || pid == null)
                    continue;
                string id = $@"USB\VID_{vid.ToUpperInvariant()}&PID_{pid.ToUpperInvariant()}\{Attribute(device, "serial") ?? Path.GetFileName(device)}";
                // Only these two exact query strings are answered, and any other text throws
                // NotSupportedException. Real WMI runs any WQL query, and each object here carries
                // just the one property named.
                collection.Add(query switch
                {
                    "SELECT * FROM Win32_USBHub" => new ManagementObject { ["DeviceID"] = id },
                    "SELECT * FROM Win32_USBControllerDevice" => new ManagementObject
                    {
                        ["Dependent"] = $@"\\{Environment.MachineName}\root\cimv2:Win32_PnPEntity.DeviceID=""{id.Replace(@"\", @"\\")}"""
                    },
                    _ => throw new NotSupportedException("The WMI stand-in does not answer " + query),
                });
            }
            return collection;
        }

        public void Dispose() { }

        private static string Attribute(string device, string name)
        {
            string file = Path.Combine(device, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
    }
}
