/*
 * Exercises the VHD commands on disk files made inside each test's own folder: creating a dynamic
 * disk, expanding it, reading its info, attaching it to a VPS and copying it four ways. Every
 * check reads console text through Printed, which also empties the buffer, so a bare Printed()
 * call clears output that the next assertion should not see. Sizes go in as gigabytes and come
 * back in bytes, so 5 becomes 5 × 1073741824 = 5368709120.
 */
using System.IO;
using Xunit;

namespace VPScmd.Tests
{
    public class DiskTests : JobTest
    {
        /// <summary>
        /// Creates a dynamic disk of the given gigabytes at Dir/name and returns the path, so later
        /// calls can read, expand or attach that same file.
        /// </summary>
        private string Disk(string name, ulong gigabytes)
        {
            string path = Dir + "/" + name;
            CreateDynamicVHD.CreateDynamicVirtualHardDisk(path, gigabytes);
            return path;
        }

        [Fact]
        public void CreatevhdMakesADynamicDisk()
        {
            // createvhd <path> 5; a second time on the same file fails
            string path = Disk("a.vhd", 5);
            Assert.Contains("建立VHD成功:" + path, Printed());
            new ShowVHD().GetVirtualHardDiskInfo(path);
            string printed = Printed();
            Assert.Contains("MaxInternalSize:5368709120", printed);
            Assert.Contains("Type:3", printed);
            // Creating over an existing file must throw; ThrowsAny accepts any exception type, so
            // the test does not depend on which one.
            Assert.ThrowsAny<System.Exception>(() => Disk("a.vhd", 5));
        }

        [Fact]
        public void MakebigExpandsTheDisk()
        {
            // makebig <path> 8
            string path = Disk("a.vhd", 5);
            // 8 gigabytes is 8 × 1073741824 = 8589934592 bytes, the size the info check expects
            // afterwards.
            new makebig().ExpandVirtualHardDisk(path, 8);
            Assert.Contains("扩展VHD成功.", Printed());
            new ShowVHD().GetVirtualHardDiskInfo(path);
            Assert.Contains("MaxInternalSize:8589934592", Printed());
        }

        [Fact]
        public void ShowvhdTellsSizeTypeAndUse()
        {
            // showvhd <path>, of a disk that a running VPS holds
            string path = Disk("a.vhd", 5);
            Create("vps1");
            new AttachVHD().AddmeVHD("vps1", path);
            Action("vps1", "start");
            // Clears the output of the start so the exact comparison below sees only the info
            // lines.
            Printed();
            new ShowVHD().GetVirtualHardDiskInfo(path);
            // Carriage returns are stripped so the comparison holds whatever newline the console
            // writes; InUse reads true because running vps1 holds the disk.
            Assert.Equal("FileSize:512\nMaxInternalSize:5368709120\nType:3\nInUse:true\nInSavedState:false\n", Printed().Replace("\r", ""));
        }

        [Fact]
        public void DiskFailures()
        {
            // showvhd of a missing file; makebig to a smaller size and of a missing file;
            // attvhd of a missing VHD file
            string path = Disk("a.vhd", 5);
            Create("vps1");
            Printed();
            new ShowVHD().GetVirtualHardDiskInfo(Dir + "/none.vhd");
            // 32768 is the Hyper-V WMI return code for a general failure, printed here for a file
            // that does not exist.
            Assert.Contains("GetVirtualHardDiskInfo failed. ReturnValue:32768", Printed());
            // 2 gigabytes is below the disk's 5, so the expansion is expected to fail just as it
            // does for the missing file after it.
            new makebig().ExpandVirtualHardDisk(path, 2);
            Assert.Contains("扩展失败", Printed());
            new makebig().ExpandVirtualHardDisk(Dir + "/none.vhd", 8);
            Assert.Contains("扩展失败", Printed());
            new AttachVHD().AddmeVHD("vps1", Dir + "/none.vhd");
            Assert.Contains("给VPS挂上VHD虚拟硬盘失败,代码 : 32768", Printed());
        }

        [Fact]
        public void AttvhdAttachesTheDisk()
        {
            // attvhd vps1 <vhd>
            string path = Disk("a.vhd", 5);
            Create("vps1");
            new AttachVHD().AddmeVHD("vps1", path);
            Assert.Contains("给VPS挂上VHD虚拟硬盘成功", Printed());
            // Connection is an array property, so the expected value is a one-element array
            // holding the attached path.
            Assert.Equal(new[] { path }, Setting("vps1", "Msvm_ResourceAllocationSettingData", "Connection", "ResourceSubType = 'Microsoft Virtual Hard Disk'"));
        }

        [Fact]
        public void BackvhdCopiesTheDisks()
        {
            // backvhd, backvhdonlyc, backvhd8, backvhd8onlyc vps1 <from> <to>
            string from = Disk("vps1.vhd", 5);
            // The second disk is named <name>-2.vhd, and the backups are checked for a matching -2
            // file next to their targets.
            Disk("vps1-2.vhd", 6);
            Create("vps1");
            Action("vps1", "start");
            Printed();

            // On a running VPS backvhdnow stops it first, copies the second disk too, and the
            // listing check shows it running again afterwards.
            new backvhd().backvhdnow("vps1", from, Dir + "/b1.vhd");
            Assert.Contains("原来的VPS没有处于停止状态,现在强行停止", Printed());
            Assert.Equal(File.ReadAllBytes(Dir + "/vps1-2.vhd"), File.ReadAllBytes(Dir + "/b1-2.vhd"));
            Assert.Equal("名称: vps1 状态: 正常运行中", Listed("vps1"));

            // The onlyc variant copies only the first disk, so b2-2.vhd must not appear.
            new backvhd().backvhdonlyc("vps1", from, Dir + "/b2.vhd");
            Assert.Contains("原来的VPS没有处于停止状态,现在强行停止", Printed());
            Assert.True(File.Exists(Dir + "/b2.vhd"));
            Assert.False(File.Exists(Dir + "/b2-2.vhd"));
            Assert.Equal("名称: vps1 状态: 正常运行中", Listed("vps1"));

            // The variants ending in 8 print that no stop is needed; backvhdnow8 still copies the
            // second disk.
            new backvhd().backvhdnow8("vps1", from, Dir + "/b3.vhd");
            Assert.Contains("不需要停止VPS", Printed());
            Assert.True(File.Exists(Dir + "/b3-2.vhd"));

            new backvhd().backvhd8onlyc("vps1", from, Dir + "/b4.vhd");
            Assert.Contains("不需要停止VPS", Printed());
            Assert.Equal(File.ReadAllBytes(from), File.ReadAllBytes(Dir + "/b4.vhd"));
            Assert.False(File.Exists(Dir + "/b4-2.vhd"));
            // The backup mark is written to the log under the 7i24.com folder, not the default
            // bravivel.com folder that Log reads.
            Assert.Contains("<!--备份VHD-->", Log("vps1", "7i24.com"));

            // A name in capitals is found in the listing too.
            Create("Vps2");
            new backvhd().backvhd8onlyc("Vps2", from, Dir + "/b5.vhd");
            Assert.True(File.Exists(Dir + "/b5.vhd"));
        }
    }
}
