using System;
using System.Management;

namespace Microsoft.Samples.HyperV.Common
{
    /// <summary>
    /// Checks and unpacks the results of WMI calls.
    /// </summary>
    internal static class WmiUtilities
    {
        /// <summary>
        /// Passes a return value of 0, waits for the job of 4096 and throws when it failed, and
        /// throws on any other return value.
        /// </summary>
        internal static void ValidateOutput(ManagementBaseObject outputParameters, ManagementScope scope)
        {
            UInt32 returnValue = (UInt32)outputParameters["ReturnValue"];
            if (returnValue == 4096)
            {
                using (ManagementObject job = new ManagementObject(scope, new ManagementPath((string)outputParameters["Job"]), null))
                {
                    job.Get();
                    while ((ushort)job["JobState"] == 3 || (ushort)job["JobState"] == 4)
                    {
                        System.Threading.Thread.Sleep(1000);
                        job.Get();
                    }
                    if ((ushort)job["JobState"] != 7)
                    {
                        throw new InvalidOperationException(string.Format("Job failed, ErrorCode {0}: {1}", job["ErrorCode"], job["ErrorDescription"]));
                    }
                }
            }
            else if (returnValue != 0)
            {
                throw new InvalidOperationException("WMI method failed, ReturnValue " + returnValue);
            }
        }

        /// <summary>
        /// Returns the first object of the collection, and throws when it is empty.
        /// </summary>
        internal static ManagementObject GetFirstObjectFromCollection(ManagementObjectCollection collection)
        {
            foreach (ManagementObject first in collection)
            {
                return first;
            }
            throw new ArgumentException("The collection contains no objects", "collection");
        }
    }
}
