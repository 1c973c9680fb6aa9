using System;
using System.Management;

namespace VPScmd
{
    /// <summary>
    /// Finds a virtual switch and its ports by name, and deletes a switch port.
    /// </summary>
    class DeleteSwitchPortClass
    {
        protected ManagementScope scope;
        protected ManagementObject switchService;

        public DeleteSwitchPortClass()
        {
            scope = new ManagementScope("root\\virtualization", null);
            switchService = Utility.GetServiceObject(scope, "Msvm_VirtualSwitchManagementService");
        }

        /// <summary>
        /// The Msvm_VirtualSwitch with that ElementName, or null.
        /// </summary>
        public ManagementObject GetVirtualSwitch(string switchName)
        {
            return Utility.GetFirst(scope, string.Format("select * from Msvm_VirtualSwitch where ElementName = '{0}'", Utility.EscapeWql(switchName)));
        }

        /// <summary>
        /// The port of that switch whose ElementName is the friendly name it was created with, or null.
        /// </summary>
        public ManagementObject GetVirtualSwitchPort(ManagementObject virtualSwitch, string switchPortName)
        {
            return Utility.GetFirst(scope, string.Format("select * from Msvm_SwitchPort where SystemName = '{0}' and ElementName = '{1}'",
                Utility.EscapeWql(virtualSwitch["Name"] as string), Utility.EscapeWql(switchPortName)));
        }

        public void DeleteSwitchPort(ManagementObject switchPort)
        {
            ManagementBaseObject inParams = switchService.GetMethodParameters("DeleteSwitchPort");
            inParams["SwitchPort"] = switchPort.Path.Path;
            ManagementBaseObject result = switchService.InvokeMethod("DeleteSwitchPort", inParams, null);
            if ((UInt32)result["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                Console.WriteLine("删除虚拟交换端口成功");
            }
            else
            {
                Console.WriteLine("删除虚拟交换端口失败 {0}", result["ReturnValue"]);
            }
            inParams.Dispose();
            result.Dispose();
        }
    }
}
