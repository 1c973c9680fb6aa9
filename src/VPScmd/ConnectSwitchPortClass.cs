using System;
using System.Management;

namespace VPScmd
{
    /// <summary>
    /// Connects a switch port to the LAN endpoint of a VM's Ethernet port. The switch and port
    /// look-ups are those of DeleteSwitchPortClass.
    /// </summary>
    class ConnectSwitchPortClass : DeleteSwitchPortClass
    {
        /// <summary>
        /// The VM's first device of the class (Msvm_SyntheticEthernetPort or
        /// Msvm_EmulatedEthernetPort), or null when it has none.
        /// </summary>
        public ManagementObject GetVMEthernetPort(string vmName, string className)
        {
            ManagementObject vm = Utility.GetTargetComputer(vmName, scope);
            return Utility.First(vm.GetRelated(className));
        }

        /// <summary>
        /// The Msvm_VmLANEndpoint of the Ethernet port, or null.
        /// </summary>
        public ManagementObject GetVMLanEndPoint(ManagementObject ethernetPort)
        {
            return Utility.First(ethernetPort.GetRelated("Msvm_VmLANEndpoint"));
        }

        public void ConnectSwitchPort(ManagementObject switchPort, ManagementObject lanEndpoint)
        {
            ManagementBaseObject inParams = switchService.GetMethodParameters("ConnectSwitchPort");
            inParams["SwitchPort"] = switchPort.Path.Path;
            inParams["LANEndpoint"] = lanEndpoint.Path.Path;
            ManagementBaseObject result = switchService.InvokeMethod("ConnectSwitchPort", inParams, null);
            if ((UInt32)result["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                Console.WriteLine("连接虚拟交换端口成功");
            }
            else
            {
                Console.WriteLine("连接虚拟交换端口失败 {0}", result["ReturnValue"]);
            }
            inParams.Dispose();
            result.Dispose();
        }
    }
}
