/*
 * Inserts an ISO image into a Hyper-V virtual machine's existing DVD drive through WMI, reporting
 * progress and the outcome both on the console and in a caller-supplied log writer. AddISO takes
 * the default virtual CD/DVD disk settings, finds the VM by element name, its emulated IDE
 * controller at address 1 and the drive already under that controller. It then adds a disk
 * resource whose parent is that drive and whose connection is the ISO path. When the service
 * answers with a job, JobCompleted polls it once per second and logs progress and any error.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Globalization;
using System.Threading;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32;

using System.Drawing.Imaging;

namespace VPScmd
{
    class MainAddISO3
    {

        /// <summary>
        /// swV must be open and writable; each message written to it is flushed at once, so the log
        /// stays current while a job runs. Lookup failures escape as exceptions, while a failed add
        /// is only reported.
        /// </summary>
        public void AddISO(string vpsname, string isopath,StreamWriter swV)
        {
            //模板来自模板磁盘 Dvd
            ManagementObject newDvdTemplate = GetISOTemplate();
            ManagementObject vm = GetVM(vpsname);
            string theVmName = vm["name"] as string;
            // Controller id "1" becomes the address in the controller query, so only the emulated
            // IDE controller at address 1 is considered.
            ManagementObject controller = GetController(vm, "1");
            // The DVD drive must already exist under that controller; GetControllerChild throws
            // when no resource has the controller as its parent.
            ManagementObject dvdDrive = GetControllerChild(theVmName, controller.Path.Path);

            ManagementScope scope = new ManagementScope(@"root\virtualization", null);
            // The disk hangs off the DVD drive and points at the ISO path. These edits change only
            // the template copy, which is serialized and sent below.
            newDvdTemplate["parent"] = dvdDrive.Path.Path;
            newDvdTemplate["connection"] = new string[] { isopath };
            ManagementObject virtualSystemService = GetMsVM_virtualSystemManagementService();
            //添加DVd
            ManagementBaseObject inParamsAdd =
            virtualSystemService.GetMethodParameters("AddVirtualSystemResources");
            inParamsAdd["TargetSystem"] = vm;
            string newResourceText = newDvdTemplate.GetText(TextFormat.WmiDtd20);
            inParamsAdd["ResourceSettingData"] = new string[] { newResourceText };

            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("AddVirtualSystemResources", inParamsAdd, null);
            // JOBCREATED means the add runs as a job and is judged by JobCompleted; JOBCOMPLETED
            // means it finished inside the call; any other code is logged as an error.
            if ((UInt32)outParams["ReturnValue"] == Utility.JOBCREATED)
            {
                if (JobCompleted(outParams, scope,swV))
                {
                    Console.WriteLine("添加ISO成功");
                    swV.WriteLine("添加ISO成功");
                    swV.Flush();
                }
                else
                {
                    Console.WriteLine("添加ISO失败");
                    swV.WriteLine("添加ISO失败");
                    swV.Flush();
                }
            }
            else if ((UInt32)outParams["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                Console.WriteLine("添加ISO成功");
                swV.WriteLine("添加ISO成功");
                swV.Flush();
            }
            else
            {

                Console.WriteLine("添加ISO出错:{0}", outParams["ReturnValue"]);
                swV.WriteLine("添加ISO出错:{0}", outParams["ReturnValue"]);
                swV.Flush();
            }
        }

        /// <summary>
        /// Loads the job named in the Job output, then re-reads it once per second while its state
        /// is 3 or 4, logging PercentComplete on each pass. Any state other than 7 after the loop
        /// counts as failure, and ErrorCode and ErrorDescription are logged; a job already in
        /// another state on the first read skips the loop entirely.
        /// </summary>
        public bool JobCompleted(
            ManagementBaseObject outParams, ManagementScope scope, StreamWriter swV)
        {
            bool completed = true;
            string jobpath = (string)outParams["Job"];
            ManagementObject job = new ManagementObject(scope, new ManagementPath(jobpath), null);
            job.Get();
            while ((ushort)job["JobState"] == 3 || (ushort)job["JobState"] == 4)
            {
                Console.WriteLine("Job处理中... {0}% 完成.", job["PercentComplete"]);
                swV.WriteLine("Job处理中... {0}% 完成.", job["PercentComplete"]);
                swV.Flush();
                System.Threading.Thread.Sleep(1000);
                // The completion line depends on the value read before the sleep; the state itself
                // is refreshed only by the Get below.
                if (job["PercentComplete"].ToString() == "100")
                {
                    Console.WriteLine("Job处理中完成.");
                    swV.WriteLine("Job处理中完成.");
                    swV.Flush();
                }
                // Each Get refreshes the job's properties. Without it, the loop would keep testing
                // the same snapshot and never see the job finish.
                job.Get();
            }
            UInt16 jobState = (UInt16)job["JobState"];
            if (jobState != 7)
            {
                UInt16 ErrorCode = (UInt16)job["ErrorCode"];
                Console.WriteLine("Job出错代码:{0}", ErrorCode);

                Console.WriteLine("Job错误说明: {0}", job["ErrorDescription"]);
                swV.WriteLine("Job出错代码:{0}", ErrorCode);

                swV.WriteLine("Job错误说明: {0}", job["ErrorDescription"]);
                swV.Flush();
                completed = false;
            }
            return completed;
        }

        /// <summary>
        /// Finds the single Msvm_ComputerSystem with this element name, escaping backslashes and
        /// apostrophes for the quoted WQL string, so a'b\c is sent as a\'b\\c.
        /// </summary>
        private ManagementObject GetVM(string vmElementName)
        {
            string escapedName = vmElementName == null ? null : vmElementName.Replace(@"\", @"\\").Replace("'", @"\'");
            string virtualSystemQuery =
            string.Format(CultureInfo.InvariantCulture,
            "elementname='{0}'", escapedName);

            ManagementObject vmsettings = GetWmiObject("msvm_computersystem", virtualSystemQuery);
            return vmsettings;
        }

        /// <summary>
        /// Returns the emulated IDE controller at address controllerId among the resources whose
        /// instanceId starts with Microsoft: and the VM's name property; exactly one must match or
        /// GetWmiObject throws.
        /// </summary>
        private ManagementObject GetController(ManagementObject theVm, string controllerId)
        {
            // THE Virtual Machines can be found using the query:
            // SELECT * FROM Msvm_ResourceAllocationSettingData  where ResourceSubType = 'Microsoft Emulated IDE Controller' and InstanceId Like 'Microsoft:74285AED-EF00-49CF-A23E-BADCFFD75346\\%'
            string vmName = theVm["name"] as string;

            string controllerQuery =
            string.Format(CultureInfo.InvariantCulture,
            "resourceSubtype='{0}' and instanceId Like 'Microsoft:{1}%' and address='{2}'",
            "Microsoft Emulated IDE Controller",
            vmName,
            controllerId);

            ManagementObject controller = GetWmiObject("MsVM_ResourceAllocationSettingData", controllerQuery);
            return controller;
        }

        /// <summary>
        /// Returns the first resource whose parent equals controllerPath, ignoring case. The Like
        /// filter only narrows the set to resources whose parent mentions the VM name, and the
        /// method throws when none matches.
        /// </summary>
        private ManagementObject GetControllerChild(string vmName, string controllerPath)
        {
            // 控制器孩子查询在如下处理，需要到MsVm_ResourceAllocationSettingData类查询，目前先定义如下吧
            // MsVm_ResourceAllocationSettingData.parent 和  MsVm_ResourceAllocationSettingData.instanceID 
            // “Microsoft:A5BABB72-E48D-459F-9DF5-B0694689399F\4\0\1” ( = VM GUID \ Controller ID \ Controller Location 
            // SELECT * FROM MsVm_ResourceAllocationSettingData where parent Like '%Microsoft:A5BABB72-E48D-459F-9DF5-B0694689399F\\4\\0\\0%'
            string query = string.Format(CultureInfo.InvariantCulture,
            "parent Like '%Microsoft:{0}%'",
            vmName);
            ManagementObjectCollection daughterData = GetWmiObjects("MsVM_ResourceAllocationSettingData", query);

            foreach (ManagementObject mo in daughterData)
            {
                string parent = mo["parent"] as string;
                if (parent != null && string.Equals(parent, controllerPath, StringComparison.OrdinalIgnoreCase))
                {
                    return mo;
                }
            }


            throw new InvalidOperationException("Cant locate child drive for controller " + controllerPath);
        }

        private ManagementObject GetMsVM_virtualSystemManagementService()
        {
            return GetWmiObject("MsVM_virtualSystemManagementService", null);
        }

        /// <summary>
        /// The capabilities lookup must match exactly one object or it throws. That object is
        /// returned as is unless exactly one pool is found, in which case the default settings
        /// instance reached from the pool's capabilities replaces it.
        /// </summary>
        private ManagementObject GetISOTemplate()
        {
            const string resourceSubtype = "Microsoft Virtual CD/DVD Disk";
            ManagementObject dvdTemplate = GetWmiObject(
            "MsVM_AllocationCapabilities",
            "ResourceType = 21 and ResourceSubType = '" + resourceSubtype + "'");

            // FIND DYNAMIC RESOURCE POOL
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);
            string query = string.Format(
            "select * from Msvm_ResourcePool where ResourceSubType ='{0}'", resourceSubtype);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            ManagementObjectCollection collection = searcher.Get();

            ManagementObject isoTemplate = dvdTemplate;
            // The break leaves only the innermost loop, so when several capabilities objects have
            // a default entry, the last one found wins.
            if (collection.Count == 1)
            {
                foreach (ManagementObject queryObj in collection)
                {
                    ManagementObjectCollection ac = queryObj.GetRelated("Msvm_AllocationCapabilities");

                    foreach (ManagementObject allocCapab in ac)
                    {
                        ManagementObjectCollection relSD = allocCapab.GetRelationships("Msvm_SettingsDefineCapabilities");

                        foreach (ManagementObject relSDFound in relSD)
                        {
                            // FIND THE DEFAULT RESOURCE ALLOCATION
                            if (Convert.ToInt16(relSDFound["ValueRole"]) == 0)
                            {
                                isoTemplate = new ManagementObject(relSDFound["PartComponent"].ToString());
                                break;
                            }
                        }
                    }
                }
            }

            return isoTemplate;
        }



        /// <summary>
        /// Doubles each backslash and turns double quotes into single quotes, so C:\iso\a.iso
        /// becomes C:\\iso\\a.iso.
        /// </summary>
        private static string FixPath(string path)
        {
            string s = path.Replace(@"\", @"\\").Replace(@"""", @"'");
            return s;
        }


        /// <summary>
        /// Fails with InvalidOperationException on zero or several matches, so every caller gets
        /// the one object its filter describes.
        /// </summary>
        private ManagementObject GetWmiObject(string classname, string where)
        {
            ManagementObjectCollection vms = GetWmiObjects(classname, where);
            if (vms.Count != 1)
            {
                throw new InvalidOperationException(string.Format("Cannot locate {0} where {1}", classname, where));
            }

            IEnumerator enumerator = vms.GetEnumerator();
            enumerator.MoveNext();

            ManagementObject vm = enumerator.Current as ManagementObject;
            if (vm == null)
            {
                throw new InvalidOperationException("Failure retrieving " + classname + " where " + where);
            }
            else
            {
                return vm;
            }
        }

        /// <summary>
        /// The where text is appended as given, so callers escape values themselves, as GetVM does;
        /// a null where selects the whole class.
        /// </summary>
        private ManagementObjectCollection GetWmiObjects(string classname, string where)
        {
            string query;

            ManagementScope scope = new ManagementScope(@"root\virtualization", null);
            if (where != null)
            {
                query = string.Format("select * from {0} where {1}", classname, where);
            }
            else
            {
                query = string.Format(CultureInfo.InvariantCulture, "select * from {0}", classname);
            }

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            ManagementObjectCollection vms = searcher.Get();
            return vms;
        }

        /// <summary>
        /// Throws NullReferenceException for a null object; unlike AssertNotNull, it carries no
        /// caller-supplied tag.
        /// </summary>
        private void AssertWmi(ManagementObject mo)
        {
            if (mo == null)
                throw new NullReferenceException("dfasd"
                    );
        }

        /// <summary>
        /// Throws NullReferenceException naming tag in its message when o is null, so the failing
        /// check can be told apart from others.
        /// </summary>
        private void AssertNotNull(string tag, object o)
        {
            if (o == null)
                throw new NullReferenceException("AssertFailed with tag " + tag);
        }
    }
}
