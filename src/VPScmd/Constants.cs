using System;

namespace VPScmd
{
    class Constants
    {
        internal const String DefineVirtualSystem = "DefineVirtualSystem";
        internal const String ModifyVirtualSystem = "ModifyVirtualSystem";

        // These are error codes from WMI indicating the outcome of an asynchronous job.
        internal const UInt32 ERROR_SUCCESS = 0;
        internal const UInt32 ERROR_INV_ARGUMENTS = 87;

        /// <summary>
        /// WMI class queried for device settings, such as the IDE controller and the DVD drive.
        /// </summary>
        internal const String RASD_CLASS = "MsVM_ResourceAllocationSettingData";
    }
}
