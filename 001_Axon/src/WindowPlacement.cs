/*
 * Saves and restores a window's position, size and show state as an XML string, using the Win32
 * GetWindowPlacement and SetWindowPlacement functions and one shared XmlSerializer for
 * WINDOWPLACEMENT. GetPlacement produces the string; SetPlacement applies such a string and
 * ignores empty or unreadable input. The Window extension methods go through WindowInteropHelper,
 * whose Handle is IntPtr.Zero until the window's source exists.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Xml;
using System.Xml.Serialization;

namespace Axon
{
    public static class WindowPlacement
    {
        private static Encoding encoding = new UTF8Encoding();

        /// <summary>
        /// Built once and reused, because constructing an XmlSerializer is costly.
        /// </summary>
        private static XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

        /// <summary>
        /// Win32 show-state values used to stop a window from being restored minimized.
        /// </summary>
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;

        [DllImport("user32.dll", EntryPoint = "SetWindowPlacement")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        public static void SetPlacement(IntPtr windowHandle, string placementXml)
        {
            if (string.IsNullOrEmpty(placementXml))
            {
                // Nothing has been saved yet, so the window keeps its current placement.
                return;
            }
        
            WINDOWPLACEMENT placement;
            byte[] xmlBytes = encoding.GetBytes(placementXml);

            try
            {
                using (MemoryStream memoryStream = new MemoryStream(xmlBytes))
                {
                    placement = (WINDOWPLACEMENT)serializer.Deserialize(memoryStream);
                }

                // Win32 requires length to hold the structure size, so it is set here instead of
                // being trusted from the XML.
                placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement.flags = 0;
                // A window saved while minimized comes back normal: for example, showCmd 2 becomes
                // 1, and every other value is kept.
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
                // The bool result is not checked, so a failed call leaves the window where it was.
                SetWindowPlacement(windowHandle, ref placement);
            }
            catch (InvalidOperationException)
            {
                // Parsing placement XML failed. Fail silently.
            
            }
        }

        public static string GetPlacement(IntPtr windowHandle)
        {
            WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
            GetWindowPlacement(windowHandle, out placement);

            // The XML is produced with the Encoding.UTF8 writer and turned back into a string with
            // the shared UTF8Encoding, the same one SetPlacement uses to turn it into bytes.
            using (MemoryStream memoryStream = new MemoryStream())
			{
            using(XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8))
            {
                serializer.Serialize(xmlTextWriter, placement);
                byte[] xmlBytes = memoryStream.ToArray();

	            return encoding.GetString(xmlBytes);
            }
            }
        }

        public static void SetPlacement(this Window window, string placementXml)
        {
            // Handle is IntPtr.Zero before the window's source is created, so call this once the
            // window has a handle.
            SetPlacement(new WindowInteropHelper(window).Handle, placementXml);
        }

        public static string GetPlacement(this Window window)
        {
            return GetPlacement(new WindowInteropHelper(window).Handle);
        }
    }
}
