/*
 * Runs as a command-line tool that manages Hyper-V virtual machines on the local host through the
 * root\virtualization WMI namespace and through hidden PowerShell processes. Main first ties the
 * install to this machine: it reads a 64-character registry value, hashes a prefix plus "vps" plus
 * each host address and its adapter MAC, and needs one digest to match; it then hashes a fixed
 * executable under the Windows directory and checks that against a second registry value. Only
 * after both checks does it dispatch on args[0] to a verb branch that runs PowerShell, calls a
 * helper class, or calls the private WMI methods below. The static fsV/swV pair is opened by the
 * "addiso" and "action" branches and handed to the code that writes per-VM logs. The exit code is
 * 1 when the machine check fails or an exception escapes a branch, and 0 otherwise, including
 * operations whose failure is only printed.
 */
using System;
using System.Management;
using System.IO;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;

namespace VPScmd
{
	/// <summary>
	/// Holds the entry point plus WMI helpers that delete, shut down, list, change the state of and
	/// define virtual machines; Main creates a fresh instance whenever it needs an instance method.
	/// </summary>
	internal class MainCreateVm
	{
		/// <summary>
		/// Log stream shared by the "addiso" and "action" branches; each opens it in append mode on
		/// a per-VM text file and closes it before returning.
		/// </summary>
		private static FileStream fsV=null;
        /// <summary>
        /// Writer over fsV using gb2312; it is passed to AddISO and RequestStateChange so they
        /// append their results after the timestamp line that Main writes first.
        /// </summary>
        private static StreamWriter swV=null;
        
        /// <summary>
        /// Main checks the registry, the network identity and an executable's hash in that order,
        /// and only then reads the verb, so every verb depends on all three checks passing.
        /// </summary>
        private static int Main(string[] args)
        {
			try
			{
				// All seven flags are set together when any host address produces the stored
				// digest; key6 and key7 are also passed on to MakeVps and InstallOS.
				bool key1=false;
				bool key2=false;
				bool key3=false;
				bool key4=false;
				bool key5=false;
				bool key6=false;
				bool key7=false;
				//get all mac and ip on this machine to hash mac+ip+key
				string leeregkey1="";
				// leehashkey1 gets the first 32 characters of the registry value (the prefix of
				// the hashed text) and leeregkey1 the last 32 (the expected lowercase MD5 hex
				// digest).
				string leehashkey1="";
				string leemykey="";
				try{
					Microsoft.Win32.RegistryKey leelocalkey1,leelocalkey2;
					leelocalkey1=Microsoft.Win32.Registry.LocalMachine;
					leelocalkey2=leelocalkey1.OpenSubKey(@"SYSTEM\LIWEIWENSOFT\INSTALLFreeHost\");
					// A missing subkey or value makes OpenSubKey or GetValue yield null, so
					// ToString throws, the catch runs and the program exits with 1.
					leeregkey1=leelocalkey2.GetValue("5").ToString();
					// The value is split only when it is exactly 64 characters long; with any
					// other length leeregkey1 keeps the whole string and leehashkey1 stays empty.
					if(leeregkey1.Length==64){
						leeregkey1=leeregkey1.Substring(32,32);
						leehashkey1=leelocalkey2.GetValue("5").ToString().Substring(0,32);
					}
                    // A 64-character value is cut to its first 32 characters; a missing value
                    // throws into the same catch and exits with 1.
                    leemykey = leelocalkey2.GetValue("7").ToString();
                    if (leemykey.Length == 64)
                    { 
                        leemykey=leemykey.Remove(32,32); 
                    }
				}
				catch{
					leeregkey1="error";
					System.Console.WriteLine("参数无效A!");
					return 1;
				}
				System.Net.IPHostEntry ipe=new System.Net.IPHostEntry();
				try{
					// Resolves the local host name to its address list; each address gets its own
					// hash attempt in the loop below.
					ipe=System.Net.Dns.Resolve(System.Net.Dns.GetHostName());
				}
				catch{
					System.Console.WriteLine("参数无效B!");
					return 1;
				}
				key1=false;
				key2=false;
				key3=false;
				key4=false;
				key5=false;
				key6=false;
				key7=false;
				// For each resolved address, scans the IP-enabled adapter configurations for one
				// listing that exact address string and takes its MAC; if none lists it, leemac1
				// stays empty and the hash is built without a MAC.
				for(int lee22=0;lee22<ipe.AddressList.Length;lee22++){
					string leemac1="";
					//get macc
					try{
						//get macb
						ManagementClass mcb = new ManagementClass("Win32_NetworkAdapterConfiguration");
						mcb.GetInstances();
                        //get macc
						ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
						ManagementObjectCollection moc= mc.GetInstances();
						foreach(ManagementObject mo in moc)
						{
							if((bool)mo["IPEnabled"])
							{
								string[] ipadr = (string[]) mo["IPAddress"];
					
								foreach ( string myiptar in ipadr)
								{
									if(myiptar == ipe.AddressList[lee22].ToString())
									{
										// If several adapters list the same address, the last one
										// enumerated supplies the MAC.
										leemac1=mo["MacAddress"].ToString();
									}
								}
							}
							// Each configuration object is disposed once it has been checked,
							// whether or not it matched.
							mo.Dispose();
						}
					}
					catch{
						leemac1="error";
						System.Console.WriteLine("参数无效C!");
						return 1;
					}
					string leehash = leehashkey1;
					leehash+="vps";
					leehash+=leemac1;
					leehash+=ipe.AddressList[lee22].ToString();
					// HashPasswordForStoringInConfigFile returns uppercase hex, so ToLower is
					// applied before comparing, and a match needs the stored digest to be
					// lowercase. One matching address is enough, and later addresses never clear
					// the flags.
					if( leeregkey1 == System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(leehash,"MD5").ToLower()){
						key1=true;
						key2=true;
						key3=true;
						key4=true;
						key5=true;
						key6=true;
						key7=true;
					}
				}
				// The flags are only ever set together, so these checks pass or fail as one; a
				// failure prints a message and returns exit code 1.
				if(!key1 || !key2 || !key3 || !key4)
				{
					System.Console.WriteLine("参数无效D!");
					return 1;
				}
				if(!key5)
				{
					System.Console.WriteLine("参数无效E!");
					return 1;
				}
				// Every verb needs at least three arguments, even one that reads only args[1];
				// this rejection returns 0, not 1.
				if(args.Length < 3)
				{
					System.Console.WriteLine("参数无效F");
					return 0;
				}
				
			// Second check: the MD5 of a fixed executable in the Windows directory, written as
			// lowercase hex, is suffixed and hashed again, and the result must equal a value
			// stored in another registry key.
			System.Security.Cryptography.HashAlgorithm leemd5cret = System.Security.Cryptography.MD5.Create();
			//verify machine code is ok
			//get md5 of the installed executable
			    FileStream leefscret;
			    byte[] leemd5file;
				string leepleasereturn="vpsrun";
				try{
                    
					string lee7i24file=System.Environment.GetEnvironmentVariable("windir");
					lee7i24file += "\\galrolor.exe";
					// Collapses the doubled backslash produced when windir already ends with one.
					lee7i24file = lee7i24file.Replace("\\\\", "\\");
					FileInfo lee7i24exefile = new FileInfo(lee7i24file);
					// FileShare.ReadWrite lets the file be opened for hashing even while other
					// processes hold it open for reading or writing.
					leefscret = lee7i24exefile.Open(FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
					leemd5file = leemd5cret.ComputeHash(leefscret);
					leefscret.Close();        
					// BitConverter writes bytes as "0A-1B-..."; removing the dashes and
					// lowercasing gives "0a1b...", the form that is concatenated below.
					leepleasereturn = BitConverter.ToString(leemd5file).Replace("-","").ToLower();
				}
				catch
				{
                   // A missing or unreadable executable ends the run here with exit code 0.
                   System.Console.WriteLine("参数无效!!");
                   return 0;
				}
				
                            string leevpsemptylicense = "";
                            try
                            {
                                Microsoft.Win32.RegistryKey leelocalkeypass1, leelocalkeypass2;
                                leelocalkeypass1 = Microsoft.Win32.Registry.LocalMachine;
                                leelocalkeypass2 = leelocalkeypass1.OpenSubKey(@"system\LIWEIWENSOFT\freehost\");
                                leevpsemptylicense = leelocalkeypass2.GetValue("vkeypass").ToString();
                            }
                            catch
                            {
                                System.Console.WriteLine("参数无效!!!");
                                return 0;
                            }
                            // If the file digest is d, the lowercase MD5 of d + "vpscdm" must
                            // equal the registry value "vkeypass"; a missing key or value has
                            // already returned 0 above.
                            string leechkpass = leepleasereturn + "vpscdm";
                            if (System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(leechkpass, "MD5").ToLower() != leevpsemptylicense)
                            {
                                System.Console.WriteLine("参数无效!!!!");
                                return 0;
                            }
				
				// vpsanalog: args[1] chooses enableall or enableone; other values go on to the
				// chained stages, where args[2] = "makecsv", args[3] = "clearana" and args[4] =
				// "upload" each run only when enough arguments are present.
				if ( args[0] == "vpsanalog" )
				{
					// enableall pipes every VM on the local host into Enable-VMResourceMetering;
					// it does not return, so the CSV, reset and upload stages below can still run
					// in the same call.
					if ( args[1] == "enableall" )
					{
						if(args.Length <2)
						{
							System.Console.WriteLine("参数无效Eall");
							return 0;
						}
						try
						{
							System.Console.WriteLine("启用所有的VPS资源分析...");
							System.Diagnostics.Process p = new System.Diagnostics.Process();
							p.StartInfo.FileName = "C:\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
							p.StartInfo.Arguments = "-command \"& { Get-VM -ComputerName localhost | Enable-VMResourceMetering; }";
							p.StartInfo.CreateNoWindow = true;
							p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
							p.StartInfo.UseShellExecute = false;
							p.StartInfo.RedirectStandardOutput = true;
							p.StartInfo.RedirectStandardError = true;
							p.Start();
							// The redirected output is read to the end and discarded before the
							// process is waited on and closed.
							p.StandardOutput.ReadToEnd();
							p.StandardError.ReadToEnd();
							p.WaitForExit();
							p.Close();
							System.Console.WriteLine("设置完成");
						}
						catch (System.Exception e)
						{
							System.Console.WriteLine("操作失败" + e.ToString());
						}
					}
					// enableone returns from every path, so the later stages never run after it.
					if ( args[1] == "enableone" )
					{
						if(args.Length <3)
						{
							System.Console.WriteLine("参数无效eone!");
							return 0;
						}
						try
						{
							System.Console.WriteLine("启用单个VPS资源分析...");
							System.Diagnostics.Process p = new System.Diagnostics.Process();
							p.StartInfo.FileName = "C:\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
							p.StartInfo.Arguments = "-command \"& { Get-VM -ComputerName localhost | Enable-VMResourceMetering; }";
							// Replacing "-ComputerName localhost" with the quoted name gives a
							// positional name filter: args[2] = web01 yields "Get-VM 'web01' |
							// Enable-VMResourceMetering".
							p.StartInfo.Arguments = p.StartInfo.Arguments.Replace("-ComputerName localhost", PowerShellLiteral(args[2]));
							p.StartInfo.CreateNoWindow = true;
							p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
							p.StartInfo.UseShellExecute = false;
							p.StartInfo.RedirectStandardOutput = true;
							p.StartInfo.RedirectStandardError = true;
							p.Start();
							string reout = p.StandardOutput.ReadToEnd();
							string reerr = p.StandardError.ReadToEnd();
							p.WaitForExit();
							p.Close();
							System.Console.Write(reout);
							System.Console.Write(reerr);
							System.Console.WriteLine("设置完成");
							return 0;
						}
						catch (System.Exception e)
						{
							System.Console.WriteLine("操作失败" + e.ToString());
							return 0;
						}
					}
					if(args.Length <3)
					{
						System.Console.WriteLine("完成ana-M");
						return 0;
					}
					string fileout="";
					string stroutput="error";
					try{
						Microsoft.Win32.RegistryKey localkeycsv1,localkeycsv2;
						localkeycsv1=Microsoft.Win32.Registry.LocalMachine;
						localkeycsv2=localkeycsv1.OpenSubKey(@"SYSTEM\LIWEIWENSOFT\FreeHost");
						// The CSV path is <inidir>\log\VPS_<year>_<month>_<day>_<hour>.csv with
						// unpadded numbers, so month 3 and hour 9 appear as 3 and 9; every call in
						// the same hour uses the same file.
						fileout = localkeycsv2.GetValue("inidir").ToString() + "\\log\\VPS_"+DateTime.Now.Year.ToString()+"_"+DateTime.Now.Month.ToString()+"_"+DateTime.Now.Day.ToString()+"_"+DateTime.Now.Hour.ToString()+".csv";
					}
					catch{
						System.Console.WriteLine("出错,找不到csvpath位置!");
						return 0;
					}
					// makecsv builds the CSV inside PowerShell from Measure-VM for each VM with
					// metering enabled: a header line, then one row per VM, with inbound traffic
					// from TotalTraffic[0], outbound from [1] and their sum as the total.
					if ( args[2] == "makecsv" ){
						try
						{
							System.Diagnostics.Process p = new System.Diagnostics.Process();
							p.StartInfo.FileName = "C:\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
							// Each \\\" in the C# literal reaches PowerShell as a quote inside the
							// -command string, and `n is PowerShell's newline escape.
							p.StartInfo.Arguments = "-command \"& { $CSV=\\\"#VMName,VMId,MeteringDuration,AvgCPU,CPUUsage,AvgRAM,MinRAM,MaxRAM,TotalDisk,VMTotalTraffic,VMNetworkInbound,VMNetworkOutbound`n\\\";$VMs = (Get-VM -ComputerName localhost | where ResourceMeteringEnabled -eq $True | Measure-VM);foreach ($VM in $VMs){$CSV+=$VM.VMName;$CSV+=\\\",\\\";$CSV+=$VM.VMId;$CSV+=\\\",\\\";$CSV+=$VM.MeteringDuration;$CSV+=\\\",\\\";$CSV+=$VM.AvgCPU;$CSV+=\\\",\\\";$CSV+=$VM.CPUUsage;$CSV+=\\\",\\\";$CSV+=$VM.AvgRAM;$CSV+=\\\",\\\";$CSV+=$VM.MinRAM;$CSV+=\\\",\\\";$CSV+=$VM.MaxRAM;$CSV+=\\\",\\\";$CSV+=$VM.TotalDisk;$CSV+=\\\",\\\";$VMNetworkInbound = $VM.NetworkMeteredTrafficReport.TotalTraffic[0];$VMNetworkOutbound = $VM.NetworkMeteredTrafficReport.TotalTraffic[1];$VMTotalTraffic = $VMNetworkInbound + $VMNetworkOutbound;$CSV+=$VMTotalTraffic;$CSV+=\\\",\\\";$CSV+=$VMNetworkInbound;$CSV+=\\\",\\\";$CSV+=$VMNetworkOutbound;$CSV+=\\\"`n\\\";};$CSV}";
							p.StartInfo.CreateNoWindow = true;
							p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
							p.StartInfo.UseShellExecute = false;
							p.StartInfo.RedirectStandardOutput = true;
							p.StartInfo.RedirectStandardError = true;
							p.Start();
							// stroutput keeps the generated CSV so the upload stage can send it
							// without reading the file back; it stays "error" only when this stage
							// was skipped or failed before this line.
							stroutput = p.StandardOutput.ReadToEnd();
							string reerr = p.StandardError.ReadToEnd();
							p.WaitForExit();
							p.Close();
							System.Console.Write(stroutput);
							System.Console.Write(reerr);
							// FileMode.Create replaces an earlier CSV from the same hour; the text
							// is written as GB2312.
							FileStream fs = new FileStream(fileout, FileMode.Create, FileAccess.Write, FileShare.Read);
							StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.GetEncoding("GB2312"));
							sw.Write(stroutput);
							sw.Flush();
							sw.Close();
							fs.Close();
						}
						catch (System.Exception e)
						{
							System.Console.WriteLine("操作失败" + e.ToString());
						}
					}
					// A fourth argument is needed to reach the reset stage; with fewer, the branch
					// ends here after any CSV work.
					if(args.Length <4)
					{
						System.Console.WriteLine("完成before C");
						return 0;
					}
					// clearana resets the metering counters of every VM only after any CSV above
					// was written, so the exported figures cover the period before the reset.
					if ( args[3] == "clearana" )
					{
						try
						{
							System.Console.WriteLine("重置所有的VPS资源分析...");
							System.Diagnostics.Process p = new System.Diagnostics.Process();
							p.StartInfo.FileName = "C:\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
							p.StartInfo.Arguments = "-command \"& { Get-VM -ComputerName localhost |  Reset-VMResourceMetering; }";
							p.StartInfo.CreateNoWindow = true;
							p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
							p.StartInfo.UseShellExecute = false;
							p.StartInfo.RedirectStandardOutput = true;
							p.StartInfo.RedirectStandardError = true;
							p.Start();
							p.WaitForExit();
							p.Close();
							System.Console.WriteLine("设置完成");
						}
						catch (System.Exception e)
						{
							System.Console.WriteLine("操作失败" + e.ToString());
						}
					}
					// Upload needs args[5], sent as the id in the query string, and args[6], used
					// as the host name, so seven arguments are required.
					if(args.Length <7)
					{
						System.Console.WriteLine("完成before U");
						return 0;
					}
					if( args[4] == "upload" ){
						try
						{
						    // If makecsv did not run in this call, the current hour's CSV is read
						    // back instead; a missing file makes the FileStream throw, and the
						    // outer catch of this stage prints the failure.
						    if(stroutput == "error"){
							    FileStream fscsv;
								fscsv = new FileStream(fileout,FileMode.Open);
								StreamReader readfile = new StreamReader(fscsv, System.Text.Encoding.GetEncoding("GB2312"));
								stroutput = readfile.ReadToEnd();
								readfile.Close();
							}
							System.Console.WriteLine("上传VPS资源分析...");
                            System.Console.WriteLine("开始执行更新上传命令");
                            string leeyin = "keyerr";
                            try {
                            Microsoft.Win32.RegistryKey leelocalkeyp4, leelocalkeyp5;
                            leelocalkeyp4 = Microsoft.Win32.Registry.LocalMachine;
                            leelocalkeyp5 = leelocalkeyp4.OpenSubKey(@"SYSTEM\LIWEIWENSOFT\FreeHost\");
                            // This registry value is sent as a custom request header; a missing
                            // key or value prints an error and returns 0 without uploading.
                            leeyin = leelocalkeyp5.GetValue("sharepass").ToString();
                            }
                            catch{
                            	System.Console.WriteLine("REG err!");
                            	return 0;
                            }
                            try
                            {
                                //构造HttpWebRequest对象
								string setto="http://" + args[6] + "/autorun/vpsana.asp?op=upload&id="+args[5];
                                System.Net.HttpWebRequest webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(setto);
                                webRequest.Method = "POST";//传递参数的方式
                                // Timeout is in milliseconds: 1,200,000 ms is 20 minutes.
                                webRequest.Timeout = 1200000;
                                webRequest.Accept = "*/*";
                                webRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; WOW64; SLCC1; .NET CLR 2.0.50727; InfoPath.2; .NET CLR 3.5.30729; .NET CLR 3.0.30618)";
                                webRequest.Headers.Add("Accept-Language", "zh-cn");
                                webRequest.Headers.Add("UA-CPU", "x86");
                                // Compression is requested by header rather than by automatic
                                // decompression, so the response stream is unwrapped by hand
                                // below.
                                webRequest.Headers.Add(System.Net.HttpRequestHeader.AcceptEncoding, "gzip,deflate");
                                webRequest.Headers.Add("FreeHostsyn", leeyin);
                                webRequest.KeepAlive = true;
                                webRequest.ContentType = "application/x-www-form-urlencoded";
                                Encoding encoding = Encoding.GetEncoding("gb2312");
                                // The body is the raw CSV text encoded as gb2312; ContentLength
                                // must be the byte count, which differs from the character count
                                // when names are not ASCII.
                                byte[] POST = encoding.GetBytes(stroutput);
                                webRequest.ContentLength = POST.Length;
                                Stream newStream = webRequest.GetRequestStream();
                                newStream.Write(POST, 0, POST.Length);
                                newStream.Close();
                                System.Net.HttpWebResponse webrsp = (System.Net.HttpWebResponse)webRequest.GetResponse();
                                Stream streamRes;
                                Console.WriteLine(webrsp.ContentEncoding);
                                streamRes = webrsp.GetResponseStream();
                                // The decompressor is chosen from Content-Encoding; an empty or
                                // other encoding leaves the raw stream.
                                if (webrsp.ContentEncoding.ToLower().Contains("gzip"))
                                    streamRes = new System.IO.Compression.GZipStream(streamRes, System.IO.Compression.CompressionMode.Decompress);
                                else if (webrsp.ContentEncoding.ToLower().Contains("deflate"))
                                    streamRes = new System.IO.Compression.DeflateStream(streamRes, System.IO.Compression.CompressionMode.Decompress);
                                // The true argument turns on byte-order-mark detection, which
                                // overrides GB2312 if the body starts with a BOM.
                                StreamReader leesr = new StreamReader(streamRes, Encoding.GetEncoding("GB2312"), true);
                                string returnstr = leesr.ReadToEnd();
                                webrsp.Close();
                                streamRes.Close();
								Console.WriteLine(returnstr);
                            }
                            catch (Exception e)
                            {
                                // Errors in the HTTP exchange are caught here, so the stage still
                                // goes on to print its completion line.
                                Console.WriteLine("状态操作发生了错误:" + e.Message, System.Diagnostics.EventLogEntryType.Error);
                            }	
							System.Console.WriteLine("设置完成");
						}
						catch (System.Exception e)
						{
							System.Console.WriteLine("操作失败" + e.ToString());
						}
					}
					return 0;
				}
				// installos passes args[1]..args[19] in order, with key7 inserted between args[11]
				// and args[12]; fewer than 20 arguments prints an error and returns.
				if( args[0] == "installos" )
				{
					if(args.Length <20)
					{
						System.Console.WriteLine("参数无效G");
						return 0;
					}
					try
					{
					InstallOS oper1=new InstallOS();
					oper1.installnow(args[1],args[2],args[3],args[4],args[5],args[6],args[7],args[8],args[9],args[10],args[11],key7,args[12],args[13],args[14],args[15],args[16],args[17],args[18],args[19]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
					return 0;
				}
				// setippass has the same argument shape as installos but calls installSETPASS.
				if( args[0] == "setippass" )
				{
					if(args.Length <20)
					{
						System.Console.WriteLine("参数无效GH");
						return 0;
					}
					try
					{
					InstallOS oper1=new InstallOS();
					oper1.installSETPASS(args[1],args[2],args[3],args[4],args[5],args[6],args[7],args[8],args[9],args[10],args[11],key7,args[12],args[13],args[14],args[15],args[16],args[17],args[18],args[19]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
					return 0;
				}
				// makevps passes args[1]..args[7], key6 and args[8]; Makevpsnow is outside any
				// local try, so its exceptions reach the outer catch and the exit code is 1.
				if ( args[0] == "makevps" )
				{
					if(args.Length <9)
					{
						System.Console.WriteLine("参数无效H");
						return 0;
					}	
					MakeVps oper1=new MakeVps();
					oper1.Makevpsnow(args[1],args[2],args[3],args[4],args[5],args[6],args[7],key6,args[8]);
					// Bandwidth is set only when more than ten arguments are given: args[9]
					// becomes the reservation and args[10] the limit.
					if ( args.Length >10)
					{
						try
						{
							System.Console.WriteLine("设置带宽中...");
							System.Diagnostics.Process paA = new System.Diagnostics.Process();
							paA.StartInfo.FileName = "C:\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
							paA.StartInfo.Arguments = "-command \"& {$feature = Get-VMSystemSwitchExtensionPortFeature -FeatureName \\\"Ethernet Switch Port Bandwidth Settings\\\";$feature.SettingData.Reservation = A-bravivel;$feature.SettingData.Limit = B-bravivel;Add-VMSwitchExtensionPortFeature -VMName test7i24vps -VMSwitchExtensionFeature $feature; } ";
							// The VM name becomes a single-quoted PowerShell literal, so a name
							// such as O'Brien becomes 'O''Brien' and stays one argument.
							paA.StartInfo.Arguments = paA.StartInfo.Arguments.Replace("test7i24vps", PowerShellLiteral(args[2]));
							// Parsing as ulong first means only plain non-negative integers reach
							// the script; any other text throws and prints the bandwidth failure,
							// after the VM has already been created.
							paA.StartInfo.Arguments = paA.StartInfo.Arguments.Replace("A-bravivel", ulong.Parse(args[9], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
							paA.StartInfo.Arguments = paA.StartInfo.Arguments.Replace("B-bravivel", ulong.Parse(args[10], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
							paA.StartInfo.CreateNoWindow = true;
							paA.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
							paA.Start();
							paA.WaitForExit();
							paA.Close();
							System.Console.WriteLine("设置完成");
						}
						catch (System.Exception e)
						{
							System.Console.WriteLine("设置带宽失败" + e.ToString());
						}
					}
					return 0;
				}
				if( args[0] == "backvhd" )
				{
					// The four backup verbs share this check of at least four arguments and differ
					// only in which backvhd method receives args[1]..args[3].
					if(args.Length <4)
					{
						System.Console.WriteLine("参数无效I");
						return 0;
					}
					try
					{
						backvhd oper1=new backvhd();
						oper1.backvhdnow(args[1],args[2],args[3]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败J" + e.ToString());
					}
					return 0;
				}
				if( args[0] == "backvhdonlyc" )
				{
					if(args.Length <4)
					{
						System.Console.WriteLine("参数无效I");
						return 0;
					}
					try
					{
						backvhd oper1=new backvhd();
						oper1.backvhdonlyc(args[1],args[2],args[3]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败J" + e.ToString());
					}
					return 0;
				}
				
				if( args[0] == "backvhd8" )
				{
					if(args.Length <4)
					{
						System.Console.WriteLine("参数无效I");
						return 0;
					}
					try
					{
						backvhd oper1=new backvhd();
						oper1.backvhdnow8(args[1],args[2],args[3]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败J" + e.ToString());
					}
					return 0;
				}
				
				if( args[0] == "backvhd8onlyc" )
				{
					if(args.Length <4)
					{
						System.Console.WriteLine("参数无效I");
						return 0;
					}
					try
					{
						backvhd oper1=new backvhd();
						oper1.backvhd8onlyc(args[1],args[2],args[3]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败J" + e.ToString());
					}
					return 0;
				}
				
				if ( args[0] == "getcpu" )
				{
					// getcpu requires three arguments even though doperchek is called without any.
					if(args.Length <3)
					{
						System.Console.WriteLine("参数无效K");
						return 0;
					}	
					try
					{
						GETCPU oper1=new GETCPU();
						oper1.doperchek();
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败L" + e.ToString());
					}
					return 0;
				}
				// delswp looks up switch args[1], then its port args[2], and deletes that port;
				// the objects are disposed only on the success path.
				if ( args[0] == "delswp" )
				{
					if(args.Length <3)
					{
						System.Console.WriteLine("参数无效M");
						return 0;
					}	
					try
					{
						String switchName = args[1];
						String portName = args[2];
						DeleteSwitchPortClass switchPorts = new DeleteSwitchPortClass();
						
						System.Management.ManagementObject my_switch2 = switchPorts.GetVirtualSwitch(switchName);
						System.Management.ManagementObject switch_port2 = switchPorts.GetVirtualSwitchPort(my_switch2, portName);
						switchPorts.DeleteSwitchPort(switch_port2);
						my_switch2.Dispose();
						switch_port2.Dispose();
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("delsw操作失败" + e.ToString());
					}
					return 0;
				}
				// modi passes args[1]..args[8] to ModifyAll, then updates bandwidth with
				// Set-VMSwitchExtensionPortFeature, which changes the feature already on the VM
				// instead of adding one.
				if ( args[0] == "modi" )
				{
					if(args.Length <9)
					{
						System.Console.WriteLine("参数无效N");
						return 0;
					}	
					try
					{
						ModifyAll oper1=new ModifyAll();
						oper1.modi(args[1],args[2],args[3],args[4],args[5],args[6],args[7],args[8]);
						// The length test comes first so args[10] is never read when absent; a
						// value of "0" skips the bandwidth update.
						if(args.Length > 10 && args[10] != "0")
						{
							try
							{
								System.Console.WriteLine("设置带宽中...");
								System.Diagnostics.Process pq = new System.Diagnostics.Process();
								pq.StartInfo.FileName = "C:\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
								pq.StartInfo.Arguments = "-command \"& {$ModifiedFeature = Get-VMSwitchExtensionPortFeature -VMName test7i24vps -FeatureName \\\"Ethernet Switch Port Bandwidth Settings\\\";$ModifiedFeature.SettingData.Reservation = A-bravivel;$ModifiedFeature.SettingData.Limit = B-bravivel;Set-VMSwitchExtensionPortFeature -VMName test7i24vps -VMSwitchExtensionFeature $ModifiedFeature; }";
								pq.StartInfo.Arguments = pq.StartInfo.Arguments.Replace("test7i24vps", PowerShellLiteral(args[2]));
								pq.StartInfo.Arguments = pq.StartInfo.Arguments.Replace("A-bravivel", ulong.Parse(args[9], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
								pq.StartInfo.Arguments = pq.StartInfo.Arguments.Replace("B-bravivel", ulong.Parse(args[10], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
								pq.StartInfo.CreateNoWindow = true;
								pq.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
								pq.Start();
								pq.WaitForExit();
								pq.Close();
								System.Console.WriteLine("设置完成");
							}
							catch (System.Exception e)
							{
								System.Console.WriteLine("操作失败" + e.ToString());
							}
						}
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
					return 0;
				}
				
				
				// addsw has no length check: missing arguments throw inside the local try, so the
				// failure is printed and 0 is returned.
				if ( args[0] == "addsw" ){
					try
					{
						String switchName = args[1];
						String portName = args[2];
						String vmName = args[3];
						String portType = args[4];
						String portClass = null;
						// The port type is matched without regard to case; any value other than
						// emulated or synthetic leaves portClass null, and that null is passed on
						// to the lookup.
						if ( portType.ToLower() == "emulated" )
						{
							portClass = "Msvm_EmulatedEthernetPort";
						}
						else if ( portType.ToLower() == "synthetic" )
						{
							portClass = "Msvm_SyntheticEthernetPort";
						}
						ConnectSwitchPortClass switchPorts = new ConnectSwitchPortClass();
						
						System.Management.ManagementObject my_switch = switchPorts.GetVirtualSwitch(switchName);
						System.Management.ManagementObject switch_port = switchPorts.GetVirtualSwitchPort(my_switch, portName);
						
						// The connection needs the VM's ethernet port of the chosen class, then
						// that port's LAN endpoint, which is linked to the switch port found
						// above.
						System.Management.ManagementObject ethernetPort = switchPorts.GetVMEthernetPort(vmName, portClass);
						
						System.Management.ManagementObject lanEndpoint = switchPorts.GetVMLanEndPoint(ethernetPort);
						switchPorts.ConnectSwitchPort(switch_port, lanEndpoint);
						my_switch.Dispose();
						switch_port.Dispose();
						ethernetPort.Dispose();
						lanEndpoint.Dispose();
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
					return 0;
				}
				
				
				//create
				if ( args[0] == "create" )
				{
					// create passes args[1] as the display name and args[2] as notes; CreateVm
					// catches and prints its own errors.
					MainCreateVm vm = new MainCreateVm();
					vm.CreateVm(args[1], args[2]);
					return 0;
				}
				if ( args[0] == "showvhd" ){
					try
					{
					    new ShowVHD().GetVirtualHardDiskInfo(args[1]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
				
					return 0;
				}
				if ( args[0] == "makebig" ){
					try
					{
						string path=args[1];
						// ulong.Parse uses the current culture, and any text that fails to parse
						// is printed as a failure by the local catch.
						ulong maxInternalSize=ulong.Parse(args[2]);
						new makebig().ExpandVirtualHardDisk(path,maxInternalSize);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
				
					return 0;
				}
				if ( args[0] == "ModMeM" ){
					try
					{
					    new ModMeM().MemCh(args[1],args[2],args[3]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
				
					return 0;
				}
				
				if ( args[0] == "ModCpu" ){
					try
					{
					    new ModCpu().CPUCh(args[1],args[2],args[3]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
				
					return 0;
				}
				// The usage lines print on every call; createvhd has no local try, so a bad size
				// or a failed creation reaches the outer catch and exits with 1.
				if ( args[0] == "createvhd" )
				{
					System.Console.WriteLine("Usage: CreateDynamicVHD path, maxInternalSize");
					System.Console.WriteLine("maxInternalSize: unit in 1 gigabyte");
					String path = args[1];
					ulong maxInternalSize = ulong.Parse(args[2]);
					CreateDynamicVHD.CreateDynamicVirtualHardDisk(path, maxInternalSize);
					return 0;
				}
				// On an exception, attvhd does not return here; control falls through the
				// remaining verb tests and ends at the final return 0. createdvd and addiso behave
				// the same way.
				if ( args[0] == "attvhd" )
				{
					try
					{
						AttachVHD oper1=new AttachVHD();
						oper1.AddmeVHD(args[1],args[2]);
						oper1.Close();
						return 0;
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
				}
				if ( args[0] == "createdvd" )
				{
					try
					{
						CreateDVD oper1 = new CreateDVD();
						oper1.AddDVDDriver(args[1]);
						oper1.Close();
						return 0;
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
				}
				if ( args[0] == "addiso" )
				{
					try
					{
					// Log path is <windir>\bravivel.com\freehost\log\<args[1]>.txt, with doubled
					// backslashes collapsed, so each VM name gets its own log file.
					String Log_FileDir1 = (Environment.GetEnvironmentVariable("windir") + "\\bravivel.com\\freehost\\log\\"+args[1]+".txt").Replace("\\\\", "\\");
                    // Append mode keeps earlier entries, and FileShare.Write lets other writers
                    // open the same log at the same time.
                    fsV = new FileStream(Log_FileDir1, FileMode.Append, FileAccess.Write, FileShare.Write);
                    swV = new StreamWriter(fsV, System.Text.Encoding.GetEncoding("gb2312"));
                    swV.WriteLine(System.DateTime.Now);
					new MainAddISO3().AddISO(args[1], args[2], swV);
					swV.Close();
					fsV.Close();
						return 0;
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
				}
				// delvps destroys the VM named args[1]; if args[2] ends in .vhd or .vhdx, that
				// file is deleted together with a sibling: D:\vm\a.vhd also removes D:\vm\a-2.vhd,
				// and a.vhdx also removes a-2.vhdx.
				if ( args[0] == "delvps" )
				{
					try
					{
						DestroyVirtualSystem(args[1]);
						if ( args[2].EndsWith(".vhd") || args[2].EndsWith(".vhdx") )
						{
							File.Delete(args[2]);
							System.Console.WriteLine("VHD文件`同时被删除:" + args[2]);
							try
							{
								File.Delete(args[2].Replace(".vhd", "-2.vhd"));
								System.Console.WriteLine("VHD文件2同时被删除:" + args[2].Replace(".vhd", "-2.vhd"));
							}
							catch (System.Exception e)
							{
								System.Console.WriteLine("操作失败del vps file2" + e.ToString());
							}
						}
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
					// Port removal has its own try, so it still runs when destroying the VM or
					// deleting its files failed.
					try
					{
						// The switch is always the one named "x", and the port name is the VM name
						// from args[1].
						String switchName = "x";
                        String portName=args[1];
						DeleteSwitchPortClass switchPorts = new DeleteSwitchPortClass();
						System.Management.ManagementObject my_switch = switchPorts.GetVirtualSwitch(switchName);
						System.Management.ManagementObject switch_port = switchPorts.GetVirtualSwitchPort(my_switch, portName);
						switchPorts.DeleteSwitchPort(switch_port);
						my_switch.Dispose();
						switch_port.Dispose();
						System.Console.WriteLine("虚拟交换端口同时被删除:" + args[2]);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
					return 0;
				}
				if ( args[0] == "showimg" )
				{
					try
					{
					    // showimg hands the VM name in args[1] to the thumbnail helper and returns
					    // 0 whether or not that succeeds.
					    GetVirtualSystemThumbnailImageClass obj1 = new GetVirtualSystemThumbnailImageClass();
						obj1.GetVirtualSystemThumbnailImage(args[1]);
						return 0;
						
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("操作失败" + e.ToString());
					}
					return 0;
				}
				//show, get the vm information
				if ( args[0] == "show" )
				{
					// show: args[1] is the VM, args[2] a VHD path, and args[3] onward are numeric
					// codes; "show vm1 D:\a.vhd 0 1" requests {0, 1}, and exactly three arguments
					// requests an empty array.
					System.Console.WriteLine("显示信息:");
					try
					{
						GetSummaryInformationClass oper2 = new GetSummaryInformationClass();
						string vmName1 = args[1];
						System.Management.ManagementObject virtualSystemSetting1 = oper2.GetVirtualSystemSetting(vmName1);
						//get target
						System.Management.ManagementObject[] vssdObjs = new System.Management.ManagementObject[1];
						vssdObjs[0] = virtualSystemSetting1;
						// With only two arguments the length is -1, array creation throws, and the
						// outer catch of this branch prints the failure before the VHD part still
						// runs.
						System.UInt32[] requestedInformation2 = new uint[args.Length - 3];
						for ( int olp = 3; olp < args.Length; olp++ )
						{
							requestedInformation2[olp - 3] = uint.Parse(args[olp]);
						}
						try
						{
							//get summary info
							oper2.GetSummaryInformation(vssdObjs, requestedInformation2);
						}
						catch (System.Exception e)
						{
							System.Console.WriteLine("显示VPS参数操作失败" + e.ToString());
						}
						oper2.Close();
						virtualSystemSetting1.Dispose();
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("显示VPS参数操作失败" + e.ToString());
					}
					// The VHD details have their own try, so they print even when the summary
					// lookup failed.
					try
					{
						string vmPath = args[2];
						new ShowVHD().GetVirtualHardDiskInfo(vmPath);
					}
					catch (System.Exception e)
					{
						System.Console.WriteLine("显示VHD操作失败" + e.ToString());
					}
					return 0;
				}
				//add resources
				if ( args[0] == "add" )
				{
					// The usage text prints on every call; a MAC address is used only when exactly
					// four arguments are given, otherwise v_mac stays null.
					System.Console.WriteLine("Usage: AddVirtualSystemResources vmName syntheticNicName MACAddress");
					System.Console.WriteLine("MACAddress: Optional. Static MAC address is used if it's specified.");
					System.Console.WriteLine("Example: AddVirtualSystemResources MyFirstVM myStaticNic 00155D02B302");
					String v_mac = null;
					if ( args.Length == 4 )
					{
						v_mac = args[3];
					}
					AddVirtualSystemReourcesClass step1 = new AddVirtualSystemReourcesClass();
					//add resource
					System.Management.ManagementObject synNic = step1.AddVirtualSystemReources(args[1], args[2], v_mac);
					if ( synNic != null )
					{
						System.Console.WriteLine("Synthetic Ethernet card was added with {0} as its MAC address.", synNic["address"]);
					}
					step1.Close();
					return 0;
				}
				
				
				if ( args[0] == "list" ){
				    new MainCreateVm().listVm(true);
					return 0;
					
				}
				
				if ( args[0] == "shutdown" )
				{
					// This shutdown verb skips args[1] and takes the VM name from args[2] and the
					// reason from args[3].
					VmShutdown(args[2],args[3]);
					return 0;
				}
				
				//control vm state
				if ( args[0] == "action" )
				{
				    // action: args[1] is the VM name and args[2] the requested action; "shutdown"
				    // goes to VmShutdown with args[3] as the reason and writes only to the
				    // console, while every other action goes to RequestStateChange with the log
				    // writer.
				    try {
					String Log_FileDir1 = (Environment.GetEnvironmentVariable("windir") + "\\bravivel.com\\freehost\\log\\"+args[1]+".txt").Replace("\\\\", "\\");
                    //设置日志文件属性
                    fsV = new FileStream(Log_FileDir1, FileMode.Append, FileAccess.Write, FileShare.Write);
                    //设置日志内容编码
                    swV = new StreamWriter(fsV, System.Text.Encoding.GetEncoding("gb2312"));
                    //写入具体日志
                    swV.WriteLine(System.DateTime.Now);
					if ( args[2] == "shutdown" ){VmShutdown(args[1],args[3]);}else{
					MainCreateVm vm = new MainCreateVm();
					vm.RequestStateChange(args[1], args[2],swV);
					}
					swV.Close();
					fsV.Close();
					}catch(Exception e){
					System.Console.WriteLine("操作失败" + e.ToString());
					}
					return 0;
				}
				// An unrecognised verb does nothing and returns 0.
				return 0;
			}
			catch (Exception e)
			{
				// Reached by any exception that escapes a branch, for example a missing args[1] in
				// create; it prints a generic message and exits with 1.
				System.Console.WriteLine("参数无效!");
				return 1;
			}
		}
		
		//delete vm
	   private static void DestroyVirtualSystem(String vmName)
        {
            // Uses the root\virtualization namespace and its management service's
            // DestroyVirtualSystem method, which takes the VM's WMI path as ComputerSystem.
            System.Management.ManagementScope scope =
                new System.Management.ManagementScope(@"root\virtualization");

            // get service object
            System.Management.ManagementObject virtualSystemManagementService =
                Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");

            // get inparameter
            System.Management.ManagementBaseObject inParams =
                virtualSystemManagementService.GetMethodParameters(
                "DestroyVirtualSystem");


            System.Management.ManagementObject vm =
                Utility.GetTargetComputer(vmName, scope);

            inParams["ComputerSystem"] = vm.Path.Path;
            System.Management.ManagementBaseObject outParams =
                virtualSystemManagementService.InvokeMethod(
                "DestroyVirtualSystem", inParams, null);

            //outParams
            if ((uint)outParams["ReturnValue"] == Utility.JOBCREATED)
            {
                if (Utility.JobCompleted(outParams, scope))
                {
                    Console.WriteLine(
                        "VPS '{0}' 已被成功删除", vm["ElementName"])
                        ;
                }
                else
                {
                    Console.WriteLine("Failed to delete VM");
                }
            }
			//success
            else if ((uint)outParams["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                Console.WriteLine(
                        "VPS '{0}' 已被成功删除", vm["ElementName"])
                    ;
            }
            else
            {
                Console.WriteLine("删除失败 {0}",
                    outParams["ReturnValue"]);
            }

            // release
            inParams.Dispose();
            // The WMI objects are disposed only when the method reaches this point; an exception
            // thrown earlier propagates to the caller's catch.
            outParams.Dispose();
            vm.Dispose();
            virtualSystemManagementService.Dispose();
        }
		
		private static void VmShutdown(String vmName,String opreason)
		{
			try
			{
				// WMI path for the root of virtualization namespace.
				System.Management.ManagementScope scope =
					  new System.Management.ManagementScope("\\\\localhost\\root\\virtualization");
				// Connects to the namespace on the local host through an explicit UNC path.
				scope.Connect();

				// The WQL string literal escapes backslashes and then single quotes, so O'Brien is
				// matched as 'O\'Brien'.
				System.Management.ObjectQuery query =
				 new System.Management.ObjectQuery(
				  "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = '"+vmName.Replace("\\", "\\\\").Replace("'", "\\'")+"'");
				System.Management.ManagementObjectSearcher searcher =
				  new System.Management.ManagementObjectSearcher(scope, query);
				System.Collections.IEnumerator virtualSystem =
				 searcher.Get().GetEnumerator();
				// Takes the first VM whose ElementName matches; when none matches, the following
				// steps fail inside the try and only an error is printed.
				virtualSystem.MoveNext();
				System.Management.ManagementObject vm =
				(System.Management.ManagementObject)virtualSystem.Current;

				//查询关联关系
				 System.Management.ManagementObjectCollection shutdownComponents =
				   vm.GetRelated(
				   "Msvm_ShutdownComponent");
				//异常:注意该对象应是Msvm_ShutdownComponent下
				System.Management.ManagementObjectCollection.ManagementObjectEnumerator shutdownEnumerator =
				   shutdownComponents.GetEnumerator();
				// Uses the first shutdown component associated with the VM, the one whose
				// InitiateShutdown method is called.
				shutdownEnumerator.MoveNext();

				System.Management.ManagementObject shutdownComponent =
				(System.Management.ManagementObject)shutdownEnumerator.Current;

				System.Management.ManagementBaseObject inParamsAdd =
				   shutdownComponent.GetMethodParameters(
				"InitiateShutdown");

				// Force is true, and the caller's reason text is passed through unchanged.
				inParamsAdd["Force"] = true;
				inParamsAdd["Reason"] = opreason;

				System.Management.ManagementBaseObject outParamsAdd =
				   shutdownComponent.InvokeMethod(
				"InitiateShutdown", inParamsAdd, null);
                
				// Only JOBCOMPLETED is reported as success; every other return value, job creation
				// included, is printed with its number as a failure.
				UInt32 outparams=(uint)outParamsAdd["ReturnValue"];
				//success
				if (outparams != Utility.JOBCOMPLETED)
				{
					Console.WriteLine("SHUTDOWN 停止VPS失败,返回值:"+outparams.ToString());
				}
				if (outparams == Utility.JOBCOMPLETED)
				{
					Console.WriteLine("SHUTDOWN 停止VPS成功");
				}
			}
			catch (Exception e)
			{
				System.Console.WriteLine("操作失败" + e.ToString());
			}
		}
		
		/// <summary>
		/// Builds a text listing of the guest VMs with a state label for each and returns it; when
		/// showstr is true the same lines are also printed.
		/// </summary>
		public string listVm(bool showstr){
			System.Management.ManagementScope scope=new System.Management.ManagementScope(@"\\.\root\virtualization");
			System.Management.ObjectQuery query = new System.Management.ObjectQuery("SELECT * FROM Msvm_ComputerSystem");
			System.Management.ManagementObjectSearcher moSearch = new System.Management.ManagementObjectSearcher(scope, query);
			System.Management.ManagementObjectCollection moResults = moSearch.Get();
			String reth="";
			try
			{
				int fin=0;
				if(showstr)
				{
				System.Console.WriteLine("VPS列表:"+"\r\n");
				}
				reth+="VPS列表:"+"\r\n";
				foreach (System.Management.ManagementObject mo in moResults)
				{
					string status="未知";

					// Each known EnabledState value is mapped to a Chinese label; any value not
					// listed keeps the "unknown" label.
					if (mo["EnabledState"].ToString() == "2")
					{
						status="正常运行中";
					}
					if (mo["EnabledState"].ToString() == "3")
					{
						status="已停止";
					}
					if ( mo["EnabledState"].ToString() == "32768" )
					{
						status="已暂停";
					}
					if ( mo["EnabledState"].ToString() == "32769" )
					{
						status="挂起中";
					}
					if ( mo["EnabledState"].ToString() == "32770" )
					{
						status="启动过程中";
					}
					if ( mo["EnabledState"].ToString() == "32771" )
					{
						status="生成快照中";
					}
					if ( mo["EnabledState"].ToString() == "32772" )
					{
						status="迁移中";
					}
					if ( mo["EnabledState"].ToString() == "32773" )
					{
						status="保存中";
					}
					if ( mo["EnabledState"].ToString() == "32774" )
					{
						status="停止过程中";
					}
					if ( mo["EnabledState"].ToString() == "32775" )
					{
						status="删除过程中";
					}
					if ( mo["EnabledState"].ToString() == "32776" )
					{
						status="暂停过程中";
					}
                   
					// Entries whose Description contains the host marker, in English or Chinese,
					// are skipped, so on a host with three guests the count printed is 3.
					if ( mo["Description"].ToString().IndexOf("Hosting Computer") <0  && mo["Description"].ToString().IndexOf("宿主计算机") <0 )
					{
						if(showstr)
						{
						    System.Console.WriteLine("名称: {0} 状态: {1}"+"\r\n", mo["ElementName"].ToString(),status);
						}
						fin=fin+1;
                        reth+="名称: " + mo["ElementName"].ToString() + " 状态: " + status + "\r\n";
					}
				}
				if(showstr)
				{
					System.Console.WriteLine("已开通共"+fin.ToString()+"个VPS,自检成功.");
				}
				reth+="已开通共"+fin.ToString()+"个VPS,自检成功.";
			 }
			catch (Exception e)
			{
				// Any exception during the listing is reported as Hyper-V not being installed, and
				// the exception text is included.
				if(showstr)
				{
					System.Console.WriteLine("服务器上没有安装Hyper-V"+"\n"+e.ToString());
				}
				reth+= "服务器上没有安装Hyper-V"+"\n"+e.ToString();
			}
			return(reth);
		}
		
		
		//way to request the machine state
		public void RequestStateChange(string vmName, string action,StreamWriter swV)
		{
			System.Management.ManagementScope scopeV = new System.Management.ManagementScope(
				  @"root\virtualization");

			System.Management.ManagementObject targetVssdObj= Utility.GetTargetComputer(vmName, scopeV);

			//invoke method
			System.Management.ManagementBaseObject inParams =
				targetVssdObj.GetMethodParameters("RequestStateChange");

			
			Console.WriteLine("命令:"+action.ToLower());
			//chose power machine way
			if ( action.ToLower()== "start" )
			{
				inParams["RequestedState"] = 2;
			}
			else if ( action.ToLower()== "turnoff" )
			{
				inParams["RequestedState"] = 3;
			}
			else if ( action.ToLower()== "reset" )
			{
				inParams["RequestedState"] = 10;
			}
			else if ( action.ToLower()== "paused" )
			{
				inParams["RequestedState"] = 32768;
			}
			else if ( action.ToLower()== "suspended" )
			{
				inParams["RequestedState"] = 32769;
			}
			else if ( action.ToLower()== "shutingdown" )
			{
				inParams["RequestedState"] = 32774;
			}
			else
			{
                Console.WriteLine("错误的命令");
                swV.WriteLine("错误的命令");
                swV.Flush();
				return;
			}
			//invoke
			System.Management.ManagementBaseObject outParams =
				targetVssdObj.InvokeMethod("RequestStateChange", inParams, null);

			//outParams
			if ( (uint)outParams["ReturnValue"] == Utility.JOBCREATED )
			{
				if ( Utility.JobCompleted(outParams, scopeV) )
				{
					Console.WriteLine("{0} 的状态更新成功.", vmName);
                    swV.WriteLine("{0} 的状态更新成功.", vmName);
                    swV.Flush();
				}
				else
				{
					Console.WriteLine("更改虚拟机的状态失败");
                    swV.WriteLine("更改虚拟机的状态失败");
                    swV.Flush();
				}
			}
			//success
			else if ( (uint)outParams["ReturnValue"] == Utility.JOBCOMPLETED )
			{
				Console.WriteLine("{0} 的状态更新成功.", vmName);
                swV.WriteLine("{0} 的状态更新成功.", vmName);
                swV.Flush();
			}
			else
			{
				Console.WriteLine("更改虚拟机的状态失败 {0}",
					outParams["ReturnValue"]);
                swV.WriteLine("更改虚拟机的状态失败 {0}",
                    outParams["ReturnValue"]);
                // Return code 32775 gets an extra hint that the VM is already in that state; the
                // note that a powered-off VM cannot be reset goes only to the console.
                if (outParams["ReturnValue"].ToString() == "32775")
				{
					Console.WriteLine("一般的原因是当前已是这样的状态，不能重复变更。");
                    swV.WriteLine("一般的原因是当前已是这样的状态，不能重复变更。");
					if ( action.ToLower() == "reset" )
					{
						Console.WriteLine("注意，处于关机状态是不能重启的，请先开机。");
					}
				}
                swV.Flush();
			}
		}
		
		//create virtual machine
        public void CreateVm(string displayName, string notes)
		{
		try{	
        // DefineVirtualSystem is called with default parameters, and only an immediate
        // JOBCOMPLETED is accepted; any other code throws and is printed by the catch.
        ManagementObject vsms = GetMsVM_VirtualSystemManagementService();
        ManagementBaseObject defineVirtualSystemResults = vsms.InvokeMethod
            ("DefineVirtualSystem", vsms.GetMethodParameters("DefineVirtualSystem"), null);
        uint returnValue = (uint)defineVirtualSystemResults["returnvalue"];
        if (returnValue != Utility.JOBCOMPLETED)
            throw new InvalidOperationException("DefineVirtualSystem failed");
        // DefinedSystem holds the new VM's WMI path; its Name property is the key used to find the
        // VM's settings object.
        string newVMFullPath = (defineVirtualSystemResults["DefinedSystem"] as string);
        ManagementObject newVM = new ManagementObject(newVMFullPath);
        string newVMName = (string)newVM["name"];
        ManagementObject vmss = GetMsvm_VirtualSystemSettingData(newVMName);

        vmss["elementname"] = displayName;
        vmss["notes"] = notes;
        // The display name, notes and BIOS fields are set on the local copy of the settings, which
        // is then sent as text to ModifyVirtualSystem.
        vmss["BIOSGUID"] = Guid.Empty;
        vmss["BIOSSerialNumber"] = "1234567890";
        vmss["BIOSNumLock"] = "true";
        ManagementBaseObject modifyVirtualSystemMethodParameters = vsms.GetMethodParameters
            ("ModifyVirtualSystem");

        // ModifyVirtualSystem takes the settings as an embedded instance string, so the object is
        // serialized in the WMI DTD 2.0 text format.
        string textVSSD = vmss.GetText(TextFormat.WmiDtd20);
        modifyVirtualSystemMethodParameters["ComputerSystem"] = newVM;
        modifyVirtualSystemMethodParameters["SystemSettingData"] = textVSSD;
        ManagementBaseObject modifyVirtualSystemResults = vsms.InvokeMethod
            ("ModifyVirtualSystem", modifyVirtualSystemMethodParameters, null);
        ManagementObject msetdata = (ManagementObject)modifyVirtualSystemResults["ModifiedSettingData"];
        

		Log("成功建立VPS名称:'{0}' GUID:'{1}'", displayName, newVMName);
		}
		catch (System.Exception e)
		{
			Console.WriteLine("尝试---建立VPS操作失败" + e.ToString());
		}
      }
		
	   private ManagementObject GetMsVM_VirtualSystemManagementService()
	   {
	       // Fails unless exactly one management service instance is found.
	       return GetWmiObject("MsVM_VirtualSystemManagementService");
	   }
	
	   private ManagementObject GetMsvm_VirtualSystemSettingData(string vmName)
	   {
	       // Looks up the settings object whose systemname equals the VM's internal name.
	       return GetWmiObject("Msvm_VirtualSystemSettingData", string.Format("systemname='{0}'", vmName));
	   }
	
	   /// <summary>
	   /// Requires exactly one match: zero or several results throw with the class and filter in
	   /// the message, as does a result that is not a ManagementObject.
	   /// </summary>
	   private ManagementObject GetWmiObject(string classname, string where = null)
	   {
	       var results = GetWmiObjects(classname, where);
	       if (results.Count != 1)
	           throw new InvalidOperationException(string.Format("Cannot locate {0} where {1}", classname, where));
	       var enumerator = results.GetEnumerator();
	       enumerator.MoveNext();
	       var virtualSystemServiceObject = enumerator.Current as ManagementObject;
	       if (virtualSystemServiceObject == null)
	           throw new InvalidOperationException("Failure retrieving " + classname + " where " + where);
	       return virtualSystemServiceObject;
	   }
	
	   /// <summary>
	   /// Creates a new scope for each call; the filter text is appended to the query exactly as
	   /// given.
	   /// </summary>
	   private ManagementObjectCollection GetWmiObjects(string classname, string where = null)
	   {
	       var scope = new ManagementScope(@"root\virtualization");
	       var query = where != null
	           ? string.Format("select * from {0} where {1}", classname, where)
	           : string.Format(CultureInfo.InvariantCulture, "select * from {0}", classname);
	       var objectQuery = new ObjectQuery(query);
	       var managementObjectSearcher = new ManagementObjectSearcher(scope, objectQuery);
	       var results = managementObjectSearcher.Get();
	       return results;
	   }
	
	   /// <summary>
	   /// Makes a single-quoted PowerShell literal that survives inside a double-quoted -command
	   /// argument: the ASCII apostrophe and the U+2018 to U+201B quote marks are doubled, since
	   /// PowerShell treats them all as single quotes.
	   /// </summary>
	   private static string PowerShellLiteral(string value)
	   {
	       string quoted = "'" + System.Text.RegularExpressions.Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
	       // Windows command-line parsing halves backslashes that come before a quote and reads \"
	       // as a literal quote, so each quote gets its preceding backslashes doubled plus a
	       // backslash: a"b becomes a\"b, and x\"y becomes x\\\"y.
	       return System.Text.RegularExpressions.Regex.Replace(quoted, "(\\\\*)\"", "$1$1\\\"");
	   }
	
	   private static void Log(string message, params object[] data)
	   {
	       // The message is a composite format string, so literal braces in it must be doubled.
	       Console.WriteLine(message, data);
	   }
	
	   private static void Oops(object sender, UnhandledExceptionEventArgs e)
	   {
	       // Prints the exception message with inverted colours, then resets the colours and
	       // prints the full exception text.
	       Console.BackgroundColor = ConsoleColor.White;
	       Console.ForegroundColor = ConsoleColor.Black;
	       var ex = e.ExceptionObject as Exception;
	       Log(ex.Message);
	       Console.ResetColor();
	       Log(ex.ToString());
	   }
	}	
}
