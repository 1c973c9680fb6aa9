/*
 * Prepares a Hyper-V virtual machine for a new operating system install and logs each step. Each
 * public install method opens an append-mode log named after the VM and checks the VM's name in
 * the text listing from MainCreateVm.listVm. It then stops the VM if needed and builds a settings
 * ISO through makeiso or makeiso2, which write a pipe-separated ip.txt, run an external tool to
 * make ip.iso and attach it with MainAddISO3. installnow can also overwrite the disk from a base
 * image before starting the VM. installSETPASS stops the VM through the WMI shutdown component and
 * waits five minutes before starting it.
 */
namespace VPScmd
{
    using Microsoft.Samples.HyperV.Common;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.Text;
    using System.Security.Principal;


    internal  class InstallOS
    {
        /// <summary>
        /// The log stream pair shared by the public install methods: each call reassigns both,
        /// passes swV to every helper, and closes both on every return path.
        /// </summary>
        private FileStream fsV;
        private StreamWriter swV;
        /// <summary>
        /// 安装操作系统
        /// </summary>
        public bool installnow(string username, string vpsname, string oridir, string todir, string IP, string IPmask, string IPgateway, string IPdns1, string IPdns2, string installiso,string SizeVhd,bool gobau, string adminipass, string portstart, string portend,string IP2,string IPmask2,string IPgateway2,string IP2dns1,string IP2dns2)
        {
            // The log path is the Windows directory, a fixed subfolder and "<vpsname>.txt"; the
            // Replace collapses doubled backslashes, as when windir already ends in a backslash.
            string strlogfile = Environment.GetEnvironmentVariable("windir") + "\\bravivel.com\\freehost\\log\\" + vpsname + ".txt";
            strlogfile = strlogfile.Replace(@"\\", @"\");
            // Append keeps earlier runs in the same file, and FileShare.ReadWrite lets another
            // process read the log while this run writes it; messages are written as gb2312 so the
            // Chinese text keeps its encoding.
            fsV = new FileStream(strlogfile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            swV = new StreamWriter(fsV, System.Text.Encoding.GetEncoding("gb2312"));
            // Each run is wrapped in a start marker and a "command finished" marker, which every
            // exit path writes before closing.
            swV.WriteLine("<!--命令结果-->");
            swV.WriteLine("<!--安装操作系统-->");
            swV.WriteLine(DateTime.Now);

            // forliuye changes the flow: when set, the stop step and the disk copy are skipped and
            // the VM is shut down and then started instead of only started.
            bool forliuye = false;
            // The marker must appear in the target disk path at index 2 or later for this mode to
            // switch on.
            if (todir.IndexOf("setipby7i24") > 1)
            {
                forliuye = true;
            }
            // listVm(false) returns the VM listing as text; lowering it and the name lets the
            // match ignore case, e.g. "VM1" finds "名称: vm1 状态".
            string getvmlist = new MainCreateVm().listVm(false);
            getvmlist = getvmlist.ToLower();
            if (getvmlist.IndexOf("名称: " + vpsname.ToLower() + " 状态") < 1)
            {
                Console.WriteLine("不存在的VPS,程序退出.");
                swV.WriteLine("不存在的VPS,程序退出.");
                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }

            // Outside forliuye mode, the listing must show the name followed by the stopped status
            // text, otherwise the VM is turned off first.
            if (forliuye == false)
            {
                if (getvmlist.IndexOf("名称: " + vpsname.ToLower() + " 状态: 已停止") < 1)
                {
                    Console.WriteLine("原来的VPS没有处于停止状态,现在强行停止...");
                    swV.WriteLine("原来的VPS没有处于停止状态,现在强行停止...");
                    try
                    {
                        // A failed forced turnoff ends the run with false, so the later steps
                        // never run against a VM in an unknown state.
                        new MainCreateVm().RequestStateChange(vpsname, "turnoff", swV);
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("强行停止操作失败,程序退出,原因:" + exception.ToString());
                        swV.WriteLine("强行停止操作失败,程序退出,原因:" + exception.ToString());
                        swV.WriteLine("<!--命令完成-->");
                        swV.Close();
                        fsV.Close();
                        return false;
                    }
                }
            }

            // With gobau false the run ends after the stop step and reports false, without building
            // the image or copying the disk.
            if (gobau == false)
            {
                Console.WriteLine("预装操作失败!");
                swV.WriteLine("预装操作失败!");
                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }



            //制作ISO
            if(makeiso(vpsname,IP,IPmask,IPgateway,IPdns1,IPdns2,swV,adminipass,portstart,portend,IP2,IPmask2,IPgateway2,IP2dns1,IP2dns2) == false)
            {
                // makeiso returns false only when the per-VM folder or ip.txt cannot be created;
                // its other failures are logged and it still returns true, so the run goes on.
                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }

            if (forliuye == false)
            {
                try
                {
                    Console.WriteLine("正在复制VHD文件,可能需要20分钟,请稍等...");
                    swV.WriteLine("正在复制VHD文件,可能需要20分钟,请稍等...");
                    // Flushing before the long copy puts the progress message in the log while the
                    // copy is still running.
                    swV.Flush();
                    // Overwrites the target disk with the base disk; a copy failure ends the run
                    // before the server is started.
                    System.IO.File.Copy(oridir, todir, true);
                    Console.WriteLine("复制文件" + oridir + "到" + todir + "成功");
                    swV.WriteLine("复制文件" + oridir + "到" + todir + "成功");
                    swV.Flush();
                }
                catch (Exception exception)
                {
                    Console.WriteLine("复制文件" + oridir + "到" + todir + "出错" + exception.ToString());
                    swV.WriteLine("复制文件" + oridir + "到" + todir + "出错" + exception.ToString());
                    swV.WriteLine("<!--命令完成-->");
                    swV.Close();
                    fsV.Close();
                    return false;
                }
            }

            // No resize step follows the copy; the message only notes that the disk size is kept.
            Console.WriteLine("新版本预装不用修改VHD大小");

            try
            {
                // In forliuye mode the VM gets "shutingdown" and then "start" in sequence;
                // otherwise only "start" is sent.
                if (forliuye == false)
                {
                    new MainCreateVm().RequestStateChange(vpsname, "start", swV);
                }
                else
                {
                    new MainCreateVm().RequestStateChange(vpsname, "shutingdown", swV);
                }
                if (forliuye == true)
                {
                    new MainCreateVm().RequestStateChange(vpsname, "start", swV);
                }
            }
            catch (Exception exception)
            {
                // A failure from any of these state changes ends the run with false after writing
                // the closing marker.
                Console.WriteLine("启动VPS失败,程序退出,原因:" + exception.ToString());
                swV.WriteLine("启动VPS失败,程序退出,原因:" + exception.ToString());
                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }

            swV.WriteLine("<!--命令完成-->");
            swV.Flush();
            swV.Close();
            fsV.Close();
            return true;
        }



        /// <summary>
        /// Follows the same flow as installnow but has no forliuye mode and no disk copy: it stops
        /// the VM with a forced WMI shutdown, builds the ISO with makeiso2, waits, and then starts
        /// the VM.
        /// </summary>
        public bool installSETPASS(string username, string vpsname, string oridir, string todir, string IP, string IPmask, string IPgateway, string IPdns1, string IPdns2, string installiso, string SizeVhd, bool gobau, string adminipass, string portstart, string portend, string IP2, string IPmask2, string IPgateway2, string IP2dns1, string IP2dns2)
        {
            string strlogfile = Environment.GetEnvironmentVariable("windir") + "\\bravivel.com\\freehost\\log\\" + vpsname + ".txt";
            strlogfile = strlogfile.Replace(@"\\", @"\");
            fsV = new FileStream(strlogfile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            swV = new StreamWriter(fsV, System.Text.Encoding.GetEncoding("gb2312"));
            swV.WriteLine("<!--命令结果-->");
            swV.WriteLine("<!--安装操作系统-->");
            swV.WriteLine(DateTime.Now);

            string getvmlist = new MainCreateVm().listVm(false);
            getvmlist = getvmlist.ToLower();
            // Same existence check as installnow; a name missing from the listing ends the run
            // before anything is changed.
            if (getvmlist.IndexOf("名称: " + vpsname.ToLower() + " 状态") < 1)
            {
                Console.WriteLine("不存在的VPS,程序退出.");
                swV.WriteLine("不存在的VPS,程序退出.");
                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }

            if (getvmlist.IndexOf("名称: " + vpsname.ToLower() + " 状态: 已停止") < 1)
            {
                Console.WriteLine("原来的VPS没有处于停止状态,现在强行停止...");
                // The log line carries a "V3" tag that the console line lacks, which tells this
                // path apart from installnow in the log.
                swV.WriteLine("原来的VPS没有处于停止状态,现在强行停止V3...");
                try
                {
                    // Get the HyperV Data Base
                    System.Management.ManagementScope scope = new ManagementScope(@"\\localhost\root\virtualization");

                    // Connect to the scope
                    scope.Connect();

                    // Get the Virtual Machine with this name
                    string wqlName = vpsname.Replace("\\", "\\\\").Replace("'", "\\'");
                    // WQL string literals use backslash escapes, so the name's backslashes and
                    // single quotes are escaped first, e.g. O'Brien becomes O\'Brien; the first
                    // matching VM is used.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '" + wqlName + "'"));
                    ManagementObjectCollection.ManagementObjectEnumerator vms = searcher.Get().GetEnumerator();
                    vms.MoveNext();
                    ManagementObject virtualMachine = (ManagementObject)vms.Current;

                    // Get the shutdown component of the virtual machine
                    ManagementObjectCollection vmms = virtualMachine.GetRelated("Msvm_ShutdownComponent");
                    ManagementObjectCollection.ManagementObjectEnumerator vmmsEnumerator = vmms.GetEnumerator();
                    vmmsEnumerator.MoveNext();
                    // The first related Msvm_ShutdownComponent is taken as the VM's shutdown
                    // service.
                    ManagementObject shutdownComponent = (ManagementObject)vmmsEnumerator.Current;

                    // Invoke the "InitiateShutdown" method on this Service
                    ManagementBaseObject inParams = shutdownComponent.GetMethodParameters("InitiateShutdown");
                    // Force is set to true and a fixed reason text is passed to InitiateShutdown.
                    inParams["Force"] = true;
                    inParams["Reason"] = "Need to Shutdown";

                    ManagementBaseObject outParams = shutdownComponent.InvokeMethod("InitiateShutdown", inParams, null);

                    //Check to see if the method invocation succeeded or failed
                    uint ret = (uint)outParams["ReturnValue"];
                    // A return value other than Utility.JOBCOMPLETED is only logged; the run still
                    // continues to the ISO step.
                    if (ret != Utility.JOBCOMPLETED)
                    {
                        Console.WriteLine("SHUTDOWN Failed");
                        swV.WriteLine("强行停止(SHUTDOWN Failed)操作失败,程序退出");
                    }

                }
                catch (Exception exception)
                {
                    Console.WriteLine("强行停止操作失败,程序退出,原因:" + exception.ToString());
                    swV.WriteLine("强行停止操作失败,程序退出,原因:" + exception.ToString());
                    swV.WriteLine("<!--命令完成-->");
                    swV.Close();
                    fsV.Close();
                    return false;
                }
            }
            // With gobau false the run ends after the stop step and reports false.
            if (gobau == false)
            {
                Console.WriteLine("预装操作失败!");
                swV.WriteLine("预装操作失败!");
                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }

            //制作ISO
            if (makeiso2(vpsname, IP, IPmask, IPgateway, IPdns1, IPdns2, swV, adminipass, portstart, portend, IP2, IPmask2, IPgateway2, IP2dns1, IP2dns2) == false)
            {
                // As with makeiso, only a folder or ip.txt failure in makeiso2 stops the run here.
                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }

            Console.WriteLine("修改密码及设置IP");
            swV.WriteLine("修改密码及设置IP");
            swV.Flush();
            try
            {
                // The thread blocks for 5 * 60 * 1000 = 300,000 ms before the start request is
                // sent.
                System.Threading.Thread.Sleep(5 * 60 * 1000);

                new MainCreateVm().RequestStateChange(vpsname, "start", swV);
            }
            catch (Exception exception)
            {
                Console.WriteLine("启动VPS失败,程序退出,原因:" + exception.ToString());
                swV.WriteLine("启动VPS失败,程序退出,原因:" + exception.ToString());
                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }

            swV.WriteLine("<!--命令完成-->");
            swV.Flush();
            swV.Close();
            fsV.Close();
            return true;
        }


        /// <summary>
        /// 制作ISO文件
        /// </summary>
        /// <param name="vpsname">VPS名字</param>
        /// <returns></returns>
        public bool makeiso(string vpsname, string IP, string IPmask, string IPgateway, string IPdns1, string IPdns2, StreamWriter swV, string adminipass, string portstart, string portend, string IP2, string IP2mask, string IP2gateway, string IP2dns1, string IP2dns2)
        {
                // The per-VM working folder is created under the same log folder as the log file,
                // named after the VM, e.g. "...\log\vm1".
                string strlogdir = Environment.GetEnvironmentVariable("windir");
                strlogdir += "\\bravivel.com\\freehost\\log";
                //目录名
                string ipdir = strlogdir + "\\" + vpsname;
                ipdir = ipdir.Replace(@"\\", @"\");
                try
                {
                    DirectoryInfo dirs = new DirectoryInfo(ipdir);
                    if (!dirs.Exists)
                    {
                        dirs.Create();
                    }
                }
                catch
                {
                    Console.WriteLine("建立VPS IP目录失败,程序退出.");
                    swV.WriteLine("建立VPS IP目录失败,程序退出.");
                    swV.Flush();
                    return false;
                }
                // ip.txt is the base for the other two names: the same folder gets vps.exe and
                // ip.iso, e.g. "...\vm1\ip.txt" gives "...\vm1\vps.exe" and "...\vm1\ip.iso".
                string iptxtfile = ipdir + "\\ip.txt";
                iptxtfile = iptxtfile.Replace(@"\\", @"\");

                //复制EXE
                string vpsdllfile = Environment.GetEnvironmentVariable("windir");
                vpsdllfile += "\\bravivel.com\\freehost\\vpsdll.exe";
                vpsdllfile = vpsdllfile.Replace(@"\\", @"\");
                string vpsexefile = iptxtfile.Replace(@"ip.txt", @"vps.exe");
                try
                {
                    // The helper executable is copied into the folder that goes into the ISO,
                    // overwriting any earlier copy; a failed copy is only logged.
                    System.IO.File.Copy(vpsdllfile, vpsexefile, true);
                }
                catch
                {
                    Console.WriteLine("复制EXE出错.");
                    swV.WriteLine("复制EXE出错.");
                    swV.Flush();
                }


                string isofile = iptxtfile.Replace(@".txt", @".iso");
                try
                {
                    // Both old outputs are removed so the tool builds a fresh ISO from this run's
                    // settings; File.Delete does not throw for a missing file, and other errors
                    // are only logged.
                    System.IO.File.Delete(isofile);
                    System.IO.File.Delete(iptxtfile);
                }
                catch (Exception exception)
                {
                    Console.WriteLine("删除出错文件" + isofile + exception.ToString());
                    swV.WriteLine("删除出错文件" + isofile + exception.ToString());
                    swV.Flush();
                }


                string isovalues = IP + "|" + IPmask + "|" + IPgateway + "|" + IPdns1 + "|" + IPdns2 + "|" + adminipass + "|" + portstart + "|" + portend + "|" + IP2 + "|" + IP2mask + "|" + IP2gateway + "|" + IP2dns1 + "|" + IP2dns2;
                try
                {
                    // FileMode.Create truncates any existing ip.txt, and FileShare.None keeps
                    // other processes out while it is written.
                    FileStream fstxt = new FileStream(iptxtfile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                    StreamWriter swtxt = new StreamWriter(fstxt, System.Text.Encoding.GetEncoding("gb2312"));
                    swtxt.Write(isovalues);
                    swtxt.Flush();
                    swtxt.Close();
                    fstxt.Close();
                }
                catch
                {
                    Console.WriteLine("写入txt文件失败ip,程序退出.");
                    swV.WriteLine("写入txt文件失败ip,程序退出.");
                    swV.Flush();
                    return false;
                }

                try
                {
                    // The external tool gets the folder and the ISO path as quoted arguments;
                    // WaitForExit blocks until it ends, so the ISO is finished before it is
                    // attached. "ISO OK" is logged as soon as the process starts.
                    Process p = new Process();
                    p.StartInfo.FileName = "7i24iislog3.exe";
                    p.StartInfo.Arguments = "\"" + ipdir + "\" \"" + isofile + "\" -lFreeHostSystem3.8";
                    p.Start();
                    Console.WriteLine("ISO OK");
                    swV.WriteLine("ISO OK");
                    p.WaitForExit();
                    p.Close();
                }
                catch (Exception exception)
                {
                    Console.WriteLine("执行ISO出错：" + exception.ToString());
                    swV.WriteLine("执行ISO出错：" + exception.ToString());
                }

            //2010-7-29添加
            try
            {
                // The new ISO is attached to the VM, followed by a one-second pause; an attach
                // failure is only logged, and the method still returns true.
                new MainAddISO3().AddISO(vpsname, isofile, swV);
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception exception)
            {
                Console.WriteLine("装入ISO操作失败,可能原来的ISO文件已装入了");
                swV.WriteLine("装入ISO操作失败,可能原来的ISO文件已装入了");
                swV.Flush();
            }

            return true;
        }

        /// <summary>
        /// Same steps as makeiso; the only difference is a fourteenth field, "1", added to the end
        /// of ip.txt.
        /// </summary>
        public bool makeiso2(string vpsname, string IP, string IPmask, string IPgateway, string IPdns1, string IPdns2, StreamWriter swV, string adminipass, string portstart, string portend, string IP2, string IP2mask, string IP2gateway, string IP2dns1, string IP2dns2)
        {
            string strlogdir = Environment.GetEnvironmentVariable("windir");
            strlogdir += "\\bravivel.com\\freehost\\log";
            //目录名
            string ipdir = strlogdir + "\\" + vpsname;
            ipdir = ipdir.Replace(@"\\", @"\");
            try
            {
                DirectoryInfo dirs = new DirectoryInfo(ipdir);
                if (!dirs.Exists)
                {
                    dirs.Create();
                }
            }
            catch
            {
                Console.WriteLine("建立VPS IP目录失败,程序退出.");
                swV.WriteLine("建立VPS IP目录失败,程序退出.");
                swV.Flush();
                return false;
            }
            string iptxtfile = ipdir + "\\ip.txt";
            iptxtfile = iptxtfile.Replace(@"\\", @"\");

            //复制EXE
            string vpsdllfile = Environment.GetEnvironmentVariable("windir");
            vpsdllfile += "\\bravivel.com\\freehost\\vpsdll.exe";
            vpsdllfile = vpsdllfile.Replace(@"\\", @"\");
            string vpsexefile = iptxtfile.Replace(@"ip.txt", @"vps.exe");
            try
            {
                System.IO.File.Copy(vpsdllfile, vpsexefile, true);
            }
            catch
            {
                Console.WriteLine("复制EXE出错.");
                swV.WriteLine("复制EXE出错.");
                swV.Flush();
            }

            string isofile = iptxtfile.Replace(@".txt", @".iso");
            try
            {
                System.IO.File.Delete(isofile);
                System.IO.File.Delete(iptxtfile);
            }
            catch (Exception exception)
            {
                Console.WriteLine("删除出错文件" + isofile + exception.ToString());
                swV.WriteLine("删除出错文件" + isofile + exception.ToString());
                swV.Flush();
            }


            // The trailing "|1" is the only content that sets this file apart from the one makeiso
            // writes, e.g. "...|IP2dns2|1".
            string isovalues = IP + "|" + IPmask + "|" + IPgateway + "|" + IPdns1 + "|" + IPdns2 + "|" + adminipass + "|" + portstart + "|" + portend + "|" + IP2 + "|" + IP2mask + "|" + IP2gateway + "|" + IP2dns1 + "|" + IP2dns2 + "|1";
            try
            {
                FileStream fstxt = new FileStream(iptxtfile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                StreamWriter swtxt = new StreamWriter(fstxt, System.Text.Encoding.GetEncoding("gb2312"));
                swtxt.Write(isovalues);
                swtxt.Flush();
                swtxt.Close();
                fstxt.Close();
            }
            catch
            {
                Console.WriteLine("写入txt文件失败ip,程序退出.");
                swV.WriteLine("写入txt文件失败ip,程序退出.");
                swV.Flush();
                return false;
            }

            // As in makeiso, errors from the tool are only logged and do not change the result.
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = "7i24iislog3.exe";
                p.StartInfo.Arguments = "\"" + ipdir + "\" \"" + isofile + "\" -lFreeHostSystem3.8";
                p.Start();
                Console.WriteLine("ISO OK");
                swV.WriteLine("ISO OK");
                p.WaitForExit();
                p.Close();
            }
            catch (Exception exception)
            {
                Console.WriteLine("执行ISO出错：" + exception.ToString());
                swV.WriteLine("执行ISO出错：" + exception.ToString());
            }


            //2010-7-29添加
            try
            {
                new MainAddISO3().AddISO(vpsname, isofile, swV);
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception exception)
            {
                Console.WriteLine("装入ISO操作失败,可能原来的ISO文件已装入了");
                swV.WriteLine("装入ISO操作失败,可能原来的ISO文件已装入了");
                swV.Flush();
            }

            // Reaching here means the folder and ip.txt were written; the exe copy, ISO build and
            // attach may still have failed.
            return true;
        }

    }
}
