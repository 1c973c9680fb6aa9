/*
 * Adds a DVD drive to a named virtual machine through the WMI root\virtualization namespace.
 * AddDVDDriver finds the VM's emulated IDE controller at address 1 and takes a default DVD setting
 * from the synthetic DVD resource pool's allocation capabilities. It points that setting at the
 * controller, sends it as CIM-XML to AddVirtualSystemResources and prints the outcome.
 * GetWmiObjects runs WQL queries in the same namespace, and GetWmiObject requires exactly one
 * match. The constructor acquires a management service object that Close disposes.
 */
using System;
using System.Globalization;
using System.Management;

namespace VPScmd
{
    class CreateDVD
    {
        /// <summary>
        /// Set by the constructor and released by Close; AddDVDDriver acquires its own local
        /// service object instead.
        /// </summary>
        private ManagementObject virtualSystemService;
        private ManagementScope scope;

        public CreateDVD()
        {
            scope = new ManagementScope("root\\virtualization", null);

            // Acquire the Virtual Machine Management Service
            virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
        }

        /// <summary>
        /// Throws when the query matches zero objects or more than one, for example two VMs sharing
        /// an element name.
        /// </summary>
        public ManagementObject GetWmiObject(string classname, string where)
        {
            ManagementObjectCollection objectCol = GetWmiObjects(classname, where);

            if (objectCol.Count != 1)
            {
            throw new InvalidOperationException(String.Format("Cannot locate {0} where {1}", classname, where));
            }

            // The enumerator starts before the first element, so MoveNext must run once before
            // Current can be read.
            ManagementObjectCollection.ManagementObjectEnumerator enumerator = objectCol.GetEnumerator();
            
            // move to first element
            enumerator.MoveNext();

            ManagementObject wmiObject = enumerator.Current as ManagementObject;

            if (wmiObject == null)
            {
                throw new InvalidOperationException("Failure retrieving " + classname + " where " + where);
            }

            return wmiObject;
        }
        /// <summary>
        /// The where text is inserted verbatim, so callers must escape quoted values themselves, as
        /// GetVM does with EscapeWql; a null where selects every instance of the class.
        /// </summary>
        public ManagementObjectCollection GetWmiObjects(string classname, string where)
        {
            string wmiQuery;

            ManagementScope scope = new ManagementScope("root\\virtualization", null);

            if (where != null)
            {
                wmiQuery = String.Format("select * from {0} where {1}", classname, where);
            }
            else
            {
                wmiQuery = String.Format(CultureInfo.InvariantCulture, "select * from {0}", classname);
            }

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wmiQuery));

            ManagementObjectCollection results = searcher.Get();

            return results;
        }

        /// <summary>
        /// Get the disk object for a given virtual system and controller.
        /// Locate the physical path of the disk in the parent field of the resource.
        /// </summary>
        /// <param name="vmName"></param>
        /// <param name="controllerPath"></param>
        /// <returns></returns>
        private ManagementObject GetControllerChild(string vmName, string controllerPath)
        {
            // The LIKE filter only narrows the candidates to settings whose parent mentions
            // vmName; the exact case-insensitive match against controllerPath is done in the loop
            // below.
            string where = String.Format(CultureInfo.InvariantCulture, "parent Like '%Microsoft:{0}%'", EscapeWql(vmName));

            ManagementObjectCollection resources = GetWmiObjects(Constants.RASD_CLASS, where);
            
            foreach (ManagementObject cur in resources)
            {
                string parent = cur["parent"] as string;
                if (parent != null)
                {
                    if (parent.Equals(controllerPath, StringComparison.OrdinalIgnoreCase))
                    {
                        DumpMO("child", cur);
                        return cur;
                    }
                }
            }

            // Reached when no candidate has a parent equal to controllerPath, including when the
            // query returns nothing.
            throw new InvalidOperationException("Cant locate child drive for controller " + controllerPath);
        }

        /// <summary>
        /// Writes message formatted with data in white, then restores the console colours.
        /// </summary>
        private static void DumpMO(String message, ManagementObject mo, params object[] data)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(message, data);
            Console.ResetColor();
        }
        /// <summary>
        /// Doubles every backslash and turns double quotes into single quotes, so C:\a"b becomes
        /// C:\\a'b.
        /// </summary>
        private static String FixPath(String path)
        {
            String result = path.Replace(@"\", @"\\").Replace("\"", "'");
            return result;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped so that the backslash added in front
        /// of a quote is not doubled again; O'Neil becomes O\'Neil, and null is returned unchanged.
        /// </summary>
        private static String EscapeWql(String value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        private ManagementObject GetMsVM_virtualSystemManagementService()
        {
            return GetWmiObject("MsVM_virtualSystemManagementService", null);
        }

        /// <summary>
        /// Matches on the VM's element name, so GetWmiObject throws unless exactly one VM carries
        /// that name.
        /// </summary>
        private ManagementObject GetVM(string vmElementName)
        {
            string whereVM = string.Format(
                CultureInfo.InvariantCulture, "elementname='{0}'", EscapeWql(vmElementName));

            ManagementObject vm = GetWmiObject("msvm_computersystem", whereVM);

            return vm;
        }
        public void AddDVDDriver(String vmName)
        {
            ManagementScope scope = new ManagementScope("root\\virtualization", null);

            // Acquire the Virtual Machine Management Service
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");

            // Find the desired computer
            ManagementObject vm = Utility.GetTargetComputer(vmName, scope);
            // The name property, not the element name, is what instance IDs embed as
            // "Microsoft:{name}", so it is used to find this VM's controller.
            string vm_name = vm["name"] as string;
            String controllerWhere = string.Format(CultureInfo.InvariantCulture, "resourceSubtype='{0}' and instanceId Like 'Microsoft:{1}%' and address='{2}'", "Microsoft Emulated IDE Controller", vm_name, "1");

            ManagementObject controller = GetWmiObject(Constants.RASD_CLASS, controllerWhere);

            string wmiResourcePoolQuery = string.Format(CultureInfo.InvariantCulture, "select * from Msvm_ResourcePool where ResourceSubType ='Microsoft Synthetic DVD Drive'");

            ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(scope, new ObjectQuery(wmiResourcePoolQuery));
            ManagementObjectCollection results2 = searcher2.Get();

            // If the pool query does not return exactly one pool, or no default setting is found,
            // the controller object itself stays as the template and is changed and submitted
            // below.
            ManagementObject dvdTemplate = controller;
            if (results2.Count == 1)
            {
                foreach (ManagementObject resourcePool in results2)
                {
                    ManagementObjectCollection allocationCaps = resourcePool.GetRelated("Msvm_AllocationCapabilities");
                    foreach (ManagementObject cap in allocationCaps)
                    {
                        ManagementObjectCollection capabilities = cap.GetRelationships("Msvm_SettingsDefineCapabilities");

                        foreach (ManagementObject setting in capabilities)
                        {
                            // ValueRole 0 marks the default setting; break only leaves the
                            // innermost loop, so a later capability's default can replace an
                            // earlier one.
                            if (Convert.ToInt16(setting["ValueRole"]) == 0)
                            {
                                // PartComponent holds the WMI path of the setting instance, and
                                // the new ManagementObject binds to that path.
                                dvdTemplate = new ManagementObject(setting["PartComponent"].ToString());
                                break;
                            }
                        }
                    }
                }
            }

            // Parent attaches the drive to the IDE controller found above, and Address 0 puts it
            // in slot 0 on that controller.
            dvdTemplate["Parent"] = controller.Path.Path;
            dvdTemplate["Address"] = 0;
            // Add the resource to the VM

            // Find the associated VM
            ManagementObject vm2 = GetVM(vmName);

            // Find the service object
            ManagementObject service = GetMsVM_virtualSystemManagementService();

            // Add the DVD drive to given vm
            ManagementBaseObject inParams = service.GetMethodParameters("AddVirtualSystemResources");
            inParams["TargetSystem"] = vm2;


            // ResourceSettingData takes embedded instances as CIM-XML strings, so the template is
            // serialised here, and the Parent and Address values set in memory travel in that
            // text.
            String val = dvdTemplate.GetText(TextFormat.WmiDtd20);
            inParams["ResourceSettingData"] = new String[] { val };

            ManagementBaseObject outParams = service.InvokeMethod("AddVirtualSystemResources", inParams, null);
            // JOBCREATED means the work runs as an asynchronous job whose success
            // Utility.JobCompleted decides; JOBCOMPLETED means it finished at once; any other code
            // is printed as an error.
            if ((UInt32)outParams["ReturnValue"] == Utility.JOBCREATED)
            {
                if (Utility.JobCompleted(outParams, scope))
                {
                    Console.WriteLine("添加DVD成功");
                }
                else
                {
                    Console.WriteLine("添加DVD失败");
                }
            }
            else if ((UInt32)outParams["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                Console.WriteLine("添加DVD成功");
            }
            else
            {
                Console.WriteLine("添加DVD出错:{0}", outParams["ReturnValue"]);
            }
        }


        /// <summary>
        /// Disposes the service object the constructor acquired; the object must not be used again
        /// afterwards.
        /// </summary>
        public void Close()
        {
            virtualSystemService.Dispose();
        }
    }
}
