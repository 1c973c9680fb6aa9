/*
 * Prints details of a virtual hard disk file. GetVirtualHardDiskInfo calls the image management
 * service's method of that name for the given path. On success it passes the returned CIM-XML
 * instance to DisplayVHDProperties, which loads it into an XmlDocument and prints six properties
 * by XPath lookup. A nonzero return code or a null result is printed, while malformed XML or a
 * missing property other than ParentPath throws.
 */
using System;
using System.Management;
using System.Xml;

namespace VPScmd
{
    class ShowVHD
    {
        public void DisplayPropertyValue(string propertyName, XmlDocument doc)
        {
            // Selects the text of the VALUE element under the PROPERTY whose NAME attribute equals
            // propertyName, e.g. //PROPERTY[@NAME = 'Type']/VALUE/child::text().
            string xpath = string.Format(
                "//PROPERTY[@NAME = '{0}']/VALUE/child::text()", propertyName);

            XmlNode valueNode = doc.SelectSingleNode(xpath);
            if (valueNode == null)
            {
                // ParentPath is allowed to be absent, in which case nothing is printed; any other
                // missing property throws.
                if (propertyName != "ParentPath")
                {
                    throw new Exception(
                        "GetVirtualHardDiskInfo returned an invalid CIM_XML instance");
                }
            }
            else
            {
                Console.WriteLine("{0}:{1}", propertyName, valueNode.Value);
            }
        }
        public void DisplayVHDProperties(string diskInfo)
        {
            XmlDocument doc = new XmlDocument();

            // Load the XmlDocument's data with the GetVirtualHardDiskInfo CIM-XML instance.
            doc.LoadXml(diskInfo);

            DisplayPropertyValue("FileSize", doc);
            DisplayPropertyValue("MaxInternalSize", doc);
            DisplayPropertyValue("Type", doc);
            DisplayPropertyValue("InUse", doc);
            DisplayPropertyValue("InSavedState", doc);
            DisplayPropertyValue("ParentPath", doc);
        }
        public void GetVirtualHardDiskInfo(string path)
        {
            ManagementScope scope = new ManagementScope("root\\virtualization", null);

            // Acquire the Image Management Service
            ManagementObject imageManagementService = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");

            ManagementBaseObject inParams = imageManagementService.GetMethodParameters("GetVirtualHardDiskInfo");
            inParams["Path"] = path;

            ManagementBaseObject outParams = imageManagementService.InvokeMethod("GetVirtualHardDiskInfo", inParams, null);

            if (outParams != null)
            {
                // Only ERROR_SUCCESS (0) leads to the Info string being parsed; any other code is
                // printed with its value.
                if ((uint)outParams["ReturnValue"] == Constants.ERROR_SUCCESS)
                {
                    String diskInfo = (String)outParams["Info"];
                    DisplayVHDProperties(diskInfo);
                }
                else
                {
                    Console.WriteLine("GetVirtualHardDiskInfo failed. ReturnValue:{0}", outParams["ReturnValue"]);
                }
            }
            else
            {
                Console.WriteLine("WMI failed");
            }

            // Runs after both branches, so the parameter objects and the service object are
            // disposed whatever the outcome, unless an exception escapes first.
            inParams.Dispose();
            if (outParams != null)
            {
                outParams.Dispose();
            }
            imageManagementService.Dispose();
        }

       
    }
}
