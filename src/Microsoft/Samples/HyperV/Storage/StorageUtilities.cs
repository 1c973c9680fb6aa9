using System.Management;
using Microsoft.Samples.HyperV.Common;

namespace Microsoft.Samples.HyperV.Storage
{
    /// <summary>
    /// A collection of methods that process WMI storage objects.
    /// </summary>
    internal static class StorageUtilities
    {
        /// <summary>
        /// Gets a ManagementObject for Image Management Service
        /// </summary>
        /// <param name="scope">WMI ManagementScope</param>
        /// <returns>A ManagementObject representing the Image Management Service</returns>
        internal static ManagementObject GetImageManagementService(ManagementScope scope)
        {
            // Returns the first instance of the image management service in the given scope; the
            // class object is disposed once that instance has been taken.
            ManagementObject retObj;
            using (ManagementClass imageManagementServiceClass = new ManagementClass("Msvm_ImageManagementService"))
            {
                imageManagementServiceClass.Scope = scope;
                retObj = WmiUtilities.GetFirstObjectFromCollection(imageManagementServiceClass.GetInstances());
            }
            return retObj;
        }
    }
}
