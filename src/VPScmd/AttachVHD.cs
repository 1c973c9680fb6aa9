/*
 * Attaches a virtual hard disk file to a Hyper-V virtual machine through WMI in the
 * root\virtualization namespace, using two AddVirtualSystemResources calls that must run in order.
 * First a synthetic disk drive is added under the VM's emulated IDE controller at address 0, built
 * from the default settings of the drive resource pool. The path of that new drive, returned by
 * the first call, becomes the parent of a virtual hard disk resource whose connection is the file
 * path. AddmeVHD puts the drive at address 0 and AddmeVHD2 at address 1, and both print their
 * outcome to the console rather than returning it.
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
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

namespace VPScmd
{
    class AttachVHD
    {
        /// <summary>
        /// Service object fetched once by the constructor. Only Close uses it, because AddmeVHD and
        /// AddmeVHD2 look up their own service objects.
        /// </summary>
        private ManagementObject virtualSystemService;

        /// <summary>
        /// Scope set by the constructor. GetWmiObjects and the attach methods each build their own
        /// scope with the same namespace path instead of reading this field.
        /// </summary>
        private ManagementScope scope;

        public AttachVHD()
        {
            // The path names no server, so the namespace is on the local machine; the null options
            // mean the default connection settings.
            scope = new ManagementScope(@"root\virtualization", null);

            virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");


        }


        /// <summary>
        /// Runs the query through GetWmiObjects and insists on exactly one result. Zero matches and
        /// several matches both throw InvalidOperationException, so a caller can treat the returned
        /// object as the unique match for its filter.
        /// </summary>
        public ManagementObject GetWmiObject(string classname, string where)
        {
            ManagementObjectCollection vms = GetWmiObjects(classname, where);
            if (vms.Count != 1)
            {
                throw new InvalidOperationException(string.Format("Cannot locate {0} where {1}", classname, where));
            }

            // ManagementObjectCollection has no indexer, so the single item is read by advancing
            // an enumerator once; the count check above guarantees that MoveNext finds it.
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
        /// Builds a WQL select over the whole class when where is null, or appends the filter text
        /// verbatim otherwise, so any quoting or escaping inside the filter is the caller's job.
        /// Each call makes a new searcher on a fresh scope, and the query runs when Get is called.
        /// </summary>
        public ManagementObjectCollection GetWmiObjects(string classname, string where)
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
        /// Returns the first resource whose parent path equals controllerPath, ignoring case. The
        /// Like filter only narrows the candidates to resources whose parent mentions the VM name;
        /// the exact comparison is done in the loop, and the method throws when nothing matches.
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

        /// <summary>
        /// Doubles every backslash and turns double quotes into single quotes, so C:\vm\a.vhd
        /// becomes C:\\vm\\a.vhd and "x" becomes 'x'.
        /// </summary>
        private static string FixPath(string path)
        {
            string s = path.Replace(@"\", @"\\").Replace(@"""", @"'");
            return s;
        }

        private ManagementObject GetMsVM_virtualSystemManagementService()
        {
            return GetWmiObject("MsVM_virtualSystemManagementService", null);
        }

        /// <summary>
        /// Finds the single Msvm_ComputerSystem whose element name equals vmElementName.
        /// Backslashes and apostrophes are escaped first because the name sits inside a quoted WQL
        /// string, so a'b\c is sent as a\'b\\c.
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
        /// Lookup failures (a missing VM, controller or service) escape as exceptions from
        /// GetWmiObject, while a failed add is only printed. vmName is resolved twice: through
        /// Utility.GetTargetComputer for the name property the resource queries need, and through
        /// GetVM for the TargetSystem argument.
        /// </summary>
        public void AddmeVHD(string vmName, string vhdToMount)
        {
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);
            ManagementObject virtualSystemService =
                            Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");


            ManagementObject newDisk = null;

            ManagementObject vm = Utility.GetTargetComputer(vmName, scope);
            // The controller query matches instanceIds that start with Microsoft: followed by this
            // name property, so the VM's name is needed here rather than the element name passed
            // in.
            string theVmName = vm["name"] as string;

            string controllerQuery =
            string.Format(CultureInfo.InvariantCulture,
            "resourceSubtype='{0}' and instanceId Like 'Microsoft:{1}%' and address='{2}'",
            "Microsoft Emulated IDE Controller",
            theVmName,
            "0");

            // Picks the emulated IDE controller at address 0; GetWmiObject throws unless exactly
            // one such controller matches.
            ManagementObject Controller = GetWmiObject("MsVM_ResourceAllocationSettingData", controllerQuery);

            // Find the default SCSI Disk AllocationCapabilities (range of valid values)
            // FIND DYNAMIC RESOURCE POOL
            string query2 = string.Format(
            "select * from Msvm_ResourcePool where ResourceSubType ='{0}'", "Microsoft Synthetic Disk Drive");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query2));
            ManagementObjectCollection collection = searcher.Get();
            ManagementObject diskDriveTemplate = Controller;
            // The template is read from the pool only when exactly one pool matches. The break
            // leaves only the innermost loop, so a later capabilities object with a default entry
            // replaces one found earlier.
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
                                // PartComponent holds the path of the default settings instance.
                                // The object bound to it is only edited locally below and is never
                                // written back; it is serialized and sent instead.
                                diskDriveTemplate = new ManagementObject(relSDFound["PartComponent"].ToString());
                                break;
                            }
                        }
                    }
                }
            }

            // Parent ties the new drive to the controller found above, and Address picks its slot
            // on that controller; AddmeVHD2 sets 1 here instead of 0.
            diskDriveTemplate["Parent"] = Controller.Path.Path;
            diskDriveTemplate["Address"] = 0;


            ManagementObject VM_ = GetVM(vmName);
            ManagementObject VirtualSystemManagementService_ = GetMsVM_virtualSystemManagementService();
            ManagementBaseObject inParams =
                VirtualSystemManagementService_.GetMethodParameters("AddVirtualSystemResources");
            inParams["TargetSystem"] = VM_;
            // The edited settings are sent as embedded-instance text in the DTD 2.0 format, one
            // string per resource, since ResourceSettingData takes an array of such strings.
            string DiskDriveResourceText = diskDriveTemplate.GetText(TextFormat.WmiDtd20);
            inParams["ResourceSettingData"] = new string[] { DiskDriveResourceText };

            ManagementBaseObject outParams =
                VirtualSystemManagementService_.InvokeMethod("AddVirtualSystemResources", inParams, null);

            // 获取 VHD硬盘实例

            newDisk = null;
            string[] newResources;
            // The created drive's path comes back in NewResources once the add is done, after its
            // job when one was started. The disk added next needs it as its parent, so the two adds
            // must run in this order, and a failed first add ends the attach.
            if ((UInt32)outParams["ReturnValue"] == Utility.JOBCREATED ? !Utility.JobCompleted(outParams, scope) : (UInt32)outParams["ReturnValue"] != Utility.JOBCOMPLETED)
            {
                Console.WriteLine("给VPS挂上VHD虚拟硬盘失败,代码 : {0}", outParams["ReturnValue"]);
                return;
            }
            // Only one resource was sent, so the first entry of NewResources is the path of the
            // drive just created.
            newResources = (string[])outParams["NewResources"];
            newDisk = new ManagementObject(newResources[0]);


            // The second template comes from the virtual hard disk pool and is read the same way
            // as the drive template, with the same single-pool rule.
            string query3 = string.Format(
            "select * from Msvm_ResourcePool where ResourceSubType ='{0}'", "Microsoft Virtual Hard Disk");
            ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(scope, new ObjectQuery(query3));
            collection = searcher2.Get();
            ManagementObject diskTemplate = Controller;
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
                                diskTemplate = new ManagementObject(relSDFound["PartComponent"].ToString());
                                break;
                            }
                        }
                    }
                }
            }

            // The disk hangs off the new drive rather than the controller, and Connection carries
            // the file to attach exactly as the caller passed it.
            diskTemplate["Parent"] = newDisk.Path.Path;
            diskTemplate["Connection"] = new string[] { vhdToMount };

            // The VM and service are fetched again for the second call, so each lookup must again
            // find exactly one object.
            VM_ = GetVM(vmName);
            VirtualSystemManagementService_ = GetMsVM_virtualSystemManagementService();
            inParams =
                VirtualSystemManagementService_.GetMethodParameters("AddVirtualSystemResources");
            inParams["TargetSystem"] = VM_;

            DiskDriveResourceText = diskTemplate.GetText(TextFormat.WmiDtd20);

            inParams["ResourceSettingData"] = new string[] { DiskDriveResourceText };
            outParams =
                VirtualSystemManagementService_.InvokeMethod("AddVirtualSystemResources", inParams, null);

            // Same result rules as the first call, but here every outcome only prints: a started
            // job is judged by Utility.JobCompleted, an immediate completion counts as success,
            // and any other code is printed as a failure.
            if ((UInt32)outParams["ReturnValue"] == Utility.JOBCREATED)
            {
                if (Utility.JobCompleted(outParams, scope))
                {
                    Console.WriteLine("给VPS挂上VHD虚拟硬盘成功");
                }
                else
                {
                    Console.WriteLine("给VPS挂上VHD虚拟硬盘失败,代码 : {0}", outParams["ReturnValue"]);
                }

            }
            else if ((UInt32)outParams["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                Console.WriteLine("给VPS挂上VHD虚拟硬盘成功");
            }
            else
            {
                Console.WriteLine("给VPS挂上VHD虚拟硬盘失败,代码 : {0}", outParams["ReturnValue"]);
            }


        }

        /// <summary>
        /// Repeats AddmeVHD step for step, except that the drive takes address 1 on the same
        /// address-0 IDE controller and the messages carry a 2. This lets a second disk sit next to
        /// the one AddmeVHD places at address 0.
        /// </summary>
        public void AddmeVHD2(string vmName, string vhdToMount)
        {
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);
            ManagementObject virtualSystemService =
                            Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");


            ManagementObject newDisk = null;

            ManagementObject vm = Utility.GetTargetComputer(vmName, scope);
            string theVmName = vm["name"] as string;

            string controllerQuery =
            string.Format(CultureInfo.InvariantCulture,
            "resourceSubtype='{0}' and instanceId Like 'Microsoft:{1}%' and address='{2}'",
            "Microsoft Emulated IDE Controller",
            theVmName,
            "0");

            ManagementObject Controller = GetWmiObject("MsVM_ResourceAllocationSettingData", controllerQuery);

            // Find the default SCSI Disk AllocationCapabilities (range of valid values)
            // FIND DYNAMIC RESOURCE POOL
            string query2 = string.Format(
            "select * from Msvm_ResourcePool where ResourceSubType ='{0}'", "Microsoft Synthetic Disk Drive");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query2));
            ManagementObjectCollection collection = searcher.Get();
            ManagementObject diskDriveTemplate = Controller;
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
                                diskDriveTemplate = new ManagementObject(relSDFound["PartComponent"].ToString());
                                break;
                            }
                        }
                    }
                }
            }

            diskDriveTemplate["Parent"] = Controller.Path.Path;

            // Address 1 is the only setting that differs from AddmeVHD; reusing the other method's
            // address would target the slot it fills.
            diskDriveTemplate["Address"] = 1;


            ManagementObject VM_ = GetVM(vmName);
            ManagementObject VirtualSystemManagementService_ = GetMsVM_virtualSystemManagementService();
            ManagementBaseObject inParams =
                VirtualSystemManagementService_.GetMethodParameters("AddVirtualSystemResources");
            inParams["TargetSystem"] = VM_;
            string DiskDriveResourceText = diskDriveTemplate.GetText(TextFormat.WmiDtd20);
            inParams["ResourceSettingData"] = new string[] { DiskDriveResourceText };

            ManagementBaseObject outParams =
                VirtualSystemManagementService_.InvokeMethod("AddVirtualSystemResources", inParams, null);

            // 获取 VHD硬盘实例

            newDisk = null;
            string[] newResources;
            // The new drive's path comes back here once the add is done, after its job when one was
            // started. The disk below is parented to it, so this call must come first and succeed.
            if ((UInt32)outParams["ReturnValue"] == Utility.JOBCREATED ? !Utility.JobCompleted(outParams, scope) : (UInt32)outParams["ReturnValue"] != Utility.JOBCOMPLETED)
            {
                Console.WriteLine("给VPS挂上VHD虚拟硬盘2失败,代码 : {0}", outParams["ReturnValue"]);
                return;
            }
            newResources = (string[])outParams["NewResources"];
            // The first NewResources entry is the new drive, because only one resource was sent;
            // the disk added next uses it as its parent.
            newDisk = new ManagementObject(newResources[0]);


            string query3 = string.Format(
            "select * from Msvm_ResourcePool where ResourceSubType ='{0}'", "Microsoft Virtual Hard Disk");
            ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(scope, new ObjectQuery(query3));
            collection = searcher2.Get();
            ManagementObject diskTemplate = Controller;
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
                                diskTemplate = new ManagementObject(relSDFound["PartComponent"].ToString());
                                break;
                            }
                        }
                    }
                }
            }

            // The disk's parent is the drive at address 1 created above, and the file path goes
            // into Connection unchanged.
            diskTemplate["Parent"] = newDisk.Path.Path;
            diskTemplate["Connection"] = new string[] { vhdToMount };

            VM_ = GetVM(vmName);
            VirtualSystemManagementService_ = GetMsVM_virtualSystemManagementService();
            inParams =
                VirtualSystemManagementService_.GetMethodParameters("AddVirtualSystemResources");
            inParams["TargetSystem"] = VM_;

            DiskDriveResourceText = diskTemplate.GetText(TextFormat.WmiDtd20);

            inParams["ResourceSettingData"] = new string[] { DiskDriveResourceText };
            outParams =
                VirtualSystemManagementService_.InvokeMethod("AddVirtualSystemResources", inParams, null);

            // Same outcome handling as AddmeVHD: a started job is waited on, an immediate
            // completion is success, and every other return code is printed.
            if ((UInt32)outParams["ReturnValue"] == Utility.JOBCREATED)
            {
                if (Utility.JobCompleted(outParams, scope))
                {
                    Console.WriteLine("给VPS挂上VHD虚拟硬盘2成功");
                }
                else
                {
                    Console.WriteLine("给VPS挂上VHD虚拟硬盘2失败,代码 : {0}", outParams["ReturnValue"]);
                }

            }
            else if ((UInt32)outParams["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                Console.WriteLine("给VPS挂上VHD虚拟硬盘2成功");
            }
            else
            {
                Console.WriteLine("给VPS挂上VHD虚拟硬盘2失败,代码 : {0}", outParams["ReturnValue"]);
            }


        }


        /// <summary>
        /// Disposes the service fetched by the constructor. The attach methods use their own
        /// service objects, so calling this does not affect them.
        /// </summary>
        public void Close()
        {
            virtualSystemService.Dispose();

        }
    }
}
