using System;
using System.Management;
using Microsoft.Samples.HyperV.Common;

namespace Microsoft.Samples.HyperV.Storage {
    /// <summary>
    /// Illustrates the use of WMI with the Hyper-V APIs to create virtual hard disks
    /// </summary>
    static class StorageCreateSample {
        /// <summary>
        /// Creates a VHD 
        /// </summary>
        /// <param name="VirtualHardDiskPath">
        /// The path to create the virtual hard disk.
        /// </param>
        internal static void CreateVirtualHardDisk(string ServerName, string VirtualHardDiskPath, string ParentPath, VirtualHardDiskType Type, VirtualHardDiskFormat Format, long FileSize, int BlockSize, int LogicalSectorSize, int PhysicalSectorSize) {
            // The server name becomes a UNC-style path, so "host" gives
            // "\\host\root\virtualization\v2"; the image management service is looked up in that
            // v2 namespace.
            ManagementScope serviceScope = new ManagementScope("\\\\" + ServerName + "\\root\\virtualization\\v2");
            VirtualHardDiskSettingData vhdSetting = new VirtualHardDiskSettingData(Type, Format, VirtualHardDiskPath, ParentPath, FileSize, BlockSize, LogicalSectorSize, PhysicalSectorSize);

            using (ManagementObject service = StorageUtilities.GetImageManagementService(serviceScope)) {
                using (ManagementBaseObject inParams = service.GetMethodParameters("CreateVirtualHardDisk")) {
                    // The disk settings are passed as embedded-instance text built against this
                    // service's path, not as a live object.
                    inParams["VirtualDiskSettingData"] = vhdSetting.GetVirtualHardDiskSettingDataEmbeddedInstance(ServerName, service.Path.Path);
                    using (ManagementBaseObject result = service.InvokeMethod("CreateVirtualHardDisk", inParams, null)) {
                        // The result is validated inside the using block, before it is disposed.
                        WmiUtilities.ValidateOutput(result, serviceScope);
                    }
                }
            }
        }
    }
}
