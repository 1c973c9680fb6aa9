/*
 * Creates a VPS in a fixed sequence of steps: the VM, its CPU limits, its memory, two dynamic VHDs
 * and their attachment, a DVD drive and a network adapter. Every step goes through Step, which
 * writes its outcome to a gb2312 log named after the VPS. Makevpsnow opens that log into the
 * shared fsV and swV fields before any step runs and closes it at the end.
 */
using System;
using System.IO;
using System.Text;

namespace VPScmd
{
    /// <summary>
    /// 建立新的VPS: the VM, its CPU and memory, two disks, a DVD drive and a NIC.
    /// </summary>
    class MakeVps
    {
        /// <summary>
        /// These are set anew by each Makevpsnow call and read by Step. Step must not run before
        /// they are opened.
        /// </summary>
        FileStream fsV;
        StreamWriter swV;

        public void Makevpsnow(string username, string vpsname, string CpuNum, string MAXcpu, string MAXRam, string MAXspace, string vhdpath, bool gobau, string StartRam)
        {
            string textfile = Environment.GetEnvironmentVariable("windir") + "\\bravivel.com\\freehost\\log\\" + vpsname + ".txt";
            textfile = textfile.Replace("\\\\", "\\");
            // Append mode keeps the results of earlier runs. FileShare.ReadWrite lets other
            // processes read the log while it is being written.
            fsV = new FileStream(textfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            swV = new StreamWriter(fsV, Encoding.GetEncoding("gb2312"));
            swV.WriteLine("<!--命令结果-->");
            swV.WriteLine("<!--建立VPS-->");
            swV.WriteLine(DateTime.Now);

            // With gobau false, nothing is created; only the failure is printed and logged.
            if (gobau == false)
            {
                Console.WriteLine("建立VPS操作失败!");
                swV.WriteLine("建立VPS操作失败!");
                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return;
            }

            // The system disk keeps the 10 GB that modi holds back; the rest goes to the -2 disk.
            string vhdpath2 = vhdpath.Replace(".vhd", "-2.vhd");
            // A failing step does not stop the later ones. For example, if the VM is not created,
            // the CPU, disk and NIC steps still run and each logs its own error.
            Step("建立VPS", () => new MainCreateVm().CreateVm(vpsname, username));
            Step("设置CPU资源", () => new ModCpu().CPUCh(vpsname, MAXcpu, CpuNum));
            Step("设置内存资源", () =>
            {
                if (MAXRam != "0")
                {
                    new ModMeM().MemCh(vpsname, MAXRam, StartRam);
                }
            });
            Step("建立虚拟硬盘", () => CreateDynamicVHD.CreateDynamicVirtualHardDisk(vhdpath, 10));
            // MAXspace is in GB. For "50", the second disk gets 40 GB beside the 10 GB system
            // disk. Below 10, the checked subtraction throws OverflowException, and a non-number
            // throws FormatException; Step logs either as a failed step.
            Step("建立虚拟硬盘2", () => CreateDynamicVHD.CreateDynamicVirtualHardDisk(vhdpath2, checked(ulong.Parse(MAXspace) - 10)));
            Step("挂上虚拟硬盘", () =>
            {
                AttachVHD attach = new AttachVHD();
                attach.AddmeVHD(vpsname, vhdpath);
                attach.Close();
            });
            Step("挂上虚拟硬盘2", () =>
            {
                AttachVHD attach = new AttachVHD();
                attach.AddmeVHD2(vpsname, vhdpath2);
                attach.Close();
            });
            Step("添加DVD", () =>
            {
                CreateDVD dvd = new CreateDVD();
                dvd.AddDVDDriver(vpsname);
                dvd.Close();
            });
            Step("添加网卡", () =>
            {
                AddVirtualSystemReourcesClass nic = new AddVirtualSystemReourcesClass();
                nic.AddVirtualSystemReources(vpsname, vpsname, null);
                nic.Close();
            });

            // This completion line is printed and logged even when some steps failed.
            Console.WriteLine("建立VPS完成");
            swV.WriteLine("建立VPS完成");
            swV.WriteLine("<!--命令完成-->");
            swV.Flush();
            swV.Close();
            fsV.Close();
        }

        /// <summary>
        /// Runs one step; a failure is printed and logged, and the next step still runs.
        /// </summary>
        private void Step(string name, Action step)
        {
            // Any exception is caught here, so Makevpsnow itself does not throw once the log is
            // open.
            try
            {
                step();
                swV.WriteLine(name + "完成");
            }
            catch (Exception e)
            {
                Console.WriteLine(name + "操作失败" + e.ToString());
                swV.WriteLine(name + "操作失败" + e.ToString());
            }
            // Flushing after each step writes the progress to the file immediately, rather than
            // holding it in the writer's buffer until Close.
            swV.Flush();
        }
    }
}
