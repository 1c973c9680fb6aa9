using System;
using Microsoft.Samples.HyperV.Common;
using Microsoft.Samples.HyperV.Storage;

namespace VPScmd
{
    /// <summary>
    /// Creates a dynamically expanding VHD on the local server.
    /// </summary>
    class CreateDynamicVHD
    {
        const ulong Size1G = 1024 * 1024 * 1024;

        /// <summary>
        /// maxInternalSize is in GB. A failure throws from StorageCreateSample.
        /// </summary>
        public static void CreateDynamicVirtualHardDisk(string path, ulong maxInternalSize)
        {
            StorageCreateSample.CreateVirtualHardDisk("localhost", path, null, VirtualHardDiskType.DynamicallyExpanding, VirtualHardDiskFormat.Vhd, (long)(maxInternalSize * Size1G), 0, 0, 0);
            Console.WriteLine("建立VHD成功:" + path);
        }
    }
}
