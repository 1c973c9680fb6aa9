/*
 * Drives the VM lifecycle through MainCreateVm and the single-purpose classes: creating and
 * listing, state changes by action name, shutdown and destroy through Main's private statics, the
 * summary fields and a screen thumbnail. State is confirmed through Listed, which matches one VM's
 * listing line, while messages come from Printed or the VPS's log.
 */
using System.Drawing;
using System.IO;
using System.Management;
using Xunit;

namespace VPScmd.Tests
{
    public class VmTests : JobTest
    {
        [Fact]
        public void CreateAndList()
        {
            // create vps1 note; create vps2 note; list
            Create("vps1");
            Create("vps2");
            // Both creation messages are still in the buffer; only the second is checked.
            Assert.Contains("成功建立VPS名称:'vps2'", Printed());
            new MainCreateVm().listVm(true);
            string printed = Printed();
            Assert.Contains("名称: vps1 状态: 已停止", printed);
            Assert.Contains("名称: vps2 状态: 已停止", printed);
            // The listing ends with a total, here 2 for the two VMs.
            Assert.Contains("已开通共2个VPS", printed);
        }

        [Fact]
        public void ActionStartAndTurnoff()
        {
            // action vps1 start; action vps1 turnoff
            Create("vps1");
            Action("vps1", "start");
            Assert.Equal("名称: vps1 状态: 正常运行中", Listed("vps1"));
            Action("vps1", "turnoff");
            Assert.Equal("名称: vps1 状态: 已停止", Listed("vps1"));
            // Action passes the job an open log writer, and the success line lands in that log.
            Assert.Contains("vps1 的状态更新成功.", Log("vps1"));
        }

        [Fact]
        public void ActionRefusesTheStateItIsInAndUnknownActions()
        {
            Create("vps1");
            Printed();
            Action("vps1", "turnoff");
            string printed = Printed();
            // Turning off a VM that is already off fails with 32775, the Hyper-V code for an
            // invalid state, together with a hint that it is already in that state.
            Assert.Contains("更改虚拟机的状态失败 32775", printed);
            Assert.Contains("一般的原因是当前已是这样的状态", printed);
            Action("vps1", "reset");
            // reset of a stopped VM prints a warning that a machine that is off cannot be
            // restarted.
            Assert.Contains("注意，处于关机状态是不能重启的", Printed());
            Action("vps1", "fly");
            // An unknown action is refused and the state stays stopped.
            Assert.Contains("错误的命令", Printed());
            Assert.Equal("名称: vps1 状态: 已停止", Listed("vps1"));
        }

        [Fact]
        public void ShutdownThroughTheShutdownComponent()
        {
            // shutdown user vps1 reason; and again once it is stopped
            Create("vps1");
            Action("vps1", "start");
            Printed();
            // VmShutdown is reached by reflection; the second argument is the reason.
            CallMain("VmShutdown", "vps1", "maintenance");
            Assert.Contains("SHUTDOWN 停止VPS成功", Printed());
            Assert.Equal("名称: vps1 状态: 已停止", Listed("vps1"));
            CallMain("VmShutdown", "vps1", "maintenance");
            // Once the VM is stopped, a second shutdown returns 32775.
            Assert.Contains("SHUTDOWN 停止VPS失败,返回值:32775", Printed());
        }

        [Fact]
        public void DelvpsDestroysTheVmAndDeletesItsSwitchPort()
        {
            // delvps vps1 <vhd>: DestroyVirtualSystem, then the port named vps1 on switch x
            Create("vps1");
            Create("vps2");
            // Giving vps1 a NIC lets the test check that destroying it also removes its synthetic
            // Ethernet port.
            new AddVirtualSystemReourcesClass().AddVirtualSystemReources("vps1", "nic", null);
            Printed();
            CallMain("DestroyVirtualSystem", "vps1");
            Assert.Contains("VPS 'vps1' 已被成功删除", Printed());
            Assert.Null(Listed("vps1"));
            Assert.NotNull(Listed("vps2"));
            // A single memory setting left means only vps2's settings remain.
            Assert.Equal(1, new ModMeM().GetWmiObjects("Msvm_MemorySettingData", null).Count);
            Assert.Equal(0, new ModMeM().GetWmiObjects("Msvm_SyntheticEthernetPort", null).Count);

            DeleteSwitchPortClass ports = new DeleteSwitchPortClass();
            ManagementObject x = ports.GetVirtualSwitch("x");
            // The port named vps1 survives the destroy and is removed in a separate step.
            ports.DeleteSwitchPort(ports.GetVirtualSwitchPort(x, "vps1"));
            Assert.Contains("删除虚拟交换端口成功", Printed());
            Assert.Null(ports.GetVirtualSwitchPort(x, "vps1"));
        }

        [Fact]
        public void ShowPrintsTheRequestedSummary()
        {
            // show vps1 <vhd> 1 3 4 100 103
            Create("vps1");
            Action("vps1", "start");
            Printed();
            GetSummaryInformationClass summary = new GetSummaryInformationClass();
            ManagementObject settings = summary.GetVirtualSystemSetting("vps1");
            // The requested codes map to lines in order: 1 name, 3 note, 4 CPU count, 100 state,
            // 103 memory use.
            summary.GetSummaryInformation(new[] { settings }, new uint[] { 1, 3, 4, 100, 103 });
            // State 2 is the enabled EnabledState value, matching the start above.
            Assert.Equal("名称:vps1\n备注:note of vps1\nCPU个数:1\n状态:2\n内存使用:512\n", Printed().Replace("\r", ""));
        }

        [Fact]
        public void ShowimgSavesAnImageOfTheScreen()
        {
            // showimg vps1
            Create("vps1");
            new GetVirtualSystemThumbnailImageClass().GetVirtualSystemThumbnailImage("vps1");
            Assert.Contains("VPS截图已保存:", Printed());
            using (Bitmap image = new Bitmap(LogDir + "/vps1.bmp"))
            {
                // The thumbnail is saved as LogDir/vps1.bmp, 80 by 60 pixels.
                Assert.Equal(new Size(80, 60), image.Size);
            }
        }
    }
}
