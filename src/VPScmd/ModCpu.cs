using System;
using System.Globalization;
using System.Management;

namespace VPScmd
{
    /// <summary>
    /// This class contains methods to modify processor settings
    /// </summary>
    class ModCpu
    {
        /// <summary>
        /// Sets the number of virtual processors and their limit.
        /// </summary>
        /// <param name="vmName">Name of the virtual machine</param>
        /// <param name="limitvalue">Limit of the processors, in thousandths of a processor</param>
        /// <param name="countvalue">Number of virtual processors</param>
        public void CPUCh(string vmName, string limitvalue, string countvalue)
        {
            Console.WriteLine("设置CPU...");

            ManagementScope scope = new ManagementScope("root\\virtualization", null);
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope,
                    "Msvm_VirtualSystemManagementService");

            ManagementObject vm = Utility.GetTargetComputer(vmName, scope);

            // The processor settings InstanceID starts with "Microsoft:" and the VM's Name.
            ManagementObject settings = new ModMeM().GetWmiObject("Msvm_ProcessorSettingData",
                string.Format(CultureInfo.InvariantCulture, "instanceId Like 'Microsoft:{0}%'", vm["name"] as string));

            settings["VirtualQuantity"] = countvalue;
            settings["Limit"] = limitvalue;
            string[] resourceSettings = new String[1];
            resourceSettings[0] = settings.GetText(TextFormat.CimDtd20);

            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("ModifyVirtualSystemResources");

            inParams["ComputerSystem"] = vm.Path.Path;
            inParams["ResourcesettingData"] = resourceSettings;

            ManagementBaseObject result = virtualSystemService.InvokeMethod("ModifyVirtualSystemResources", inParams, null);

            if ((UInt32)result["ReturnValue"] == Utility.JOBCREATED)
            {
                if (true == Utility.JobCompleted(result, scope))
                {
                    Console.WriteLine("CPU修改成功");
                }
                else
                {
                    Console.WriteLine("CPU修改失败");
                }
            }
            else if ((UInt32)result["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                Console.WriteLine("CPU修改成功");
            }
            else
            {
                Console.WriteLine("CPU修改失败,代码 : {0}", result["ReturnValue"]);
            }
        }
    }
}
