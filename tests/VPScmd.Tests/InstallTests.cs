/*
 * Runs installos and setippass end to end on a VPS that PrepareVps gives a DVD drive and a
 * 5-gigabyte base disk. A successful install writes the network settings joined by '|' into
 * LogDir/vps1/ip.txt, builds ip.iso from it, loads that ISO into the DVD drive, copies the base
 * disk to the target and starts the VPS. Without the licence flag the run stops the VPS and ends
 * early, and a VPS missing from the listing ends backvhd, modi and installos before anything else
 * happens.
 */
using System.IO;
using System.Text;
using Xunit;

namespace VPScmd.Tests
{
    /// <summary>
    /// installos and setippass build ip.txt and its ISO with the ISO tool, which the README's test
    /// command puts on PATH from stubs/.
    /// </summary>
    public class InstallTests : JobTest
    {
        /// <summary>
        /// Creates vps1 with a DVD drive for the ISO to load into and a base disk to copy, then
        /// clears the creation output before returning.
        /// </summary>
        private string PrepareVps()
        {
            Create("vps1");
            new CreateDVD().AddDVDDriver("vps1");
            string from = Dir + "/base.vhd";
            CreateDynamicVHD.CreateDynamicVirtualHardDisk(from, 5);
            Printed();
            return from;
        }

        private bool Install(string from, bool licensed)
        {
            // The arguments appear in ip.txt in this same order, apart from os.iso, 30 and the
            // licence flag, which the file does not hold.
            return new InstallOS().installnow("user1", "vps1", from, Dir + "/vps1.vhd", "10.0.0.5", "255.255.255.0", "10.0.0.1", "8.8.8.8", "8.8.4.4",
                "os.iso", "30", licensed, "pass1", "3389", "3390", "10.1.0.5", "255.255.0.0", "10.1.0.1", "1.1.1.1", "1.0.0.1");
        }

        private string IpTxt()
        {
            // Reads with GB2312, the same encoding that Log and OpenLog use for the job's files.
            return File.ReadAllText(LogDir + "/vps1/ip.txt", Encoding.GetEncoding("gb2312"));
        }

        [Fact]
        public void InstallosWritesTheIsoLoadsItCopiesTheDiskAndStarts()
        {
            // installos user1 vps1 <from> <to> <ip settings...>
            string from = PrepareVps();
            Install(from, true);
            Assert.Contains("添加ISO成功", Printed());
            Assert.Equal("10.0.0.5|255.255.255.0|10.0.0.1|8.8.8.8|8.8.4.4|pass1|3389|3390|10.1.0.5|255.255.0.0|10.1.0.1|1.1.1.1|1.0.0.1", IpTxt());
            // The ISO's contents are not compared, only that a non-empty file was written.
            Assert.True(new FileInfo(LogDir + "/vps1/ip.iso").Length > 0);
            string[] loaded = (string[])Setting("vps1", "Msvm_ResourceAllocationSettingData", "Connection", "ResourceSubType = 'Microsoft Virtual CD/DVD Disk'");
            Assert.EndsWith("ip.iso", loaded[0]);
            // The target disk must be a byte-for-byte copy of the base disk.
            Assert.Equal(File.ReadAllBytes(from), File.ReadAllBytes(Dir + "/vps1.vhd"));
            Assert.Equal("名称: vps1 状态: 正常运行中", Listed("vps1"));

            // A base disk that cannot be copied ends the run with the VPS stopped.
            Assert.False(Install(Dir + "/none.vhd", true));
            Assert.Contains("出错", Printed());
            Assert.Equal("名称: vps1 状态: 已停止", Listed("vps1"));
            Assert.EndsWith("<!--命令完成-->", Log("vps1").TrimEnd());
        }

        [Fact]
        public void InstallosWithoutTheLicenceFlagStopsBeforeTheIso()
        {
            string from = PrepareVps();
            Action("vps1", "start");
            // Without the flag the job stops the running VPS and returns false before the vps1
            // folder or the target disk is created.
            Assert.False(Install(from, false));
            Assert.Contains("预装操作失败!", Printed());
            Assert.Equal("名称: vps1 状态: 已停止", Listed("vps1"));
            Assert.False(Directory.Exists(LogDir + "/vps1"));
            Assert.False(File.Exists(Dir + "/vps1.vhd"));
        }

        [Fact]
        public void SetippassShutsDownAndMakesTheIsoWithItsMark()
        {
            // setippass: installSETPASS ends early without the licence flag (the full run waits
            // five minutes); makeiso2 writes ip.txt ending in |1 and its ISO.
            PrepareVps();
            Action("vps1", "start");
            // The disk and ISO arguments are left empty because the run ends at the licence check.
            new InstallOS().installSETPASS("user1", "vps1", "", "", "10.0.0.5", "255.255.255.0", "10.0.0.1", "8.8.8.8", "8.8.4.4",
                "", "30", false, "pass2", "3389", "3390", "", "", "", "", "");
            Assert.Contains("预装操作失败!", Printed());
            Assert.Equal("名称: vps1 状态: 已停止", Listed("vps1"));
            // The forced stop shows up in the vps1 log as well as on the console.
            Assert.Contains("现在强行停止V3", Log("vps1"));

            // makeiso2 writes its progress to a log the caller opens; the using block closes it so
            // the file is not left open for later reads.
            using (StreamWriter log = OpenLog("vps1"))
            {
                Assert.True(new InstallOS().makeiso2("vps1", "10.0.0.5", "255.255.255.0", "10.0.0.1", "8.8.8.8", "8.8.4.4", log, "pass2", "3389", "3390", "", "", "", "", ""));
            }
            // The five empty secondary-network values leave runs of separators, and makeiso2
            // appends 1 as a last field that installnow's ip.txt does not have.
            Assert.Equal("10.0.0.5|255.255.255.0|10.0.0.1|8.8.8.8|8.8.4.4|pass2|3389|3390||||||1", IpTxt());
            Assert.True(File.Exists(LogDir + "/vps1/ip.iso"));
        }

        [Fact]
        public void JobsEndForAVpsThatDoesNotExist()
        {
            // backvhd, modi and installos of a VPS that is not listed
            Create("vps1");
            Printed();
            new backvhd().backvhdnow("ghost", Dir + "/a.vhd", Dir + "/b.vhd");
            Assert.Contains("不存在的VPS", Printed());
            // The disk paths do not exist; only the unknown-VPS message is checked.
            new ModifyAll().modi("user1", "ghost", "2", "50000", "1024", "30", Dir + "/a.vhd", "0");
            Assert.Contains("不存在的VPS", Printed());
            new InstallOS().installnow("user1", "ghost", Dir + "/a.vhd", Dir + "/b.vhd", "", "", "", "", "", "", "", true, "", "", "", "", "", "", "", "");
            Assert.Contains("不存在的VPS", Printed());
            // The refusal is also logged, in a file named after the missing VPS.
            Assert.Contains("不存在的VPS", Log("ghost"));
        }
    }
}
