/*
 * Gives the first IP-enabled network adapter on the local machine a static configuration through
 * Win32_NetworkAdapterConfiguration, with two addresses, two gateways and two DNS servers, all
 * fixed in the code. Each group of settings is applied by its own WMI method call, and the loop
 * stops after that first adapter.
 */
using System.Management;

namespace VPScmd
{
    class SETip
    {
        private static void SetNetworkAdapter()
        {
            ManagementBaseObject objNewIP = null;

            ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection objMOC = objMC.GetInstances();
            foreach (ManagementObject objMO in objMOC)
            {
                if ((bool)objMO["IPEnabled"])
                {
                    // Each WMI method has its own in-parameter object, so a fresh one is fetched
                    // for every call.
                    objNewIP = objMO.GetMethodParameters("EnableStatic");

                    // Set new IP address and subnet
                    objNewIP["IPAddress"] = new string[] { "192.168.16.248", "192.168.16.249" };
                    // Masks pair with the addresses by position, so both arrays must keep the same
                    // length.
                    objNewIP["SubnetMask"] = new string[] { "255.255.255.0", "255.255.255.0" };
                    objMO.InvokeMethod("EnableStatic", objNewIP, null);

                    // Set DefaultGateway
                    objNewIP = objMO.GetMethodParameters("SetGateways");
                    objNewIP["DefaultIPGateway"] = new string[] { "192.168.16.2", "192.168.16.254" };
                    objMO.InvokeMethod("SetGateways", objNewIP, null);

                    // Set DNS search order
                    objNewIP = objMO.GetMethodParameters("SetDNSServerSearchOrder");
                    objNewIP["DNSServerSearchOrder"] = new string[] { "211.97.168.129", "202.102.152.3" };
                    objMO.InvokeMethod("SetDNSServerSearchOrder", objNewIP, null);

                    // Only the first IP-enabled adapter in enumeration order is changed; any later
                    // adapters keep their settings.
                    break;
                }
            }
        }
    }
}
