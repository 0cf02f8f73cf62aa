using System.Management;
using System.Security.Cryptography;

namespace API_Inspector
{
    /// <summary>
    /// Identifies the machine for usage reports without sending the serial number itself.
    /// </summary>
    public class MachineInfo
    {
        public MachineInfo()
        {
        }

        /// <summary>
        /// The SHA-256 of the BIOS serial number as hex; the machine name stands in when WMI gives
        /// no serial.
        /// </summary>
        public static string GetSerialNumber()
        {
            string serial = string.Empty;
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
                foreach (var bios in searcher.Get())
                {
                    serial = bios["SerialNumber"]?.ToString()?.Trim() ?? string.Empty;
                    if (serial.Length > 0)
                        break;
                }
            }
            catch (Exception)
            {
                // WMI may be unavailable; the machine name is used instead.
            }

            if (serial.Length == 0)
                serial = Environment.MachineName;
            return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(serial)));
        }
    }
}
