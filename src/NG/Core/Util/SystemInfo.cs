/*
 * Looks up the processor name through a WMI query, returning a fixed fallback text instead of
 * throwing.
 */
using System.Management;

namespace Keysight.ObtPhysics.NG.Core.Util
{
    public class SystemInfo
    {
        public static string GetProcessorName()
        {
            try
            {
                using (var mcPU = new ManagementObjectSearcher("select * from Win32_Processor"))
                using (var mcCS = new ManagementObjectSearcher("select * from Win32_ComputerSystem"))  //wmic computersystem get TotalPhysicalMemory
                using (var mcMem = new ManagementObjectSearcher("select * from Win32_PhysicalMemory"))  //wmic memorychip get Capacity 
                {
                    // Returns the Name of the first processor the query yields.
                    foreach (ManagementObject mo in mcPU.Get())
                        return mo["Name"].ToString();                        
                }
            }
            catch
            {
            }
            // Reached when the query yields no processor or anything above throws, since the empty
            // catch swallows every exception.
            return "Processor not detected";
        }
    }
}
