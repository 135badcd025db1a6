// Stand-in for WMI (System.Management) on Mono, where every query throws NotImplementedException.
// It holds only what LicenseManager.GetMachineUuid calls and answers its one query,
// "SELECT UUID FROM Win32_ComputerSystemProduct", from this machine's own id:
// /sys/class/dmi/id/product_uuid where it can be read, else /etc/machine-id.
using System;
using System.IO;

namespace System.Management
{
    public sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObject[] Get()
        {
            if (!string.Equals((query ?? "").Trim(), "SELECT UUID FROM Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("WMI stand-in: unsupported query: " + query);

            foreach (string file in new string[] { "/sys/class/dmi/id/product_uuid", "/etc/machine-id" })
            {
                try
                {
                    string id = File.ReadAllText(file).Trim();
                    if (id.Length > 0) return new ManagementObject[] { new ManagementObject(id) };
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            return new ManagementObject[0];
        }

        public void Dispose()
        {
        }
    }

    public sealed class ManagementObject
    {
        private readonly string uuid;

        internal ManagementObject(string uuid)
        {
            this.uuid = uuid;
        }

        public object this[string propertyName]
        {
            get { return string.Equals(propertyName, "UUID", StringComparison.OrdinalIgnoreCase) ? uuid : null; }
        }
    }
}
