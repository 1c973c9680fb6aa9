/*
 * Checks the commands that build and change a VPS's resources by reading back the WMI settings
 * under the VM's instance ID after each call. Makevpsnow and modi are run whole, while the other
 * tests call one class each: processor and memory changes, the DVD drive and ISO loading, a
 * synthetic NIC with a given or generated MAC, connecting a switch port to that NIC's endpoint,
 * and deleting a port. Resource counts go through Count, which filters the allocation settings by
 * ResourceSubType.
 */
using System.IO;
using System.Management;
using Xunit;

namespace VPScmd.Tests
{
    public class ResourceTests : JobTest
    {
        private const string Rasd = "Msvm_ResourceAllocationSettingData";

        /// <summary>
        /// Counts the VM's resource allocation settings of one subtype, such as its hard disks or
        /// DVD drives.
        /// </summary>
        private static int Count(string vm, string subType)
        {
            return Settings(vm, Rasd, "ResourceSubType = '" + subType + "'").Count;
        }

        [Fact]
        public void MakevpsBuildsTheWholeVps()
        {
            // makevps user1 vps1 2 50000 1024 30 <vhd> 0
            string vhd = Dir + "/vps1.vhd";
            // With the licence flag set, the VPS comes out stopped, with two hard disks, one DVD
            // drive and one synthetic NIC.
            new MakeVps().Makevpsnow("user1", "vps1", "2", "50000", "1024", "30", vhd, true, "0");
            Assert.DoesNotContain("失败", Printed());
            Assert.Equal("名称: vps1 状态: 已停止", Listed("vps1"));
            // Setting returns the raw WMI value, so numbers are compared as ulong (2UL), not int.
            Assert.Equal(2UL, Setting("vps1", "Msvm_ProcessorSettingData", "VirtualQuantity"));
            Assert.Equal(50000UL, Setting("vps1", "Msvm_ProcessorSettingData", "Limit"));
            Assert.Equal(1024UL, Setting("vps1", "Msvm_MemorySettingData", "VirtualQuantity"));
            // Two hard disk entries are expected; the size of vps1-2.vhd is read further down.
            Assert.Equal(2, Count("vps1", "Microsoft Virtual Hard Disk"));
            Assert.Equal(1, Count("vps1", "Microsoft Synthetic DVD Drive"));
            Assert.Equal(1, Settings("vps1", "Msvm_SyntheticEthernetPortSettingData").Count);
            DeleteSwitchPortClass ports = new DeleteSwitchPortClass();
            // The switch is looked up as x and the port carries the VPS's name, so a built VPS has
            // a port named vps1.
            Assert.NotNull(ports.GetVirtualSwitchPort(ports.GetVirtualSwitch("x"), "vps1"));
            new ShowVHD().GetVirtualHardDiskInfo(Dir + "/vps1-2.vhd");
            // 21474836480 is 20 × 1073741824, the size this build gives the second disk for the
            // argument 30.
            Assert.Contains("MaxInternalSize:21474836480", Printed());
            Assert.Contains("<!--命令完成-->", Log("vps1"));

            // Without the licence flag nothing is built.
            new MakeVps().Makevpsnow("user1", "vps2", "2", "50000", "1024", "30", Dir + "/vps2.vhd", false, "0");
            Assert.Contains("建立VPS操作失败!", Printed());
            // Null means vps2 is absent from the listing.
            Assert.Null(Listed("vps2"));
        }

        [Fact]
        public void ModiChangesCpuMemoryAndDiskAndRestarts()
        {
            // modi user1 vps1 4 80000 2048 50 <vhd> 512, on a running VPS
            string vhd = Dir + "/vps1.vhd";
            new MakeVps().Makevpsnow("user1", "vps1", "2", "50000", "1024", "30", vhd, true, "0");
            Action("vps1", "start");
            Printed();
            // As with MemCh, the non-zero last argument 512 becomes the memory Reservation.
            new ModifyAll().modi("user1", "vps1", "4", "80000", "2048", "50", vhd, "512");
            // modi stops the running VPS first, and the listing check below shows it running again
            // afterwards.
            Assert.Contains("原来的VPS没有处于停止状态,现在强行停止", Printed());
            Assert.Equal(4UL, Setting("vps1", "Msvm_ProcessorSettingData", "VirtualQuantity"));
            Assert.Equal(80000UL, Setting("vps1", "Msvm_ProcessorSettingData", "Limit"));
            Assert.Equal(512UL, Setting("vps1", "Msvm_MemorySettingData", "Reservation"));
            new ShowVHD().GetVirtualHardDiskInfo(Dir + "/vps1-2.vhd");
            // 42949672960 is 40 × 1073741824: the second disk has grown for the argument 50.
            Assert.Contains("MaxInternalSize:42949672960", Printed());
            Assert.Equal("名称: vps1 状态: 正常运行中", Listed("vps1"));
            Assert.Contains("<!--修改VHD参数-->", Log("vps1"));
        }

        [Fact]
        public void ModCpuSetsCountAndLimit()
        {
            // ModCpu vps1 50000 2
            Create("vps1");
            // The limit 50000 comes before the count 2 in CPUCh's arguments.
            new ModCpu().CPUCh("vps1", "50000", "2");
            Assert.Contains("CPU修改成功", Printed());
            Assert.Equal(2UL, Setting("vps1", "Msvm_ProcessorSettingData", "VirtualQuantity"));
            Assert.Equal(50000UL, Setting("vps1", "Msvm_ProcessorSettingData", "Limit"));
        }

        [Fact]
        public void ModMeMSetsStaticAndDynamicMemory()
        {
            // ModMeM vps1 1024 0; ModMeM vps1 2048 512
            Create("vps1");
            // A last argument of 0 leaves dynamic memory off and puts 1024 into Reservation.
            new ModMeM().MemCh("vps1", "1024", "0");
            Assert.Contains("内存修改成功", Printed());
            Assert.Equal(1024UL, Setting("vps1", "Msvm_MemorySettingData", "Reservation"));
            Assert.Equal(false, Setting("vps1", "Msvm_MemorySettingData", "DynamicMemoryEnabled"));
            // With 512 as the last argument, dynamic memory turns on, 2048 becomes the Limit and
            // 512 the Reservation.
            new ModMeM().MemCh("vps1", "2048", "512");
            Assert.Equal(2048UL, Setting("vps1", "Msvm_MemorySettingData", "Limit"));
            Assert.Equal(512UL, Setting("vps1", "Msvm_MemorySettingData", "Reservation"));
            Assert.Equal(true, Setting("vps1", "Msvm_MemorySettingData", "DynamicMemoryEnabled"));
        }

        [Fact]
        public void CreatedvdAddsTheDrive()
        {
            // createdvd vps1
            Create("vps1");
            new CreateDVD().AddDVDDriver("vps1");
            Assert.Contains("添加DVD成功", Printed());
            Assert.Equal(1, Count("vps1", "Microsoft Synthetic DVD Drive"));
        }

        [Fact]
        public void AddisoLoadsTheIsoIntoTheDvdDrive()
        {
            // addiso vps1 <iso>, twice, after createdvd vps1
            Create("vps1");
            new CreateDVD().AddDVDDriver("vps1");
            string iso = Dir + "/os.iso";
            // Any file serves as the ISO here; only its path is compared, through the Connection
            // property.
            File.WriteAllText(iso, "iso");
            using (StreamWriter log = OpenLog("vps1")) new MainAddISO3().AddISO("vps1", iso, log);
            Assert.Contains("添加ISO成功", Printed());
            Assert.Equal(new[] { iso }, Setting("vps1", Rasd, "Connection", "ResourceSubType = 'Microsoft Virtual CD/DVD Disk'"));
            // The drive already holds a disk.
            using (StreamWriter log = OpenLog("vps1")) new MainAddISO3().AddISO("vps1", iso, log);
            // The second load fails with 32768, while the log still holds the first success.
            Assert.Contains("添加ISO出错:32768", Printed());
            Assert.Contains("添加ISO成功", Log("vps1"));
        }

        [Fact]
        public void AddGivesAStaticOrANewMac()
        {
            // add vps1 nic1 00155D02B302; add vps2 nic2
            Create("vps1");
            Create("vps2");
            // A given MAC is used as it is.
            ManagementObject nic = new AddVirtualSystemReourcesClass().AddVirtualSystemReources("vps1", "nic1", "00155D02B302");
            Assert.Equal("00155D02B302", nic["Address"]);
            // With null a MAC is generated; the pattern requires the 00155D prefix followed by six
            // upper-case hex digits.
            nic = new AddVirtualSystemReourcesClass().AddVirtualSystemReources("vps2", "nic2", null);
            Assert.Matches("^00155D[0-9A-F]{6}$", (string)nic["Address"]);
            Assert.Contains("添加高性能网卡成功", Printed());
            Assert.Equal("nic2", Setting("vps2", "Msvm_SyntheticEthernetPortSettingData", "ElementName"));
            // The port named after vps1 exists already, so no second NIC is added.
            Assert.Null(new AddVirtualSystemReourcesClass().AddVirtualSystemReources("vps1", "nic3", null));
            Assert.Contains("添加网卡资源失败", Printed());
            Assert.Equal(1, Settings("vps1", "Msvm_SyntheticEthernetPortSettingData").Count);
        }

        [Fact]
        public void AddswConnectsThePortToTheNic()
        {
            // addsw x vps1 vps1 synthetic; with emulated the VPS has no such port
            Create("vps1");
            new AddVirtualSystemReourcesClass().AddVirtualSystemReources("vps1", "nic1", null);
            ConnectSwitchPortClass connect = new ConnectSwitchPortClass();
            ManagementObject port = connect.GetVirtualSwitchPort(connect.GetVirtualSwitch("x"), "vps1");
            // The endpoint comes from the VM's port of the class passed in, here the synthetic
            // Ethernet port that the NIC added.
            ManagementObject endpoint = connect.GetVMLanEndPoint(connect.GetVMEthernetPort("vps1", "Msvm_SyntheticEthernetPort"));
            connect.ConnectSwitchPort(port, endpoint);
            Assert.Contains("连接虚拟交换端口成功", Printed());
            // One Msvm_ActiveConnection across all VMs shows the port and the endpoint are now
            // linked.
            Assert.Equal(1, new ModMeM().GetWmiObjects("Msvm_ActiveConnection", null).Count);

            // vps1 has only a synthetic NIC, so a search for the emulated class finds nothing.
            Assert.Null(connect.GetVMEthernetPort("vps1", "Msvm_EmulatedEthernetPort"));
            // Passing that null on to GetVMLanEndPoint throws NullReferenceException, so callers
            // have to check the port first.
            Assert.Throws<System.NullReferenceException>(() => connect.GetVMLanEndPoint(null));
        }

        [Fact]
        public void DelswpDeletesThePort()
        {
            // delswp x p1
            new AddVirtualSystemReourcesClass().CreateSwitchPort("NULL", "p1", "p1");
            DeleteSwitchPortClass ports = new DeleteSwitchPortClass();
            ManagementObject x = ports.GetVirtualSwitch("x");
            ports.DeleteSwitchPort(ports.GetVirtualSwitchPort(x, "p1"));
            Assert.Contains("删除虚拟交换端口成功", Printed());
            // After the delete the same lookup returns null rather than a port.
            Assert.Null(ports.GetVirtualSwitchPort(x, "p1"));
        }
    }
}
