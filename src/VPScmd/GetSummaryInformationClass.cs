/*
 * Prints summary information for virtual machines through Hyper-V's
 * Msvm_VirtualSystemManagementService in root\virtualization, which the constructor looks up once.
 * GetVirtualSystemSetting turns a VM name into its settings object, and GetSummaryInformation
 * sends the paths of such objects with a list of information codes, then prints one "label:value"
 * line per known code for each returned summary. Close disposes the service object, so it belongs
 * after the last call.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace VPScmd
{
    /// <summary>
    /// Prints the summary information of virtual systems.
    /// </summary>
    class GetSummaryInformationClass
    {
        private ManagementObject virtualSystemService;
        private ManagementScope scope;

        // Hyper-V's codes of RequestedInformation, with the summary property and its label.
        private static readonly Dictionary<uint, string[]> items = new Dictionary<uint, string[]>
        {
            { 0, new[] { "Name", "GUID" } },
            { 1, new[] { "ElementName", "名称" } },
            { 2, new[] { "CreationTime", "建立时间" } },
            { 3, new[] { "Notes", "备注" } },
            { 4, new[] { "NumberOfProcessors", "CPU个数" } },
            { 100, new[] { "EnabledState", "状态" } },
            { 101, new[] { "ProcessorLoad", "CPU使用率" } },
            { 103, new[] { "MemoryUsage", "内存使用" } },
            { 104, new[] { "Heartbeat", "心跳" } },
            { 105, new[] { "Uptime", "运行时间" } },
            { 109, new[] { "HealthState", "健康状态" } },
        };

        public GetSummaryInformationClass()
        {
            scope = new ManagementScope("root\\virtualization", null);
            virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
        }

        /// <summary>
        /// The VM's Msvm_VirtualSystemSettingData, or null.
        /// </summary>
        public ManagementObject GetVirtualSystemSetting(string vmName)
        {
            ManagementObject vm = Utility.GetTargetComputer(vmName, scope);
            // The settings InstanceID is "Microsoft:" followed by the computer system's Name, not
            // its ElementName. When no VM has that ElementName, vm is null and the indexer throws
            // NullReferenceException.
            return Utility.GetFirst(scope, string.Format("select * from Msvm_VirtualSystemSettingData where InstanceID = 'Microsoft:{0}'", vm["Name"]));
        }

        /// <summary>
        /// Each code in requestedInformation is sent to Hyper-V as given. Only codes found in items
        /// are printed, in the order of the array; any other code prints nothing.
        /// </summary>
        public void GetSummaryInformation(ManagementObject[] virtualSystemSettings, UInt32[] requestedInformation)
        {
            string[] settingPaths = new string[virtualSystemSettings.Length];
            for (int i = 0; i < settingPaths.Length; i++)
            {
                settingPaths[i] = virtualSystemSettings[i].Path.Path;
            }
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("GetSummaryInformation");
            inParams["SettingData"] = settingPaths;
            inParams["RequestedInformation"] = requestedInformation;

            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("GetSummaryInformation", inParams, null);
            // Only an immediate return value of 0 counts as success. A started job (4096) is not
            // waited for and is reported as a failure with its return value.
            if ((UInt32)outParams["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                foreach (ManagementBaseObject summary in (ManagementBaseObject[])outParams["SummaryInformation"])
                {
                    foreach (UInt32 requested in requestedInformation)
                    {
                        string[] item;
                        if (items.TryGetValue(requested, out item))
                        {
                            // item[0] is the summary property and item[1] its label. For example,
                            // codes {1, 4} print two lines per VM, the 名称 line and then the CPU个数
                            // line.
                            Console.WriteLine("{0}:{1}", item[1], summary[item[0]]);
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("获取VPS信息失败 {0}", outParams["ReturnValue"]);
            }
            inParams.Dispose();
            outParams.Dispose();
        }

        /// <summary>
        /// Only the service object is disposed. The scope and any settings objects already returned
        /// stay usable.
        /// </summary>
        public void Close()
        {
            virtualSystemService.Dispose();
        }
    }
}
