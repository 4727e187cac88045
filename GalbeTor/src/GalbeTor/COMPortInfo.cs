using System.Collections.Generic;
using Microsoft.Win32;

namespace GalbeTor
{
    /// <summary>
    /// One serial port of this machine, as Windows lists it under
    /// HKEY_LOCAL_MACHINE\HARDWARE\DEVICEMAP\SERIALCOMM.
    /// </summary>
    internal class COMPortInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Each value's data is a port name such as COM3, and its value name the device that owns
        /// the port. Without the key the list is empty.
        /// </summary>
        public static List<COMPortInfo> GetCOMPortsInfo()
        {
            List<COMPortInfo> comPortInfoList = new List<COMPortInfo>();
            using (RegistryKey serialCommKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
            {
                if (serialCommKey != null)
                {
                    foreach (string valueName in serialCommKey.GetValueNames())
                    {
                        comPortInfoList.Add(new COMPortInfo { Name = serialCommKey.GetValue(valueName) as string, Description = valueName });
                    }
                }
            }
            return comPortInfoList;
        }
    }
}
