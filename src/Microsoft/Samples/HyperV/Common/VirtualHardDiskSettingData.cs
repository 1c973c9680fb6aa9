using System.Management;

namespace Microsoft.Samples.HyperV.Common
{
    /// <summary>
    /// Hyper-V's values of Msvm_VirtualHardDiskSettingData.Type.
    /// </summary>
    enum VirtualHardDiskType
    {
        DynamicallyExpanding = 3
    }

    /// <summary>
    /// Hyper-V's values of Msvm_VirtualHardDiskSettingData.Format.
    /// </summary>
    enum VirtualHardDiskFormat
    {
        Vhd = 2
    }

    /// <summary>
    /// The settings of a virtual hard disk, sent to the image management service as an embedded
    /// Msvm_VirtualHardDiskSettingData instance.
    /// </summary>
    class VirtualHardDiskSettingData
    {
        private VirtualHardDiskType type;
        private VirtualHardDiskFormat format;
        private string path;
        private string parentPath;
        private long maxInternalSize;
        private int blockSize;
        private int logicalSectorSize;
        private int physicalSectorSize;

        internal VirtualHardDiskSettingData(VirtualHardDiskType type, VirtualHardDiskFormat format, string path, string parentPath, long maxInternalSize, int blockSize, int logicalSectorSize, int physicalSectorSize)
        {
            this.type = type;
            this.format = format;
            this.path = path;
            this.parentPath = parentPath;
            this.maxInternalSize = maxInternalSize;
            this.blockSize = blockSize;
            this.logicalSectorSize = logicalSectorSize;
            this.physicalSectorSize = physicalSectorSize;
        }

        /// <summary>
        /// Builds the instance in the namespace of the service on that server and returns its
        /// CIM-XML text.
        /// </summary>
        internal string GetVirtualHardDiskSettingDataEmbeddedInstance(string serverName, string servicePath)
        {
            ManagementScope scope = new ManagementScope(@"\\" + serverName + @"\" + new ManagementPath(servicePath).NamespacePath);
            using (ManagementClass settingsClass = new ManagementClass(scope, new ManagementPath("Msvm_VirtualHardDiskSettingData"), null))
            using (ManagementObject settings = settingsClass.CreateInstance())
            {
                settings["Type"] = (ushort)type;
                settings["Format"] = (ushort)format;
                settings["Path"] = path;
                settings["ParentPath"] = parentPath;
                settings["MaxInternalSize"] = (ulong)maxInternalSize;
                settings["BlockSize"] = (uint)blockSize;
                settings["LogicalSectorSize"] = (uint)logicalSectorSize;
                settings["PhysicalSectorSize"] = (uint)physicalSectorSize;
                return settings.GetText(TextFormat.CimDtd20);
            }
        }
    }
}
