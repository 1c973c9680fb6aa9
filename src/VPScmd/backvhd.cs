/*
 * Backs up a virtual machine's disk image files by copying them to a destination path, reporting
 * progress both on the console and in a per-VPS log file. Each of the four public methods opens
 * that log in append mode and writes a start marker and timestamp. It then fetches the machine
 * listing from MainCreateVm.listVm and returns false if the name is absent. The variants differ in
 * two ways: whether a running machine is turned off before copying and started again afterwards,
 * and whether the companion "-2.vhd" image is copied too. Copy errors are only logged, so a false
 * result means a missing machine or a failed stop or start; the log stream lives in two fields
 * that each method reassigns and closes on every return path.
 */
using System;
using System.Text;
using System.IO;

namespace VPScmd
{
    /// <summary>
    /// Instances carry no data between calls other than the log stream fields; each public method
    /// opens the log, runs one backup and closes the log again.
    /// </summary>
    class backvhd
    {
        /// <summary>
        /// Log file handle. It is opened fresh at the start of each method, so a second call on the
        /// same instance replaces the earlier handle.
        /// </summary>
        private FileStream fsV;
        /// <summary>
        /// Writer over fsV. The Flush calls before each long copy push the progress lines to disk
        /// so that other readers of the shared log can see them while the copy runs.
        /// </summary>
        private StreamWriter swV;
        /// <summary>
        /// Backup with downtime: makes sure the machine is off, copies the main image and its -2
        /// companion, then starts the machine. It returns false if the machine is not listed,
        /// cannot be turned off, or cannot be started. Failed copies still end in true.
        /// </summary>
        public bool backvhdnow(string vpsname,string oridir,string todir)
        {
            // The log path is windir plus a fixed subfolder and the VPS name. The Replace
            // collapses doubled backslashes; for example, a windir ending in "\" would otherwise
            // produce "C:\Windows\\...".
            string vpslogname = (Environment.GetEnvironmentVariable("windir") + @"\7i24.com\freehost\log\" + vpsname + ".txt").Replace("\\\\", "\\");
            // Append creates the log when it is absent and keeps earlier runs. ReadWrite sharing
            // lets other processes open the same log meanwhile. The log folder must already exist,
            // or the constructor throws.
            fsV = new FileStream(vpslogname, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            swV = new StreamWriter(fsV, Encoding.GetEncoding("gb2312"));

            // This opening marker and the closing marker written on every return path below
            // bracket one run's output inside the shared log.
            swV.WriteLine("<!--命令结果-->");
            swV.WriteLine("<!--备份VHD-->");
            swV.WriteLine(System.DateTime.Now);

            // The trailing " 状态" in the search text stops one name from matching a longer one. For
            // vpsname "vm1", an entry "名称: vm10 状态" does not contain "名称: vm1 状态".
            string buf = new MainCreateVm().listVm(false);
            buf = buf.ToLower();
            // IndexOf must return at least 1, so a match at position 0 counts as missing; the
            // listing is expected to have text before the first "名称: " entry. The listing and the
            // name are both compared in lower case.
            if (buf.IndexOf("名称: " + vpsname.ToLower() + " 状态") < 1)
            {
                Console.WriteLine("不存在的VPS,程序退出.");
                swV.WriteLine("不存在的VPS,程序退出.");

                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }
            // Any state text other than 已停止 right after the name leads to a "turnoff" state change
            // request before copying.
            if (buf.IndexOf("名称: " + vpsname.ToLower() + " 状态: 已停止") < 1)
            {
                Console.WriteLine("原来的VPS没有处于停止状态,现在强行停止...");
                swV.WriteLine("原来的VPS没有处于停止状态,现在强行停止...");
                try
                {
                    // The log writer is passed in so the state change writes its own output into
                    // the same log. An exception here aborts before anything is copied.
                    new MainCreateVm().RequestStateChange(vpsname, "turnoff", swV);
                }
                catch (Exception e)
                {
                    Console.WriteLine("强行停止操作失败,程序退出,原因:" + e.ToString());
                    swV.WriteLine("强行停止操作失败,程序退出,原因:" + e.ToString());

                    swV.WriteLine("<!--命令完成-->");
                    swV.Close();
                    fsV.Close();
                    return false;
                }
            }

            // The two copies sit in separate try blocks. If the first copy fails, the second still
            // runs and the machine is still restarted.
            try
            {
                Console.WriteLine("正在复制VHD文件,可能需要20分钟,请稍等...");
                swV.WriteLine("正在复制VHD文件,可能需要20分钟,请稍等...");
                swV.Flush();
                // overwrite true replaces any existing backup at todir. The call blocks until the
                // whole file is copied.
                File.Copy(oridir, todir, true);
                Console.WriteLine("复制文件" + oridir + "到" + todir+"成功");
                swV.WriteLine("复制文件" + oridir + "到" + todir + "成功");
                swV.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("复制文件" + oridir + "到" + todir + "出错" + e.ToString());
                swV.WriteLine("复制文件" + oridir + "到" + todir + "出错" + e.ToString());
            }

            try
            {
                Console.WriteLine("正在复制VHD2文件,可能需要20分钟,请稍等...");
                swV.WriteLine("正在复制VHD文件,可能需要20分钟,请稍等...");
                swV.Flush();
                // The second image path comes from replacing every ".vhd" in both paths; for
                // example, D:\vm\web.vhd becomes D:\vm\web-2.vhd. The match is case-sensitive, so
                // a path written with ".VHD" is not rewritten and the same pair of files is copied
                // again.
                File.Copy(oridir.Replace(".vhd", "-2.vhd"), todir.Replace(".vhd", "-2.vhd"), true);
                Console.WriteLine("复制文件" + oridir.Replace(".vhd", "-2.vhd") + "到" + todir.Replace(".vhd", "-2.vhd") + "成功");
                swV.WriteLine("复制文件" + oridir.Replace(".vhd", "-2.vhd") + "到" + todir.Replace(".vhd", "-2.vhd") + "成功");
                swV.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("复制文件" + oridir.Replace(".vhd", "-2.vhd") + "到" + todir.Replace(".vhd", "-2.vhd") + "出错" + e.ToString());
                swV.WriteLine("复制文件" + oridir.Replace(".vhd", "-2.vhd") + "到" + todir.Replace(".vhd", "-2.vhd") + "出错" + e.ToString());
            }

            // The restart runs whatever happened to the copies. A start failure returns false even
            // though the files may already be copied.
            try
            {
                new MainCreateVm().RequestStateChange(vpsname, "start",swV);
            }
            catch (Exception e)
            {
                Console.WriteLine("启动VPS失败,程序退出,原因:" + e.ToString());
                swV.WriteLine("启动VPS失败,程序退出,原因:" + e.ToString());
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
        /// Uses the same listing check and two-file copy as backvhdnow, but never stops or starts
        /// the machine, so the files are copied while it may be running. It returns false only when
        /// the machine is not listed.
        /// </summary>
        public bool backvhdnow8(string vpsname, string oridir, string todir)
        {
            string vpslogname = (Environment.GetEnvironmentVariable("windir") + @"\7i24.com\freehost\log\" + vpsname + ".txt").Replace("\\\\", "\\");
            fsV = new FileStream(vpslogname, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            swV = new StreamWriter(fsV, Encoding.GetEncoding("gb2312"));

            swV.WriteLine("<!--命令结果-->");
            swV.WriteLine("<!--备份VHD-->");
            swV.WriteLine(System.DateTime.Now);

            string buf = new MainCreateVm().listVm(false);
            buf = buf.ToLower();
            if (buf.IndexOf("名称: " + vpsname.ToLower() + " 状态") < 1)
            {
                Console.WriteLine("不存在的VPS,程序退出.");
                swV.WriteLine("不存在的VPS,程序退出.");

                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }
            // This branch only writes a note, and execution continues into the copies whatever the
            // state is.
            if (buf.IndexOf("名称: " + vpsname.ToLower() + " 状态: 已停止") < 1)
            {
                Console.WriteLine("原来的VPS没有处于停止状态,操作系统是windows server 8不需要停止VPS");
                swV.WriteLine("原来的VPS没有处于停止状态,操作系统是windows server 8不需要停止VPS");

            }

            try
            {
                Console.WriteLine("正在复制VHD文件,可能需要20分钟,请稍等...");
                swV.WriteLine("正在复制VHD文件,可能需要20分钟,请稍等...");
                swV.Flush();
                File.Copy(oridir, todir, true);
                Console.WriteLine("复制文件" + oridir + "到" + todir + "成功");
                swV.WriteLine("复制文件" + oridir + "到" + todir + "成功");
                swV.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("复制文件" + oridir + "到" + todir + "出错" + e.ToString());
                swV.WriteLine("复制文件" + oridir + "到" + todir + "出错" + e.ToString());
            }

            try
            {
                Console.WriteLine("正在复制VHD2文件,可能需要20分钟,请稍等...");
                swV.WriteLine("正在复制VHD文件,可能需要20分钟,请稍等...");
                swV.Flush();
                File.Copy(oridir.Replace(".vhd", "-2.vhd"), todir.Replace(".vhd", "-2.vhd"), true);
                Console.WriteLine("复制文件" + oridir.Replace(".vhd", "-2.vhd") + "到" + todir.Replace(".vhd", "-2.vhd") + "成功");
                swV.WriteLine("复制文件" + oridir.Replace(".vhd", "-2.vhd") + "到" + todir.Replace(".vhd", "-2.vhd") + "成功");
                swV.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("复制文件" + oridir.Replace(".vhd", "-2.vhd") + "到" + todir.Replace(".vhd", "-2.vhd") + "出错" + e.ToString());
                swV.WriteLine("复制文件" + oridir.Replace(".vhd", "-2.vhd") + "到" + todir.Replace(".vhd", "-2.vhd") + "出错" + e.ToString());
            }

            // Copy errors above were only logged, so every run that gets past the listing check
            // ends here with true.
            swV.WriteLine("<!--命令完成-->");
            swV.Flush();
            swV.Close();
            fsV.Close();
            return true;
        }


        /// <summary>
        /// Like backvhdnow, with the same turnoff beforehand and start afterwards, but it copies
        /// only the first disk image from oridir to todir.
        /// </summary>
        public bool backvhdonlyc(string vpsname, string oridir, string todir)
        {
            string vpslogname = (Environment.GetEnvironmentVariable("windir") + @"\7i24.com\freehost\log\" + vpsname + ".txt").Replace("\\\\", "\\");
            fsV = new FileStream(vpslogname, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            swV = new StreamWriter(fsV, Encoding.GetEncoding("gb2312"));

            swV.WriteLine("<!--命令结果-->");
            swV.WriteLine("<!--备份VHD-->");
            swV.WriteLine(System.DateTime.Now);

            string buf = new MainCreateVm().listVm(false);
            buf = buf.ToLower();
            if (buf.IndexOf("名称: " + vpsname.ToLower() + " 状态") < 1)
            {
                Console.WriteLine("不存在的VPS,程序退出.");
                swV.WriteLine("不存在的VPS,程序退出.");

                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }
            if (buf.IndexOf("名称: " + vpsname.ToLower() + " 状态: 已停止") < 1)
            {
                Console.WriteLine("原来的VPS没有处于停止状态,现在强行停止...");
                swV.WriteLine("原来的VPS没有处于停止状态,现在强行停止...");
                try
                {
                    new MainCreateVm().RequestStateChange(vpsname, "turnoff", swV);
                }
                catch (Exception e)
                {
                    Console.WriteLine("强行停止操作失败,程序退出,原因:" + e.ToString());
                    swV.WriteLine("强行停止操作失败,程序退出,原因:" + e.ToString());

                    swV.WriteLine("<!--命令完成-->");
                    swV.Close();
                    fsV.Close();
                    return false;
                }
            }

            try
            {
                Console.WriteLine("正在复制VHD文件(第一硬盘),可能需要20分钟,请稍等...");
                swV.WriteLine("正在复制VHD文件(第一硬盘),可能需要20分钟,请稍等...");
                swV.Flush();
                File.Copy(oridir, todir, true);
                Console.WriteLine("复制文件" + oridir + "到" + todir + "成功");
                swV.WriteLine("复制文件" + oridir + "到" + todir + "成功");
                swV.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("复制文件" + oridir + "到" + todir + "出错" + e.ToString());
                swV.WriteLine("复制文件" + oridir + "到" + todir + "出错" + e.ToString());
            }

             // As in backvhdnow, the machine is started whether or not the copy succeeded.
             try
            {
                new MainCreateVm().RequestStateChange(vpsname, "start",swV);
            }
            catch (Exception e)
            {
                Console.WriteLine("启动VPS失败,程序退出,原因:" + e.ToString());
                swV.WriteLine("启动VPS失败,程序退出,原因:" + e.ToString());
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
        /// Copies only the first disk image without stopping or starting the machine. After the
        /// listing check it returns true whatever the copy result.
        /// </summary>
        public bool backvhd8onlyc(string vpsname, string oridir, string todir)
        {
            string vpslogname = (Environment.GetEnvironmentVariable("windir") + @"\7i24.com\freehost\log\" + vpsname + ".txt").Replace("\\\\", "\\");
            fsV = new FileStream(vpslogname, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            swV = new StreamWriter(fsV, Encoding.GetEncoding("gb2312"));

            swV.WriteLine("<!--命令结果-->");
            swV.WriteLine("<!--备份VHD-->");
            swV.WriteLine(System.DateTime.Now);

            string buf = new MainCreateVm().listVm(false);
            buf = buf.ToLower();
            if (buf.IndexOf("名称: " + vpsname.ToLower() + " 状态") < 1)
            {
                Console.WriteLine("不存在的VPS,程序退出.");
                swV.WriteLine("不存在的VPS,程序退出.");

                swV.WriteLine("<!--命令完成-->");
                swV.Close();
                fsV.Close();
                return false;
            }
            // This only adds a log note, and the copy goes ahead even if the machine is running.
            if (buf.IndexOf("名称: " + vpsname.ToLower() + " 状态: 已停止") < 1)
            {
                Console.WriteLine("原来的VPS没有处于停止状态,操作系统是windows server 8不需要停止VPS");
                swV.WriteLine("原来的VPS没有处于停止状态,操作系统是windows server 8不需要停止VPS");
            }

            try
            {
                Console.WriteLine("正在不停机复制VHD文件(第一硬盘),可能需要20分钟,请稍等...");
                swV.WriteLine("正在不停机复制VHD文件(第一硬盘),可能需要20分钟,请稍等...");
                swV.Flush();
                File.Copy(oridir, todir, true);
                Console.WriteLine("复制文件" + oridir + "到" + todir + "成功");
                swV.WriteLine("复制文件" + oridir + "到" + todir + "成功");
                swV.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine("复制文件" + oridir + "到" + todir + "出错" + e.ToString());
                swV.WriteLine("复制文件" + oridir + "到" + todir + "出错" + e.ToString());
            }

           
            // The closing marker is written after a failed copy as well, because the copy error
            // was already caught and logged above.
            swV.WriteLine("<!--命令完成-->");
            swV.Flush();
            swV.Close();
            fsV.Close();
            return true;
        }
    }
}
