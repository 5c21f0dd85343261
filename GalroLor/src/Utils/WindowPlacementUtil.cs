using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Xml;
using System.Xml.Serialization;

namespace GalroLor.Utils
{
    /// <summary>
    /// Field order and types mirror the Win32 layout read by Get/SetWindowPlacement; reordering
    /// them breaks marshalling.
    /// </summary>
    [Serializable]
    public struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }

    /// <summary>
    /// The Win32 POINT of WINDOWPLACEMENT.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The Win32 RECT of WINDOWPLACEMENT.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Helps persisting the size and state of a window across application runs.
    /// </summary>
    public static class WindowPlacementUtil
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// Restores a <see cref="Window"/> position and size using <see cref="GetPlacement"/>.
        /// </summary>
        /// <param name="windowHandle">The window.</param>
        /// <param name="placementXml">The placement.</param>
        public static void SetPlacement(IntPtr windowHandle, string placementXml)
        {
            // Null or empty XML means nothing was saved yet, and the window keeps its default
            // placement.
            if (string.IsNullOrEmpty(placementXml))
            {
                return;
            }

            byte[] xmlBytes = encoding.GetBytes(placementXml);

            try
            {
                WINDOWPLACEMENT placement;
                using (var memoryStream = new MemoryStream(xmlBytes))
                {
                    // Malformed XML makes Deserialize throw InvalidOperationException, which the
                    // catch below swallows and leaves the window unchanged.
                    placement = (WINDOWPLACEMENT)serializer.Deserialize(memoryStream);
                }

                // The Win32 call expects length to hold the struct size, so it is set here rather
                // than trusted from the stored XML.
                placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement.flags = 0;
                // A window saved while minimized is restored in the normal state, so it never
                // reopens hidden in the taskbar.
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
                SetWindowPlacement(windowHandle, ref placement);
            }
            catch (InvalidOperationException)
            {
                // Parsing placement XML failed. Fail silently.
            }
        }

        /// <summary>
        /// Stores a <see cref="Window"/> placement (position and size) in XML.
        /// </summary>
        /// <param name="windowHandle">The window.</param>
        /// <returns>A XML string representing the window placement.</returns>
        public static string GetPlacement(IntPtr windowHandle)
        {
            WINDOWPLACEMENT placement;
            placement = new WINDOWPLACEMENT();
            GetWindowPlacement(windowHandle, out placement);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The text is written as UTF-8 here and read back with the same UTF-8 encoding in
                // SetPlacement, so both sides must match.
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8))
                {
                    serializer.Serialize(xmlTextWriter, placement);
                    // The bytes are taken before the writer is disposed; the returned string holds
                    // everything the serializer wrote.
                    byte[] xmlBytes = memoryStream.ToArray();
                    return encoding.GetString(xmlBytes);
                }
            }
        }
        /// <summary>
        /// Restores a <see cref="Window"/> position and size using <see cref="GetPlacement"/>.
        /// </summary>
        /// <param name="window">The window.</param>
        /// <param name="placementXml">The placement.</param>
        public static void SetPlacement(this Window window, string placementXml)
        {
            // The handle is zero until the window has a native handle, so call this once the
            // window is initialized.
            SetPlacement(new WindowInteropHelper(window).Handle, placementXml);
        }
        /// <summary>
        /// Stores a <see cref="Window"/> placement (position and size) in XML.
        /// </summary>
        /// <param name="window">The window.</param>
        /// <returns>A XML string representing the window placement.</returns>
        public static string GetPlacement(this Window window)
        {
            return GetPlacement(new WindowInteropHelper(window).Handle);
        }

        private static Encoding encoding = new UTF8Encoding();
        private static XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
    }
}
