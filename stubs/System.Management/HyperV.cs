// Stand-in for Windows WMI with Hyper-V's virtualization provider: the methods that VPScmd calls,
// with the effects they have on a real host, worked on the state of Host. It is not a rebuild of
// Hyper-V: nothing runs a VM, and a disk that it creates is a VHD footer alone.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// Carries out Hyper-V's WMI methods on the instances that Host stores. Invoke loads the whole
    /// list, finds the target by its path, and hands the list to the handler for the method name,
    /// matched without regard to case. It then records ReturnValue and saves the list back.
    /// Handlers change the list in place and fill the out-parameters. An exception thrown by a
    /// handler skips the save, so nothing from that call is kept.
    /// </summary>
    internal static class HyperV
    {
        const uint Done = 0, JobStarted = 4096, Failed = 32768, InvalidParameter = 32773, InvalidState = 32775;

        // RequestStateChange: the requested state and the state that the VM is left in.
        static readonly Dictionary<ushort, ushort> States = new Dictionary<ushort, ushort>
        {
            { 2, 2 }, { 3, 3 }, { 10, 2 }, { 32768, 32768 }, { 32769, 32769 }, { 32774, 3 },
        };

        internal static ManagementBaseObject Invoke(ManagementObject target, string method, ManagementBaseObject inParams)
        {
            List<ManagementBaseObject> all = Host.Load();
            ManagementBaseObject self = Host.Find(all, target.Path.Path);
            if (self == null) throw new ArgumentException("Not found: " + target.Path.Path);
            ManagementBaseObject outParams = new ManagementBaseObject("__PARAMETERS");
            uint result;
            switch (method.ToLowerInvariant())
            {
                case "definevirtualsystem": result = DefineVirtualSystem(all, outParams); break;
                case "modifyvirtualsystem": result = ModifyVirtualSystem(all, inParams); break;
                case "destroyvirtualsystem": result = DestroyVirtualSystem(all, inParams, outParams); break;
                case "addvirtualsystemresources": result = AddVirtualSystemResources(all, inParams, outParams); break;
                case "modifyvirtualsystemresources": result = ModifyVirtualSystemResources(all, inParams); break;
                case "getsummaryinformation": result = GetSummaryInformation(all, inParams, outParams); break;
                case "getvirtualsystemthumbnailimage": result = GetVirtualSystemThumbnailImage(all, inParams, outParams); break;
                case "requeststatechange": result = RequestStateChange(all, self, inParams, outParams); break;
                case "initiateshutdown": result = InitiateShutdown(all, self); break;
                case "createswitchport": result = CreateSwitchPort(all, inParams, outParams); break;
                case "deleteswitchport": result = DeleteSwitchPort(all, inParams); break;
                case "connectswitchport": result = ConnectSwitchPort(all, inParams, outParams); break;
                case "createvirtualharddisk": result = CreateVirtualHardDisk(all, inParams, outParams); break;
                case "expandvirtualharddisk": result = ExpandVirtualHardDisk(all, inParams, outParams); break;
                case "getvirtualharddiskinfo": result = GetVirtualHardDiskInfo(all, inParams, outParams); break;
                default: throw new NotSupportedException(method);
            }
            outParams.SetPropertyValue("ReturnValue", result);
            Host.Save(all);
            return outParams;
        }

        // ---- helpers ----

        static string RefPath(object value)
        {
            return value as string ?? (value as ManagementObject)?.Path.Path;
        }

        static ManagementBaseObject Ref(List<ManagementBaseObject> all, ManagementBaseObject inParams, string name)
        {
            return Host.Find(all, RefPath(inParams[name]));
        }

        static ManagementBaseObject Parse(string text)
        {
            return Host.FromXml(XElement.Parse(text));
        }

        static string Sub(string vmName) { return "Microsoft:" + vmName + "\\" + Host.NewId(); }

        static ManagementBaseObject Vm(List<ManagementBaseObject> all, string vmName)
        {
            return all.FirstOrDefault(o => Host.IsClass(o, "Msvm_ComputerSystem") && (string)o["Name"] == vmName);
        }

        static ManagementBaseObject Setting(List<ManagementBaseObject> all, string className, string vmName)
        {
            return all.FirstOrDefault(o => Host.IsClass(o, className) && ((string)o["InstanceID"]).StartsWith("Microsoft:" + vmName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The given values of a setting, all but its key, go into the stored one.</summary>
        static void Apply(ManagementBaseObject stored, ManagementBaseObject given)
        {
            foreach (PropertyData p in given.props.list.Where(p => p.Name != "InstanceID"))
            {
                stored.SetPropertyValue(p.Name, p.Value);
            }
        }

        /// <summary>A finished Msvm_ConcreteJob: completed, or failed with the error.</summary>
        static uint Job(List<ManagementBaseObject> all, ManagementBaseObject outParams, string error)
        {
            // The job is already finished when it is returned, so a caller that polls it never
            // waits; on Hyper-V the job may still be running when the caller first reads it.
            ManagementBaseObject job = Host.New("Msvm_ConcreteJob", "InstanceID", Host.NewId(),
                "JobState", (ushort)(error == null ? 7 : 10), "PercentComplete", (ushort)100,
                "ErrorCode", (ushort)(error == null ? 0 : 32768), "ErrorDescription", error);
            all.Add(job);
            outParams.SetPropertyValue("Job", Host.PathOf(job));
            return JobStarted;
        }

        // ---- Msvm_VirtualSystemManagementService ----

        static uint DefineVirtualSystem(List<ManagementBaseObject> all, ManagementBaseObject outParams)
        {
            // The in-parameters are not read here, so each VM gets this fixed name and set of
            // devices; Hyper-V takes a new VM's settings and resources from the SystemSettingData
            // and ResourceSettingData it is given.
            string name = Host.NewId();
            ManagementBaseObject vm = Host.New("Msvm_ComputerSystem", "Name", name, "ElementName", "New Virtual Machine",
                "Description", "Microsoft Virtual Machine", "EnabledState", (ushort)3,
                "InstallDate", DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff") + "+000");
            ManagementBaseObject settings = Host.New("Msvm_VirtualSystemSettingData", "InstanceID", "Microsoft:" + name,
                "SystemName", name, "ElementName", "New Virtual Machine", "Notes", "",
                "BIOSGUID", "", "BIOSSerialNumber", "", "BIOSNumLock", false);
            ManagementBaseObject[] parts =
            {
                Host.New("Msvm_MemorySettingData", "InstanceID", Sub(name), "ResourceType", (ushort)4,
                    "ResourceSubType", "Microsoft Virtual Machine Memory", "VirtualQuantity", 512UL,
                    "Reservation", 512UL, "Limit", 512UL, "DynamicMemoryEnabled", false),
                Host.New("Msvm_ProcessorSettingData", "InstanceID", Sub(name), "ResourceType", (ushort)3,
                    "ResourceSubType", "Microsoft Processor", "VirtualQuantity", 1UL, "Limit", 100000UL),
                Host.New("Msvm_ResourceAllocationSettingData", "InstanceID", Sub(name), "ResourceType", (ushort)5,
                    "ResourceSubType", "Microsoft Emulated IDE Controller", "Address", "0", "Parent", null, "Connection", new string[0]),
                Host.New("Msvm_ResourceAllocationSettingData", "InstanceID", Sub(name), "ResourceType", (ushort)5,
                    "ResourceSubType", "Microsoft Emulated IDE Controller", "Address", "1", "Parent", null, "Connection", new string[0]),
            };
            ManagementBaseObject shutdown = Host.New("Msvm_ShutdownComponent", "DeviceID", Sub(name), "SystemName", name, "ElementName", "Shutdown");
            all.Add(vm);
            all.Add(settings);
            all.Add(shutdown);
            all.Add(Host.Association("Msvm_SystemDevice", "GroupComponent", vm, "PartComponent", shutdown));
            foreach (ManagementBaseObject part in parts)
            {
                all.Add(part);
                all.Add(Host.Association("Msvm_VirtualSystemSettingDataComponent", "GroupComponent", settings, "PartComponent", part));
            }
            outParams.SetPropertyValue("DefinedSystem", Host.PathOf(vm));
            return Done;
        }

        static uint ModifyVirtualSystem(List<ManagementBaseObject> all, ManagementBaseObject inParams)
        {
            ManagementBaseObject vm = Ref(all, inParams, "ComputerSystem");
            ManagementBaseObject given = Parse((string)inParams["SystemSettingData"]);
            ManagementBaseObject settings = vm == null ? null : Setting(all, "Msvm_VirtualSystemSettingData", (string)vm["Name"]);
            if (settings == null || !string.Equals((string)settings["InstanceID"], (string)given["InstanceID"], StringComparison.OrdinalIgnoreCase))
            {
                return InvalidParameter;
            }
            Apply(settings, given);
            vm.SetPropertyValue("ElementName", settings["ElementName"]);
            return Done;
        }

        static uint DestroyVirtualSystem(List<ManagementBaseObject> all, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            ManagementBaseObject vm = Ref(all, inParams, "ComputerSystem");
            if (vm == null) return InvalidParameter;
            // Every instance that names the VM's GUID belongs to it: settings, devices and the
            // associations that point at them. Files stay.
            string name = (string)vm["Name"];
            all.RemoveAll(o => o.props.list.Any(p => p.value is string s && s.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0));
            return Job(all, outParams, null);
        }

        static uint AddVirtualSystemResources(List<ManagementBaseObject> all, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            ManagementBaseObject vm = Ref(all, inParams, "TargetSystem");
            if (vm == null) return InvalidParameter;
            string name = (string)vm["Name"];
            ManagementBaseObject settings = Setting(all, "Msvm_VirtualSystemSettingData", name);
            List<ManagementBaseObject> added = new List<ManagementBaseObject>();
            List<string> newResources = new List<string>();
            foreach (string text in (string[])inParams["ResourceSettingData"])
            {
                ManagementBaseObject resource = Parse(text);
                string parent = resource["Parent"] as string;
                if (parent != null && Host.Find(all.Concat(added).ToList(), parent) == null) return Failed;
                if (Convert.ToUInt16(resource["ResourceType"]) == 21)
                {
                    // A disk or an ISO: its file must exist, and its drive must be empty.
                    string[] connection = resource["Connection"] as string[];
                    if (connection == null || connection.Length == 0 || !File.Exists(connection[0])) return Failed;
                    if (all.Concat(added).Any(o => Host.IsClass(o, resource.ClassName) && o["Parent"] is string p && Host.SamePath(p, parent))) return Failed;
                }
                resource.SetPropertyValue("InstanceID", Sub(name));
                added.Add(resource);
                added.Add(Host.Association("Msvm_VirtualSystemSettingDataComponent", "GroupComponent", settings, "PartComponent", resource));
                newResources.Add(Host.PathOf(resource));
                if ((string)resource["ResourceSubType"] == "Microsoft Synthetic Ethernet Port")
                {
                    if (!(resource["StaticMacAddress"] is bool isStatic && isStatic))
                    {
                        resource.SetPropertyValue("Address", "00155D" + Host.NewId().Substring(0, 6));
                    }
                    ManagementBaseObject port = Host.New("Msvm_SyntheticEthernetPort", "DeviceID", Sub(name), "SystemName", name,
                        "ElementName", resource["ElementName"], "PermanentAddress", resource["Address"]);
                    ManagementBaseObject endpoint = Host.New("Msvm_VmLANEndpoint", "Name", Sub(name), "SystemName", name,
                        "ElementName", resource["ElementName"], "MACAddress", resource["Address"]);
                    added.Add(port);
                    added.Add(endpoint);
                    added.Add(Host.Association("Msvm_SystemDevice", "GroupComponent", vm, "PartComponent", port));
                    added.Add(Host.Association("Msvm_DeviceSAPImplementation", "Antecedent", port, "Dependent", endpoint));
                }
            }
            all.AddRange(added);
            outParams.SetPropertyValue("NewResources", newResources.ToArray());
            return Done;
        }

        static uint ModifyVirtualSystemResources(List<ManagementBaseObject> all, ManagementBaseObject inParams)
        {
            List<ManagementBaseObject> given = ((string[])inParams["ResourceSettingData"]).Select(Parse).ToList();
            List<ManagementBaseObject> stored = given.Select(g => all.FirstOrDefault(o => Host.IsClass(o, g.ClassName)
                && string.Equals(o["InstanceID"] as string, g["InstanceID"] as string, StringComparison.OrdinalIgnoreCase))).ToList();
            if (Ref(all, inParams, "ComputerSystem") == null || stored.Contains(null)) return InvalidParameter;
            for (int i = 0; i < given.Count; i++)
            {
                Apply(stored[i], given[i]);
            }
            return Done;
        }

        static uint GetSummaryInformation(List<ManagementBaseObject> all, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            List<ManagementBaseObject> summaries = new List<ManagementBaseObject>();
            foreach (object settingData in (Array)inParams["SettingData"])
            {
                ManagementBaseObject settings = Host.Find(all, RefPath(settingData));
                if (settings == null) return InvalidParameter;
                string name = (string)settings["SystemName"];
                ManagementBaseObject vm = Vm(all, name);
                bool running = (ushort)vm["EnabledState"] == 2;
                // RequestedInformation is not read, so each summary carries this fixed set of
                // values, while Hyper-V fills only the values that were asked for.
                summaries.Add(Host.New("Msvm_SummaryInformation", "Name", name, "ElementName", vm["ElementName"],
                    "CreationTime", vm["InstallDate"], "Notes", settings["Notes"],
                    "NumberOfProcessors", Convert.ToUInt16(Setting(all, "Msvm_ProcessorSettingData", name)["VirtualQuantity"]),
                    "EnabledState", vm["EnabledState"],
                    "MemoryUsage", running ? (ulong)Setting(all, "Msvm_MemorySettingData", name)["VirtualQuantity"] : 0UL));
            }
            outParams.SetPropertyValue("SummaryInformation", summaries.ToArray());
            return Done;
        }

        static uint GetVirtualSystemThumbnailImage(List<ManagementBaseObject> all, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            if (Ref(all, inParams, "TargetSystem") == null) return InvalidParameter;
            // Nothing renders a screen here: the image is blank, RGB565 of the requested size.
            outParams.SetPropertyValue("ImageData", new byte[Convert.ToInt32(inParams["WidthPixels"]) * Convert.ToInt32(inParams["HeightPixels"]) * 2]);
            return Done;
        }

        // ---- Msvm_ComputerSystem and Msvm_ShutdownComponent ----

        static uint RequestStateChange(List<ManagementBaseObject> all, ManagementBaseObject vm, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            ushort requested = Convert.ToUInt16(inParams["RequestedState"]);
            ushort current = (ushort)vm["EnabledState"];
            ushort next;
            if (!States.TryGetValue(requested, out next)) return InvalidParameter;
            if (requested == 10 ? current != 2 : next == current) return InvalidState;
            // The VM jumps straight to the new state, without the passing states such as Starting
            // that Hyper-V reports on the way.
            vm.SetPropertyValue("EnabledState", next);
            return Job(all, outParams, null);
        }

        static uint InitiateShutdown(List<ManagementBaseObject> all, ManagementBaseObject shutdown)
        {
            // Force and Reason are not read, and the VM is off as soon as the call returns; on
            // Hyper-V the guest's own shutdown service has to carry this out.
            ManagementBaseObject vm = Vm(all, (string)shutdown["SystemName"]);
            if ((ushort)vm["EnabledState"] != 2) return InvalidState;
            vm.SetPropertyValue("EnabledState", (ushort)3);
            return Done;
        }

        // ---- Msvm_VirtualSwitchManagementService ----

        static uint CreateSwitchPort(List<ManagementBaseObject> all, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            ManagementBaseObject virtualSwitch = Ref(all, inParams, "VirtualSwitch");
            string name = (string)inParams["Name"];
            if (virtualSwitch == null || name == null) return InvalidParameter;
            if (all.Any(o => Host.IsClass(o, "Msvm_SwitchPort") && string.Equals((string)o["Name"], name, StringComparison.OrdinalIgnoreCase))) return Failed;
            ManagementBaseObject port = Host.New("Msvm_SwitchPort", "Name", name, "ElementName", inParams["FriendlyName"], "SystemName", virtualSwitch["Name"]);
            all.Add(port);
            outParams.SetPropertyValue("CreatedSwitchPort", Host.PathOf(port));
            return Done;
        }

        static uint DeleteSwitchPort(List<ManagementBaseObject> all, ManagementBaseObject inParams)
        {
            ManagementBaseObject port = Ref(all, inParams, "SwitchPort");
            if (port == null) return InvalidParameter;
            string path = Host.PathOf(port);
            all.RemoveAll(o => o == port || Host.Refs(o).Any(r => Host.SamePath(r, path)));
            return Done;
        }

        static uint ConnectSwitchPort(List<ManagementBaseObject> all, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            ManagementBaseObject port = Ref(all, inParams, "SwitchPort");
            ManagementBaseObject endpoint = Ref(all, inParams, "LANEndpoint");
            if (port == null || endpoint == null) return InvalidParameter;
            ManagementBaseObject connection = Host.Association("Msvm_ActiveConnection", "Antecedent", port, "Dependent", endpoint);
            all.Add(connection);
            outParams.SetPropertyValue("CreatedConnection", Host.PathOf(connection));
            return Done;
        }

        // ---- Msvm_ImageManagementService: a disk's size and type are in the VHD footer, the last
        // 512 bytes of its file (big-endian: cookie "conectix" at 0, original size at 40, current
        // size at 48, disk type at 60, checksum at 64). ----

        static byte[] ReadFooter(string path)
        {
            if (!File.Exists(path)) return null;
            using (FileStream file = File.OpenRead(path))
            {
                if (file.Length < 512) return null;
                byte[] footer = new byte[512];
                file.Seek(-512, SeekOrigin.End);
                file.Read(footer, 0, 512);
                return Encoding.ASCII.GetString(footer, 0, 8) == "conectix" ? footer : null;
            }
        }

        static ulong Read(byte[] footer, int offset, int length)
        {
            ulong value = 0;
            for (int i = 0; i < length; i++) value = value << 8 | footer[offset + i];
            return value;
        }

        static void Write(byte[] footer, int offset, int length, ulong value)
        {
            for (int i = 0; i < length; i++) footer[offset + i] = (byte)(value >> 8 * (length - 1 - i));
        }

        static void WriteFooter(string path, byte[] footer, FileMode mode)
        {
            Write(footer, 64, 4, 0);
            uint sum = 0;
            foreach (byte b in footer) sum += b;
            Write(footer, 64, 4, ~sum);
            using (FileStream file = new FileStream(path, mode, FileAccess.Write))
            {
                file.Seek(mode == FileMode.CreateNew ? 0 : -512, SeekOrigin.End);
                file.Write(footer, 0, 512);
            }
        }

        static uint CreateVirtualHardDisk(List<ManagementBaseObject> all, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            ManagementBaseObject settings = Parse((string)inParams["VirtualDiskSettingData"]);
            string path = (string)settings["Path"];
            ulong size = Convert.ToUInt64(settings["MaxInternalSize"]);
            byte[] footer = new byte[512];
            Encoding.ASCII.GetBytes("conectix").CopyTo(footer, 0);
            Write(footer, 8, 4, 2);
            Write(footer, 12, 4, 0x10000);
            Write(footer, 16, 8, ulong.MaxValue);
            Write(footer, 40, 8, size);
            Write(footer, 48, 8, size);
            Write(footer, 60, 4, Convert.ToUInt32(settings["Type"]));
            Guid.NewGuid().ToByteArray().CopyTo(footer, 68);
            try
            {
                WriteFooter(path, footer, FileMode.CreateNew);
                return Job(all, outParams, null);
            }
            catch (IOException e)
            {
                return Job(all, outParams, e.Message);
            }
        }

        static uint ExpandVirtualHardDisk(List<ManagementBaseObject> all, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            string path = (string)inParams["Path"];
            ulong size = Convert.ToUInt64(inParams["MaxInternalSize"]);
            byte[] footer = ReadFooter(path);
            if (footer == null) return Job(all, outParams, "The file is missing or is not a virtual hard disk: " + path);
            if (size < Read(footer, 48, 8)) return Job(all, outParams, "The new size is smaller than the disk: " + path);
            Write(footer, 48, 8, size);
            WriteFooter(path, footer, FileMode.Open);
            return Job(all, outParams, null);
        }

        static uint GetVirtualHardDiskInfo(List<ManagementBaseObject> all, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            string path = (string)inParams["Path"];
            byte[] footer = ReadFooter(path);
            if (footer == null) return Failed;
            // The VM that holds the disk: the one whose setting connects to this file.
            ManagementBaseObject disk = all.FirstOrDefault(o => o["Connection"] is string[] c && c.Length > 0 && string.Equals(c[0], path, StringComparison.OrdinalIgnoreCase));
            ManagementBaseObject vm = disk == null ? null : Vm(all, ((string)disk["InstanceID"]).Split(':', '\\')[1]);
            ushort state = vm == null ? (ushort)3 : (ushort)vm["EnabledState"];
            ManagementBaseObject info = Host.New("Msvm_VirtualHardDiskInfo", "FileSize", (ulong)new FileInfo(path).Length,
                "MaxInternalSize", Read(footer, 48, 8), "Type", (ushort)Read(footer, 60, 4),
                "InUse", state == 2, "InSavedState", state == 32769);
            outParams.SetPropertyValue("Info", info.GetText(TextFormat.CimDtd20));
            return Done;
        }
    }
}
