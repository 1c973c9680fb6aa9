/*
 * Saves an 80×60 thumbnail of a VM's screen as a .bmp named after the VM. It gets the VM's
 * settings from GetSummaryInformationClass, asks the virtual system management service for the
 * image, and expands each two-byte RGB565 pixel into a 24-bit bitmap pixel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Management;

namespace VPScmd
{
    /// <summary>
    /// Saves a thumbnail of a VM's screen as a bitmap in the VPS log folder.
    /// </summary>
    class GetVirtualSystemThumbnailImageClass
    {
        const int Width = 80;
        const int Height = 60;

        public void GetVirtualSystemThumbnailImage(string vmName)
        {
            ManagementScope scope = new ManagementScope("root\\virtualization", null);
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            GetSummaryInformationClass summary = new GetSummaryInformationClass();
            // Close only disposes the helper's own service object, so the settings object returned
            // here stays valid for the call below.
            ManagementObject settings = summary.GetVirtualSystemSetting(vmName);
            summary.Close();

            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("GetVirtualSystemThumbnailImage");
            inParams["TargetSystem"] = settings.Path.Path;
            // These sizes must match the loops below, which read Width × Height × 2 = 9600 bytes
            // from ImageData.
            inParams["WidthPixels"] = Width;
            inParams["HeightPixels"] = Height;
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("GetVirtualSystemThumbnailImage", inParams, null);
            // Only an immediate return of 0 is handled. A job return (4096) is printed as a
            // failure.
            if ((UInt32)outParams["ReturnValue"] == Utility.JOBCOMPLETED)
            {
                byte[] imageData = (byte[])outParams["ImageData"];
                // The Replace collapses a doubled backslash, for example when windir ends with
                // one. The folder must already exist, or the FileStream throws
                // DirectoryNotFoundException.
                string imageFile = (Environment.GetEnvironmentVariable("windir") + "\\bravivel.com\\freehost\\log\\" + vmName + ".bmp").Replace("\\\\", "\\");
                // ImageData is RGB565, two bytes a pixel, little-endian; each pixel is converted
                // because libgdiplus cannot lock the bits of a 16bpp RGB565 bitmap.
                using (Bitmap image = new Bitmap(Width, Height, PixelFormat.Format24bppRgb))
                {
                    for (int y = 0; y < Height; y++)
                    {
                        for (int x = 0; x < Width; x++)
                        {
                            // The byte offset is (y × 80 + x) × 2. For pixel (1, 2) that is (160 +
                            // 1) × 2 = 322.
                            int pixel = BitConverter.ToUInt16(imageData, (y * Width + x) * 2);
                            // The top 5 bits are red, the middle 6 are green and the low 5 are
                            // blue, each scaled to 0–255. For example, 0xF800 gives red 31 × 255 /
                            // 31 = 255, with green and blue 0.
                            image.SetPixel(x, y, Color.FromArgb((pixel >> 11) * 255 / 31, ((pixel >> 5) & 0x3F) * 255 / 63, (pixel & 0x1F) * 255 / 31));
                        }
                    }
                    using (FileStream file = new FileStream(imageFile, FileMode.Create))
                    {
                        image.Save(file, ImageFormat.Bmp);
                    }
                }
                Console.WriteLine("VPS截图已保存:" + imageFile);
            }
            else
            {
                Console.WriteLine("获取VPS截图失败 {0}", outParams["ReturnValue"]);
            }
            inParams.Dispose();
            outParams.Dispose();
            virtualSystemService.Dispose();
        }
    }
}
