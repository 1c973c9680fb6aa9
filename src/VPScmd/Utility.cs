using System;
using System.Management;

namespace VPScmd
{
    /// <summary>
    /// WMI helpers shared by the commands that work in the root\virtualization namespace.
    /// </summary>
    class Utility
    {
        /// <summary>
        /// Hyper-V resource types, as the ResourceType of the allocation capabilities.
        /// </summary>
        public enum ResourceType : ushort
        {
            EthernetAdapter = 10
        }

        // Return values of a Hyper-V method: a job was started, or the work is done.
        public const UInt32 JOBCREATED = 4096;
        public const UInt32 JOBCOMPLETED = 0;

        /// <summary>
        /// Returns the first instance of the service class in the scope, or null when there is none.
        /// </summary>
        public static ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            return GetFirst(scope, "select * from " + serviceName);
        }

        /// <summary>
        /// Returns the Msvm_ComputerSystem whose ElementName is vmName, or null when there is none.
        /// </summary>
        public static ManagementObject GetTargetComputer(string vmName, ManagementScope scope)
        {
            return GetFirst(scope, string.Format("select * from Msvm_ComputerSystem where ElementName = '{0}'", EscapeWql(vmName)));
        }

        /// <summary>
        /// Escapes backslashes and single quotes for a WQL string literal.
        /// </summary>
        public static string EscapeWql(string value)
        {
            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// The first object that the query finds, or null.
        /// </summary>
        public static ManagementObject GetFirst(ManagementScope scope, string query)
        {
            return First(new ManagementObjectSearcher(scope, new ObjectQuery(query)).Get());
        }

        /// <summary>
        /// The first object of the collection, or null when it is empty.
        /// </summary>
        public static ManagementObject First(ManagementObjectCollection collection)
        {
            foreach (ManagementObject found in collection)
            {
                return found;
            }
            return null;
        }

        /// <summary>
        /// Waits while the job of outParams is in state 3 or 4. True when it ends in state 7; else
        /// prints the job's error code and description and returns false.
        /// </summary>
        public static bool JobCompleted(ManagementBaseObject outParams, ManagementScope scope)
        {
            ManagementObject job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null);
            job.Get();
            while ((ushort)job["JobState"] == 3 || (ushort)job["JobState"] == 4)
            {
                Console.WriteLine("Job处理中... {0}% 完成.", job["PercentComplete"]);
                System.Threading.Thread.Sleep(1000);
                job.Get();
            }
            if ((ushort)job["JobState"] != 7)
            {
                Console.WriteLine("Job出错代码:{0}", job["ErrorCode"]);
                Console.WriteLine("Job错误说明: {0}", job["ErrorDescription"]);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the default settings (ValueRole 0) that the allocation capabilities of this type
        /// and subtype define, or null when there are none.
        /// </summary>
        public static ManagementObject GetResourceAllocationsettingDataDefault(ManagementScope scope, ushort resourceType, string resourceSubType, string otherResourceType)
        {
            string query = string.Format("select * from Msvm_AllocationCapabilities where ResourceType = {0} and ResourceSubType = '{1}'", resourceType, resourceSubType);
            if (otherResourceType != null)
            {
                query += string.Format(" and OtherResourceType = '{0}'", otherResourceType);
            }
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            foreach (ManagementObject capabilities in searcher.Get())
            {
                foreach (ManagementObject setting in capabilities.GetRelationships("Msvm_SettingsDefineCapabilities"))
                {
                    if (Convert.ToInt16(setting["ValueRole"]) == 0)
                    {
                        return new ManagementObject(setting["PartComponent"].ToString());
                    }
                }
            }
            return null;
        }
    }
}
