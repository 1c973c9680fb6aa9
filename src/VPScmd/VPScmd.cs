/*
 * Uses the Hyper-V WMI services in the local root\virtualization namespace to change virtual
 * machines. One path creates a switch port and then adds a synthetic network adapter whose
 * Connection points at that port. The other path reconfigures a named VM while appending progress
 * to a per-VM log file: it checks the VM exists, forces it off if it is not stopped, then sets
 * CPU, memory and disk size each under its own error handler, and finally starts the VM again.
 * Memory changes find the VM's memory setting through its setting-data associations and send it
 * back as embedded CIM text; disk growth converts a GB count to bytes for the image management
 * service.
 */
using System;
using System.Management;
using System.Globalization;

using System.Text;

using System.IO;



namespace VPScmd
{
    //Clas for AddVirtualSystemResources .
    class AddVirtualSystemReourcesClass
    {
        /// <summary>
        /// Virtual system management service bound in the constructor, used for every adapter add,
        /// and released only by Close.
        /// </summary>
        private ManagementObject virtualSystemService;
        /// <summary>
        /// Namespace shared by the constructor, the VM lookup and job polling, so all of them talk
        /// to the same local WMI namespace.
        /// </summary>
        private ManagementScope scope;
        public AddVirtualSystemReourcesClass()
        {
            scope = new System.Management.ManagementScope("root\\virtualization", null);
            virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        public ManagementObject AddVirtualSystemReources(string vmName,string nicName,string address)
        {
            // Stays null unless the add succeeds, so null is what callers get back on any failure.
            ManagementObject createdResource = null;
            ManagementObject vm = Utility.GetTargetComputer(vmName, scope);
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
     
            // Starts from the default allocation settings for a synthetic Ethernet port, so only
            // the MAC mode, name, identifier and connection need to be filled in.
            ManagementObject newResourceData =
                    Utility.GetResourceAllocationsettingDataDefault(scope, (ushort)Utility.ResourceType.EthernetAdapter, "Microsoft Synthetic Ethernet Port", null);
            // use a dynamic or static MAC address based on user input
            if (address != null)
            {
                newResourceData["StaticMacAddress"] = true;
                newResourceData["Address"] = address;
            }
            else
            {
                newResourceData["StaticMacAddress"] = false;
            }

            newResourceData["ElementName"] = nicName;

           
            // Gives the adapter a new identifier wrapped in braces; the format string's doubled
            // braces emit literal ones, so a new GUID becomes
            // "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}".
            string[] vsIds = new string[1];
            vsIds[0] = string.Format("{{{0}}}", System.Guid.NewGuid());
            newResourceData["VirtualSystemIdentifiers"] = vsIds;




            // The port must exist before the adapter so that its path can go into Connection. The
            // VM name is used as both the port name and its friendly name. Without a port, no
            // adapter is added.
            ManagementObject switchPort = CreateSwitchPort("NULL", vmName, vmName);
            if (switchPort == null)
            {
                System.Console.WriteLine("添加网卡资源失败");
                return null;
            }

            // Connection takes an array of object paths, so the port's __PATH is wrapped in a
            // one-element array.
            string[] switchPortRAsdString = new string[1];
            switchPortRAsdString[0] = (string)switchPort.GetPropertyValue("__PATH");

            newResourceData.SetPropertyValue("Connection", switchPortRAsdString);

            string[] newResourceDataString = new String[1];

            // The service takes resource settings as embedded instances in CIM DTD 2.0 text rather
            // than as object references.
            newResourceDataString[0] = newResourceData.GetText(TextFormat.CimDtd20);
            
            inParams["ResourcesettingData"] = newResourceDataString;
            inParams["TargetSystem"] = vm.Path.Path;

            // The return value is either JOBCREATED, meaning a job runs and must be waited on,
            // JOBCOMPLETED, meaning the resource already exists, or an error code that is printed.
            ManagementBaseObject result = virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParams, null);

            string[] newResources = null;

            if ((UInt32)result["ReturnValue"] == Utility.JOBCREATED)
            {
                if (Utility.JobCompleted(result, scope))
                {
                    // After a successful job, NewResources holds the path of the added adapter;
                    // only the first entry is wrapped and returned.
                    newResources = (string[])result["NewResources"];

                    createdResource = new ManagementObject(newResources[0]);
                    System.Console.WriteLine("添加高性能网卡成功");
       
                }
                else
                {
                    System.Console.WriteLine("添加网卡资源失败");
                }

            }
            else if ((UInt32)result["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                newResources = (string[])result["NewResources"];

                createdResource = new ManagementObject(newResources[0]);
                System.Console.WriteLine("添加高性能网卡成功");
              

            }
            else
            {
                System.Console.WriteLine("添加高性能网卡出错:{0}", result["ReturnValue"]);
            }


            // Releases the per-call WMI objects; the service itself stays open for further calls
            // until Close.
            inParams.Dispose();
            result.Dispose();
            vm.Dispose();
            newResourceData.Dispose();
            return createdResource;


        }

        /// <summary>
        /// Close all the resouces.
        /// </summary>
        public void Close()
        {
            // Call once after the last add; the instance cannot add adapters after this.
            virtualSystemService.Dispose();
        }



        /// <summary>
        /// Returns the first Msvm_VirtualSwitch the query yields, or null when the host has none.
        /// </summary>
        public ManagementObject GetVirtualSwitch(string switchName, ManagementScope scope)
        {
            string query = string.Format("select * from Msvm_VirtualSwitch");

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            ManagementObjectCollection virtualSwitches = searcher.Get();
            ManagementObject switchObject = null;
            foreach (ManagementObject managementObject in virtualSwitches)
            {
                switchObject = managementObject;
                break;
            }
            searcher.Dispose();
            return switchObject;
        }

        /// <summary>
        /// Creates the port through the virtual switch management service and returns it, or null
        /// when creation did not complete at once.
        /// </summary>
        public ManagementObject CreateSwitchPort(string switchName, string name, string friendlyName)
        {
            // Uses its own scope and service object, independent of the instance fields.
            ManagementScope scope = new ManagementScope("root\\virtualization", null);
            ManagementObject virtualSwitchManagementService = Utility.GetServiceObject(scope, "Msvm_VirtualSwitchManagementService");
            ManagementObject createdPort = null;
            ManagementBaseObject inParams = virtualSwitchManagementService.GetMethodParameters("CreateSwitchPort");

            // If no switch exists this is null, and reading its Path on the next lines throws.
            ManagementObject virtualSwitch = GetVirtualSwitch(switchName, scope);

            inParams["FriendlyName"] = friendlyName;
            inParams["Name"] = name;
            inParams["VirtualSwitch"] = virtualSwitch.Path.Path;
            inParams["ScopeofResidence"] = null;
            ManagementBaseObject result = virtualSwitchManagementService.InvokeMethod("CreateSwitchPort", inParams, null);
            // Only an immediate completion yields a port. Any other return value prints a failure
            // and returns null, which makes the caller stop before adding the adapter.
            if ((UInt32)result["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                createdPort = new ManagementObject(result["CreatedSwitchPort"].ToString());
                System.Console.WriteLine("虚拟交换端口建立成功", inParams["Name"]);
            }
            else
            {
                System.Console.WriteLine("建立失败 {0} 交换端口.", inParams["Name"]);
            }
            inParams.Dispose();
            result.Dispose();
            return createdPort;
        }
     
    }
//修改某个VPS
    class ModifyAll
    {
        /// <summary>
        /// Log stream and writer, opened at the start of modi and closed on every return path.
        /// </summary>
        FileStream fsV;
        StreamWriter swV;
         /// <summary>
         /// Returns true only when the VM exists, is stopped or could be forced off, and could be
         /// started again afterwards. A failure in the CPU, memory or disk step is logged but still
         /// returns true.
         /// </summary>
         public bool modi(string username,string vpsname,string CpuNum,string MAXcpu,string MAXRam,string MAXspace,string vhdpath,string StartRam)
         {

                 // Builds the log path from the Windows directory and the VM name, one log file
                 // per VM.
                 string textfile = Environment.GetEnvironmentVariable("windir") + "\\bravivel.com\\freehost\\log\\" + vpsname + ".txt";
                 // Collapses a doubled separator, so a windir of "C:\Windows\" still yields a
                 // single backslash before the log folder.
                 textfile = textfile.Replace("\\\\", "\\");
                 // Appends to the file and allows shared read and write, so earlier runs are kept
                 // and other readers can watch the log while it is open.
                 fsV = new FileStream(textfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                 swV = new StreamWriter(fsV, Encoding.GetEncoding("gb2312"));

                 swV.WriteLine("<!--命令结果-->");

                 swV.WriteLine("<!--修改VHD参数-->");

                 swV.WriteLine(DateTime.Now);
            // The VM counts as present only if the listing contains its name entry. Because the
            // test is IndexOf < 1, a match at position 0 is treated the same as no match.
            string output = new MainCreateVm().listVm(false);
            // The listing and the name are both compared in lower case.
            output = output.ToLower();
            //判断VPS是否存在
            if (output.IndexOf("名称: " + vpsname.ToLower() + " 状态") <1)
            {
                Console.WriteLine("不存在的VPS,程序退出.");

                swV.WriteLine("不存在的VPS,程序退出.");

                swV.WriteLine("<!--命令完成-->");

                swV.Close();

                fsV.Close();

                return false;
            }
            //判断VPS状态
            if (output.IndexOf("名称: " + vpsname.ToLower() + " 状态: 已停止")<1)
            {

                // A VM whose entry does not show the stopped state is turned off before
                // reconfiguring. If that throws, the log is closed and false is returned without
                // touching the settings.
                Console.WriteLine("原来的VPS没有处于停止状态,现在强行停止...");

                swV.WriteLine("原来的VPS没有处于停止状态,现在强行停止...");
                try
                {
                    new MainCreateVm().RequestStateChange(vpsname, "turnoff",swV);
                }
                catch(Exception e1)
                {
                    Console.WriteLine("强行停止操作失败,程序退出,原因:"+e1.ToString());
                    swV.WriteLine("强行停止操作失败,程序退出,原因:" + e1.ToString());
                    swV.WriteLine("<!--命令完成-->");
                    swV.Close();
                    fsV.Close();
                    return false;
                }
            }
            //进行参数设置
            
            try
            {
            //父VPS必须关机
                Console.WriteLine("开始配置,请稍等...");

                swV.WriteLine("开始配置,请稍等...");

                swV.Flush();
                

                
                    
                //设置cpu
                try
                {
                    // Each setting has its own try block, so a CPU failure does not prevent the
                    // memory and disk changes.
                    new ModCpu().CPUCh(vpsname, MAXcpu, CpuNum);
                }
                catch(Exception e1)
                {

                    Console.WriteLine("设置CPU资源操作失败" + e1.ToString());
                    swV.WriteLine("设置CPU资源操作失败" + e1.ToString());
                }
                  
                    

                //设置内存
                try
                {
                    // "0" skips the memory change. StartRam is passed through and decides static
                    // or dynamic memory inside MemCh.
                    if (MAXRam != "0")
                    {
                        new ModMeM().MemCh(vpsname, MAXRam, StartRam);
                    }
                }
                catch (Exception e2)
                {
                    Console.WriteLine("设置内存资源操作失败" + e2.ToString());
                    swV.WriteLine("设置内存资源操作失败" + e2.ToString());
                }
                   

                //扩大虚拟硬盘
                try
                {
                    if (MAXspace != "0")
                    {
                        // The disk expanded is a sibling of the given path. For example,
                        // "D:\vm\a.vhd" becomes "D:\vm\a-2.vhd". Every ".vhd" in the path is
                        // replaced.
                        string textfile2 = vhdpath.Replace(".vhd", "-2.vhd");
                       
                        // Ten GB is taken off the requested size, so "50" gives 40. A value below
                        // 10 throws instead of wrapping around.
                        ulong MAXspace2= checked(ulong.Parse(MAXspace)-10);
                        
                        new makebig().ExpandVirtualHardDisk(textfile2, MAXspace2);
                    }
                }
                catch(Exception e3)
                {
                    Console.WriteLine("修改虚拟硬盘失败:"+e3.ToString());
                    swV.WriteLine("修改虚拟硬盘失败:" + e3.ToString());
                }
                Console.WriteLine("配置完成");

                swV.WriteLine("配置完成");

                swV.Flush();

            }
           
            catch (Exception e)
            {

                Console.WriteLine("配置出错"+e.ToString());
                swV.WriteLine("配置出错"+e.ToString());
            }
            
            // Runs whether or not configuration succeeded, so the VM is started again after every
            // attempt that got past the stop step.
            try
            {
            //启动刚才关机的VPS
                new MainCreateVm().RequestStateChange(vpsname, "start",swV);
             
            }
            catch(Exception ec)
            {
                Console.WriteLine("启动VPS失败,程序退出,原因:"+ec.ToString());
                swV.WriteLine("启动VPS失败,程序退出,原因:" + ec.ToString());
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


        }






//扩展VHD

 class makebig
{
    /// <summary>
    /// One GiB in bytes, 1073741824, used to turn the GB argument into the byte count the service
    /// expects.
    /// </summary>
    const ulong Size1G = 1024 * 1024 * 1024;

    public void ExpandVirtualHardDisk(string path,ulong maxInternalSize)
    {
       ManagementScope serviceScope = new ManagementScope("root\\virtualization", null);
       ManagementObject service = Utility.GetServiceObject(serviceScope, "Msvm_ImageManagementService");

       ManagementBaseObject inParms = service.GetMethodParameters("ExpandVirtualHardDisk");
        inParms["Path"] = path;
       // For example, 40 becomes 40 × 1073741824 = 42949672960 bytes.
       inParms["MaxInternalSize"] = maxInternalSize * Size1G ;

       // Invoke the method on the object
       ManagementBaseObject result = service.InvokeMethod("ExpandVirtualHardDisk", inParms, null);

       // The job path prints its result, and an error return prints the failure; 0 prints nothing.
       if ((UInt32)result["ReturnValue"] == Utility.JOBCREATED)
       {
           /*
            *we have to wait until the expand is completed
            */
           if (true == Utility.JobCompleted(result, serviceScope))
           {
               Console.WriteLine("扩展VHD成功.", inParms["Path"]);
              
           }
           else
           {


               Console.WriteLine("扩展失败 {0}", inParms["Path"]);
               
           }
       }
       else if ((UInt32)result["ReturnValue"] != Utility.JOBCOMPLETED)
       {
           Console.WriteLine("扩展失败 {0}", inParms["Path"]);
       }

       //Dispose the resources

       inParms.Dispose();
       // Disposed only on the normal path; an exception from InvokeMethod or the job wait skips
       // these calls.
       result.Dispose();
       service.Dispose();
    }
}




/// <summary>
/// This class contains methods to modify memory settings
/// </summary>
class ModMeM
{

    /// <summary>
    /// Gets a handle to the specified WMI object
    /// </summary>
    /// <param name="classname">WMI class name as string</param>
    /// <param name="where">WMI where clause as string.
    /// This is combined with the two parameter to come up with a query string like...
    /// Select * from <classname> where <where></param>
    /// <returns>the target WMI object</returns>
    public System.Management.ManagementObject GetWmiObject(string classname, string where)
    {
        // Requires exactly one match. Zero or several matches throw, so callers never get an
        // arbitrary object.
        ManagementObjectCollection collection = GetWmiObjects(classname, where);
        if (collection.Count != 1)
        {
            throw new System.InvalidOperationException(string.Format("Cannot locate {0} where {1}", classname, where));
        }
        
        // Can't get to [0] because collection must be 'forward only'.
        ManagementObjectCollection.ManagementObjectEnumerator thatEnumerator = collection.GetEnumerator();
        thatEnumerator.MoveNext();
            
        // Return Wmi object
        ManagementObject returnObject = thatEnumerator.Current as ManagementObject;
        if (returnObject == null)
        {
            throw new System.InvalidOperationException("Failure retrieving " + classname + " where " + where);
        }
        return returnObject;
    }

    /// <summary>
    /// Get WMI object information.
    /// </summary>
    /// 
    /// <param name="classname">WMI class name as string.</param>
    /// 
    /// <param name="where">WMI where clause as string.
    /// This is combined with the two parameter to come up with a query string
    /// like... 'Select * from <classname> where <where>'
    /// </param>
    /// <returns>The matching WMI objects.</returns>
    public System.Management.ManagementObjectCollection GetWmiObjects(string classname, string where)
    {
        ManagementScope scope = new ManagementScope("root\\virtualization", null);

        string query;

        // A null where clause queries every instance of the class.
        if (where != null)
        {
            query = string.Format("select * from {0} where {1}", classname, where);
        }
        else
        {
            query = string.Format(CultureInfo.InvariantCulture, "select * from {0}", classname);
        }

        // The collection is returned live; callers enumerate it themselves.
        ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
        ManagementObjectCollection collection = searcher.Get();
        return collection;

    }
    /// <summary>
    /// Sets the memory settings of the virtual machine.
    /// </summary>
    /// <param name="vmName">Name of the virtual machine</param>
    /// <param name="Memvalue">Memory size in MB</param>
    /// <param name="startvalue">Initial dynamic memory size in MB, "0" for static memory</param>
    public void MemCh(string vmName, string Memvalue,string startvalue)
    {
        Console.WriteLine("设置内存...");

        //This gets the Virtual System Management Service object
        ManagementScope scope = new ManagementScope("root\\virtualization", null);
        ManagementObject virtualSystemService = Utility.GetServiceObject(scope, 
                "Msvm_VirtualSystemManagementService");


        // The VM's name property, its identifier rather than its display name, is what the
        // setting-data lookups below match on.
        ManagementObject vm = Utility.GetTargetComputer(vmName, scope);

        // Matches setting data whose instance id starts with "Microsoft:" followed by the VM's
        // name. GetWmiObject throws unless exactly one instance matches.
        string assocWhere = string.Format(CultureInfo.InvariantCulture, "instanceId Like 'Microsoft:{0}%'",vm["name"] as string);
        ManagementObject systemSettingData = GetWmiObject("Msvm_VirtualSystemSettingData", assocWhere);

        ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("select * from Msvm_VirtualSystemSettingDataComponent"));
        ManagementObjectCollection vssdc = searcher.Get();

        ManagementObject vssd = null;

        // Scans every component association on the host and keeps the last one whose path names
        // this VM and a memory setting. If none match, vssd stays null and the next step throws.
        foreach (ManagementObject ob in vssdc)
        {
            if(ob.Path.Path.IndexOf(vm["name"] as string) > 0 && ob.Path.Path.IndexOf("Msvm_MemorySettingData") > 0)
            {
                vssd = ob;
            }

        }

        // The association's part component is the path of the VM's memory setting object.
        string partComponent = vssd["partcomponent"] as string;

        ManagementObject settings = new ManagementObject(partComponent); 

        // For static memory, size, reservation and limit are all set to the same value, for
        // example "2048" for each.
        settings["VirtualQuantity"] = Memvalue;
        settings["Reservation"] = Memvalue;
        settings["Limit"] = Memvalue;
        // With a start value, for example Memvalue "2048" and startvalue "512", the reservation
        // becomes 512 MB, size and limit stay 2048 MB, and dynamic memory is turned on.
        if(startvalue!="0")
        {
            Console.WriteLine("初始化动态内存大小(V2):"+startvalue+"MB.");
            settings["Reservation"] = startvalue;
            settings["VirtualQuantity"] = Memvalue;
            settings["DynamicMemoryEnabled"] = true;
        }
        string[] resourceSettings = new String[1];
        resourceSettings[0] = settings.GetText(TextFormat.CimDtd20);

        ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("ModifyVirtualSystemResources");

        inParams["ComputerSystem"] = vm.Path.Path;
        inParams["ResourcesettingData"] = resourceSettings;
            
        // The modified setting is sent back as embedded CIM text. The result is handled like the
        // adapter add: wait on a created job, accept immediate completion, or print the error
        // code.
        ManagementBaseObject result = virtualSystemService.InvokeMethod("ModifyVirtualSystemResources", inParams, null);

        //Success
        if ((UInt32)result["ReturnValue"] == Utility.JOBCREATED)
        {
            //we have to wait until the job is completed

            if (true == Utility.JobCompleted(result, scope))
            {
                Console.WriteLine("内存修改成功");
            }
            else 
            {
                Console.WriteLine("内存修改失败");
            }
        }
        else if ((UInt32)result["ReturnValue"] == Utility.JOBCOMPLETED)
        {
            Console.WriteLine("内存修改成功");
        }
        else //Failure
        {
            Console.WriteLine("内存修改失败,代码 : {0}",result["ReturnValue"]);
        }
    }
}
}
