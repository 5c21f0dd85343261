/*
 * Declares P/Invoke entry points for three native camera libraries (libflipro.dll, libflieng.dll
 * and libfli.dll) and adds managed wrappers that move camera configuration structures across the
 * native boundary. The CSFENGCam_* wrappers walk native MFENG_* arrays with Marshal.PtrToStructure
 * to fill CSFENG_* managed copies. Going the other way, they fill new CoTaskMem blocks with
 * Marshal.StructureToPtr. Two static fields, CameraCapabilities and CapabilitiesValid, are shared
 * by every call. The DAC image tables are sized by CameraCapabilities.LowGain, so a capabilities
 * query must succeed before DAC data is marshaled. Native results are Int32 status codes, and the
 * wrappers treat any value of zero or more as success.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using static DrataNo.FliPro;

namespace DrataNo
{
    /// <summary>
    /// Static, so both cached capability fields are shared by the whole process rather than kept
    /// per camera handle; calls for two cameras read and overwrite the same cache.
    /// </summary>
    static class NativeMethods
    {
        #region Constants

        /// <summary>
        /// Column count of every DAC image table. It is also the number of records
        /// MarshalDACImagesToUnmanaged emits for each row it writes. Channel indices decoded from
        /// native records are masked to four bits (0 to 15), so records must carry channels below
        /// this value or the table write throws.
        /// </summary>
        private const int NUMBER_OF_DAC_CHANNELS = 4;

        #endregion

        #region Camera Properties

        /// <summary>
        /// Cached sensor capabilities. Its LowGain field sets how many rows the DAC image tables
        /// have in both marshaling directions. GetCapabilities and CSFENGCam_GetConfig write it,
        /// and it is not keyed by handle, so a query for one camera replaces the values for
        /// another. Before any query it holds the struct's default, with LowGain 0.
        /// </summary>
        private static CAMERACAP CameraCapabilities;

        #endregion

        #region FliPro.dll Methods
        /// <summary>
        /// Fills a caller-created StringBuilder with UTF-16 text; the Out attribute makes the
        /// marshaler copy the native characters back after the call. uiLength is passed through
        /// unchanged, so the caller gives it the buffer capacity it chose. Like every Int32 return
        /// in this class, the result is a status code.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCam_GetAPIVersion")]
        internal static extern Int32 FPROCam_GetAPIVersion([MarshalAs(UnmanagedType.LPWStr), Out()] StringBuilder version, UInt32 uiLength);

        /// <summary>
        /// Reads uiLength bytes starting at uiOffset into pData, and Out copies the native writes
        /// back into the managed array. pData should therefore be allocated with at least uiLength
        /// bytes before the call.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPRONV_ReadNVStorage")]
        internal static extern Int32 FPRONV_ReadNVStorage(Int32 iHandle, UInt32 uiOffset, [Out()] Byte[] pData, UInt32 uiLength);

        /// <summary>
        /// Write counterpart with the same offset and length convention; pData and uiLength must
        /// agree, because only uiLength tells the library how much of the array to use.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPRONV_WriteNVStorage")]
        internal static extern Int32 FPRONV_WriteNVStorage(Int32 iHandle, UInt32 uiOffset, Byte[] pData, UInt32 uiLength);

        /// <summary>
        /// The FPRODEVICEINFO array is marked Out so entries written by the library reach the
        /// managed array. NumDevices is by reference, so one variable carries a count into the call
        /// and can be updated on return.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCam_GetCameraList")]
        internal static extern Int32 FPROCam_GetCameraList([Out()] FPRODEVICEINFO[] DeviceInfo, ref UInt32 NumDevices);

        /// <summary>
        /// DevInfo is passed by reference to one FPRODEVICEINFO entry of the kind
        /// FPROCam_GetCameraList fills. The handle comes back through the out parameter and is the
        /// Int32 that every later libflipro call in this class takes first.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCam_Open")]
        internal static extern Int32 FPROCam_Open(ref FPRODEVICEINFO DevInfo, out Int32 iHandle);

        /// <summary>
        /// Takes only the handle from FPROCam_Open; after a successful close that value no longer
        /// names an open camera for the calls below.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCam_Close")]
        internal static extern Int32 FPROCam_Close(Int32 iHandle);

        /// <summary>
        /// FPRODEVICEVERSIONS is filled through an out parameter, so its managed layout must match
        /// the native structure field for field or later fields read the wrong bytes.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCam_GetDeviceVersion")]
        internal static extern Int32 FPROCam_GetDeviceVersion(Int32 iHandle, out FPRODEVICEVERSIONS Version);

        /// <summary>
        /// The capture calls in this group (abort, end, start, stop, thumbnail) take only the
        /// handle, apart from the frame count passed to FPROFrame_CaptureStart.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_CaptureAbort")]
        internal static extern Int32 FPROFrame_CaptureAbort(Int32 iHandle);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_CaptureEnd")]
        internal static extern Int32 FPROFrame_CaptureEnd(Int32 iHandle);

        /// <summary>
        /// uiFrameCount is passed through unchanged as an unsigned 32-bit count; no range check
        /// happens on the managed side.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_CaptureStart")]
        internal static extern Int32 FPROFrame_CaptureStart(Int32 iHandle, UInt32 uiFrameCount);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_CaptureStop")]
        internal static extern Int32 FPROFrame_CaptureStop(Int32 iHandle);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_CaptureThumbnail")]
        internal static extern Int32 FPROFrame_CaptureThumbnail(Int32 iHandle);

        /// <summary>
        /// Flags marked UnmanagedType.U1 cross as a single byte. Adding Out to an out parameter
        /// only restates the direction the out keyword already sets.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetImageDataEnable")]
        internal static extern Int32 FPROFrame_GetImageDataEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out] out bool bEnable);

        /// <summary>
        /// The setter uses the same one-byte form as its getter, so a value read can be written
        /// back without conversion.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetImageDataEnable")]
        internal static extern Int32 FPROFrame_SetImageDataEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        /// <summary>
        /// Returns two values in one call: a one-byte enable flag and the TESTIMAGEMODE value
        /// marshaled as a four-byte integer (I4). FPROFrame_SetTestImageEnable takes the same pair
        /// in the same forms.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetTestImageEnable")]
        internal static extern Int32 FPROFrame_GetTestImageEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out] out bool bEnable, [MarshalAs(UnmanagedType.I4), Out] out TESTIMAGEMODE eFormat);

        /// <summary>
        /// No MarshalAs here, so the bool uses the default P/Invoke mapping, a four-byte Win32
        /// BOOL, unlike the one-byte flags in most neighbouring declarations.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetDummyPixelEnable")]
        internal static extern Int32 FPROFrame_GetDummyPixelEnable(Int32 iHandle, out bool Enable);

        /// <summary>
        /// Despite the Enable suffix, the output is a row count (Int32 pNumRows), not a flag.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetDummyRowPostFrameEnable")]
        internal static extern Int32 FPROFrame_GetDummyRowPostFrameEnable(Int32 iHandle, out Int32 pNumRows);

        /// <summary>
        /// Same shape as the post-frame getter: a signed row count comes back through the out
        /// parameter.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetDummyRowPreFrameEnable")]
        internal static extern Int32 FPROFrame_GetDummyRowPreFrameEnable(Int32 iHandle, out Int32 pNumRows);

        /// <summary>
        /// The frame type enum crosses as a four-byte integer (I4), the same form
        /// FPROFrame_SetFrameType uses for writing.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetFrameType")]
        internal static extern Int32 FPROFrame_GetFrameType(Int32 iHandle, [MarshalAs(UnmanagedType.I4), Out] out FPRO_FRAME_TYPE pType);

        /// <summary>
        /// Depth and LSB come back as two separate UInt32 values; FPROFrame_SetPixelConfig takes
        /// the same pair in the same order.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetPixelConfig")]
        internal static extern Int32 FPROFrame_GetPixelConfig(Int32 iHandle, out UInt32 PixelDepth, out UInt32 PixelLSB);

        /// <summary>
        /// Writes into a caller-provided unmanaged buffer. Size is by reference, so one variable
        /// carries the buffer size in and can carry an updated value back. uiTimeoutMS is passed
        /// through unchanged.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetVideoFrame")]
        internal static extern Int32 FPROFrame_GetVideoFrame(Int32 iHandle, IntPtr pFrameData, ref UInt32 Size, UInt32 uiTimeoutMS);

        /// <summary>
        /// Same buffer-and-size convention as FPROFrame_GetVideoFrame, but this entry point has no
        /// timeout argument.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetVideoFrameExt")]
        internal static extern Int32 FPROFrame_GetVideoFrameExt(Int32 iHandle, IntPtr pFrameData, ref UInt32 Size);

        /// <summary>
        /// Second overload bound to the FPROFrame_GetVideoFrame entry point. It takes a managed
        /// Byte[] instead of an IntPtr and appends a one-byte Trigger argument that defaults to
        /// false. C# overload resolution picks this form whenever a Byte[] is passed.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetVideoFrame")]
        internal static extern Int32 FPROFrame_GetVideoFrame(Int32 iHandle, Byte[] FrameData, ref UInt32 Size, UInt32 uiTimeoutMS, [MarshalAs(UnmanagedType.I1)] bool Trigger = false);

        /// <summary>
        /// This flag is marshaled as I1, a one-byte signed value; like the U1 flags, zero reads as
        /// false and any other value as true.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_IsAvailable")]
        internal static extern Int32 FPROFrame_IsAvailable(Int32 iHandle, [MarshalAs(UnmanagedType.I1), Out()] out bool bAvailable);

        /// <summary>
        /// The enable flag has no MarshalAs, so it crosses as a four-byte BOOL, matching
        /// FPROFrame_GetDummyPixelEnable.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetDummyPixelEnable")]
        internal static extern Int32 FPROFrame_SetDummyPixelEnable(Int32 iHandle, bool bEnable);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetFrameType")]
        internal static extern Int32 FPROFrame_SetFrameType(Int32 iHandle, [MarshalAs(UnmanagedType.I4)] FPRO_FRAME_TYPE eType);

        /// <summary>
        /// The row count is unsigned, so a negative int cast in unchecked code wraps to a large
        /// value before it crosses.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetReferenceRowPostFrameCount")]
        internal static extern Int32 FPROFrame_SetReferenceRowPostFrameCount(Int32 iHandle, UInt32 uiNumRows);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetReferenceRowPreFrameCount")]
        internal static extern Int32 FPROFrame_SetReferenceRowPreFrameCount(Int32 iHandle, UInt32 uiNumRows);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetTestImageEnable")]
        internal static extern Int32 FPROFrame_SetTestImageEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable, [MarshalAs(UnmanagedType.I4)] TESTIMAGEMODE eFormat);

        /// <summary>
        /// Start and end rows are passed exactly as given; nothing on the managed side checks their
        /// order or range.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetTrackingArea")]
        internal static extern Int32 FPROFrame_SetTrackingArea(Int32 iHandle, UInt32 uiStartRow, UInt32 uiEndRow);

        /// <summary>
        /// Takes a count of tracking frames (uiNumTrackingFrames) rather than a flag, despite the
        /// Enable suffix.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetTrackingAreaEnable")]
        internal static extern Int32 FPROFrame_SetTrackingAreaEnable(Int32 iHandle, UInt32 uiNumTrackingFrames);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetPixelConfig")]
        internal static extern Int32 FPROFrame_SetPixelConfig(Int32 iHandle, UInt32 uiPixelDepth, UInt32 uiPixelLSB);

        /// <summary>
        /// Column and row offsets plus width and height are all unsigned. A negative value computed
        /// elsewhere and cast in unchecked code wraps to a very large number.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetImageArea")]
        internal static extern Int32 FPROFrame_SetImageArea(Int32 iHandle, UInt32 uiColOffset, UInt32 uiRowOffset, UInt32 uiWidth, UInt32 uiHeight);

        /// <summary>
        /// The base temperature comes back as Int32 here, while FPROCtrl_GetTemperatures below
        /// returns doubles.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetBaseTemperature")]
        internal static extern Int32 FPROCtrl_GetBaseTemperature(Int32 iHandle, out Int32 Temp);

        /// <summary>
        /// Exposure and delay are signed 64-bit values. Immediate has no MarshalAs, so it uses the
        /// four-byte BOOL mapping, the same form FPROCtrl_SetExposure sends.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetExposure")]
        internal static extern Int32 FPROCtrl_GetExposure(Int32 iHandle, out Int64 ExposureTime, out Int64 DelayTime, out bool Immediate);

        /// <summary>
        /// Two outputs: a one-byte enable flag and the trigger mode as a four-byte enum (I4).
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetExternalTriggerEnable")]
        internal static extern Int32 FPROCtrl_GetExternalTriggerEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out] out bool bEnable, [MarshalAs(UnmanagedType.I4), Out] out FliTriggerMode eTrigType);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetFanEnable")]
        internal static extern Int32 FPROCtrl_GetFanEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out()] out bool bOn);

        /// <summary>
        /// The interval is a signed 64-bit value, the same width FPROCtrl_SetFrameInterval takes,
        /// so a read value can be written back unchanged.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetFrameInterval")]
        internal static extern Int32 FPROCtrl_GetFrameInterval(Int32 iHandle, out Int64 FrameInterval);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetGPSState")]
        internal static extern Int32 FPROCtrl_GetGPSState(Int32 iHandle, [MarshalAs(UnmanagedType.I4), Out()] out FliGPSState eGPSState);

        /// <summary>
        /// The percentage comes back as UInt32. FPROCtrl_SetHeaterConfig sends it as a byte and
        /// FPROCtrl_SetHeaterPower as Int32, so callers convert to each width.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetHeaterConfig")]
        internal static extern Int32 FPROCtrl_GetHeaterConfig(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out()] out bool bOn, out UInt32 uiPwrPercentage);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetHeaterPower")]
        internal static extern Int32 FPROCtrl_GetHeaterPower(Int32 iHandle, out UInt32 uiPwrPercentage);

        /// <summary>
        /// Delays are read as UInt32, but FPROCtrl_SetIlluminationDelay sends UInt16 values, so
        /// only 0 to 65535 can be written back.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetIlluminationDelay")]
        internal static extern Int32 FPROCtrl_GetIlluminationDelay(Int32 iHandle, out UInt32 uiOnDelay, out UInt32 uiOffDelay);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetIlluminationOn")]
        internal static extern Int32 FPROCtrl_GetIlluminationOn(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out()] out bool bOn);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetLED")]
        internal static extern Int32 FPROCtrl_GetLED(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out()] out bool pOn);

        /// <summary>
        /// The duration is returned as signed Int32; FPROCtrl_SetLEDDuration takes UInt32.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetLEDDuration")]
        internal static extern Int32 FPROCtrl_GetLEDDuration(Int32 iHandle, out Int32 pDurationUsec);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetSensorTemperature")]
        internal static extern Int32 FPROCtrl_GetSensorTemperature(Int32 iHandle, out Int32 Temp);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetSensorTemperatureReadEnable")]
        internal static extern Int32 FPROCtrl_GetSensorTemperatureReadEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out()] out bool bEnable);

        /// <summary>
        /// Marshaled as one byte without the Out attribute; for an out parameter the direction is
        /// already set by the keyword.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetShutterOpen")]
        internal static extern Int32 FPROCtrl_GetShutterOpen(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] out bool pOpen);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetShutterOverride")]
        internal static extern Int32 FPROCtrl_GetShutterOverride(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] out bool pOverride);

        /// <summary>
        /// All three temperatures are passed by reference rather than out, so C# requires the
        /// caller to assign each double before the call.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetTemperatures")]
        internal static extern Int32 FPROCtrl_GetTemperatures(Int32 iHandle, ref double pAmbientTemp, ref double pBaseTemp, ref double pCoolerTemp);

        /// <summary>
        /// By reference as well: pDutyCycle must be assigned before the call, and the library can
        /// replace it.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetCoolerDutyCycle")]
        internal static extern Int32 FPROCtrl_GetCoolerDutyCycle(Int32 iHandle, ref Int32 pDutyCycle);

        /// <summary>
        /// Read as UInt32, but FPROCtrl_SetShutterFullPowerTime sends a byte, so only 0 to 255 can
        /// be written back.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetShutterFullPowerTime")]
        internal static extern Int32 FPROCtrl_GetShutterFullPowerTime(Int32 iHandle, out UInt32 uiTime);

        /// <summary>
        /// Read by reference here, while FPROCtrl_SetTemperatureSetPoint sends the double by value.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetTemperatureSetPoint")]
        internal static extern Int32 FPROCtrl_GetTemperatureSetPoint(Int32 iHandle, ref double SetPoint);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetExposure")]
        internal static extern Int32 FPROCtrl_SetExposure(Int32 iHandle, Int64 uiExposureTime, Int64 uiDelayTime, bool bImmediate);

        /// <summary>
        /// pTrigInfo is by reference, so the FPROEXTTRIGINFO structure is marshaled in place and
        /// can be read or updated by the library during the call.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetExternalTriggerEnable")]
        internal static extern Int32 FPROCtrl_SetExternalTriggerEnable(Int32 iHandle, UInt32 uiFrameCount, ref FPROEXTTRIGINFO pTrigInfo);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetFanEnable")]
        internal static extern Int32 FPROCtrl_SetFanEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetFrameInterval")]
        internal static extern Int32 FPROCtrl_SetFrameInterval(Int32 iHandle, Int64 FrameInterval);

        /// <summary>
        /// The on flag crosses as one byte and the percentage as a byte, so only 0 to 255 can be
        /// sent.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetHeaterConfig")]
        internal static extern Int32 FPROCtrl_SetHeaterConfig(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn, byte uiPwrPercentage);

        /// <summary>
        /// This setter takes the percentage as a signed Int32, unlike the byte in
        /// FPROCtrl_SetHeaterConfig.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetHeaterPower")]
        internal static extern Int32 FPROCtrl_SetHeaterPower(Int32 iHandle, Int32 uiPwrPercentage);

        /// <summary>
        /// Both delays are two-byte unsigned values (U2); larger numbers must be reduced before the
        /// cast.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetIlluminationDelay")]
        internal static extern Int32 FPROCtrl_SetIlluminationDelay(Int32 iHandle, [MarshalAs(UnmanagedType.U2)] UInt16 uiOnDelay, [MarshalAs(UnmanagedType.U2)] UInt16 uiOffDelay);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetIlluminationOn")]
        internal static extern Int32 FPROCtrl_SetIlluminationOn(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetLED")]
        internal static extern Int32 FPROCtrl_SetLED(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bOn);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetLEDDuration")]
        internal static extern Int32 FPROCtrl_SetLEDDuration(Int32 iHandle, UInt32 uiDuration);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetSensorTemperatureReadEnable")]
        internal static extern Int32 FPROCtrl_SetSensorTemperatureReadEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        /// <summary>
        /// A single byte carries the time, limiting it to 0 to 255.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetShutterFullPowerTime")]
        internal static extern Int32 FPROCtrl_SetShutterFullPowerTime(Int32 iHandle, byte uiTime);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetShutterOpen")]
        internal static extern Int32 FPROCtrl_SetShutterOpen(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bOpen);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetShutterOverride")]
        internal static extern Int32 FPROCtrl_SetShutterOverride(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bOverride);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_SetTemperatureSetPoint")]
        internal static extern Int32 FPROCtrl_SetTemperatureSetPoint(Int32 iHandle, double SetPoint);

        /// <summary>
        /// Order is vertical then horizontal in both this getter and FPROSensor_SetBinning; a
        /// caller that swaps the arguments swaps the axes.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetBinning")]
        internal static extern Int32 FPROSensor_GetBinning(Int32 iHandle, out UInt32 uiVertical, out UInt32 uiHorizontal);

        /// <summary>
        /// The table is written to an unmanaged buffer, and its size in bytes comes back through
        /// pTableSizeBytes.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetBinningTable")]
        internal static extern Int32 FPROSensor_GetBinningTable(Int32 iHandle, IntPtr pBinTable, out Int32 pTableSizeBytes);

        /// <summary>
        /// The plain form takes the channel as the FPROBLACKADJUSTCHAN enum, and the Ex getters
        /// take it as a raw UInt32.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetBlackLevelAdjust")]
        internal static extern Int32 FPROSensor_GetBlackLevelAdjust(Int32 iHandle, FPROBLACKADJUSTCHAN eChan, out UInt32 pAdjustValue);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetBlackLevelAdjustEx")]
        internal static extern Int32 FPROSensor_GetBlackLevelAdjustEx(Int32 iHandle, UInt32 eChan, out UInt32 pAdjustValue);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetBlackSunAdjust")]
        internal static extern Int32 FPROSensor_GetBlackSunAdjust(Int32 iHandle, FPROBLACKADJUSTCHAN eChan, out UInt32 pAdjustValue);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetBlackSunAdjustEx")]
        internal static extern Int32 FPROSensor_GetBlackSunAdjustEx(Int32 iHandle, UInt32 eChan, out UInt32 pAdjustValue);

        /// <summary>
        /// Cap is an out structure; uiCapLength is by reference and carries its size.
        /// CSFENGCam_GetConfig sets it to Marshal.SizeOf of CAMERACAP. GetCapabilities below wraps
        /// this call and also updates the cache.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetCapabilities")]
        internal static extern Int32 FPROSensor_GetCapabilities(Int32 iHandle, out CAMERACAP Cap, ref UInt32 uiCapLength);

        /// <summary>
        /// The gain index is read per GainTable; FPROSensor_SetGainIndex takes the same
        /// table-and-index pair.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetGainIndex")]
        internal static extern Int32 FPROSensor_GetGainIndex(Int32 iHandle, GainTable eTable, out UInt32 uiGainIndex);

        /// <summary>
        /// The caller allocates uiGainValues with uiNumEntries elements, and Out copies the native
        /// entries back. The count is by reference, so it can differ on return.
        /// FPROSensor_GetGainTableEx wraps this call.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetGainTable")]
        internal static extern Int32 FPROSensor_GetGainTable(Int32 iHandle, GainTable eTable, [Out()] MFENG_CFGGAIN[] uiGainValues, ref UInt32 uiNumEntries);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetHDREnable")]
        internal static extern Int32 FPROSensor_GetHDREnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out()] out bool bIsHDR);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetMode")]
        internal static extern Int32 FPROSensor_GetMode(Int32 iHandle, UInt32 uiModeIndex, out SENSEMODE Mode);

        /// <summary>
        /// Returns the number of modes and the current mode index together; FPROSensor_GetMode and
        /// FPROSensor_SetMode each take one index.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetModeCount")]
        internal static extern Int32 FPROSensor_GetModeCount(Int32 iHandle, out UInt32 Count, out UInt32 CurrentMode);

        /// <summary>
        /// Order is horizontal then vertical, each flag one byte; FPROSensor_SetScanDirection uses
        /// the same order and form.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetScanDirection")]
        internal static extern Int32 FPROSensor_GetScanDirection(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] out bool HInverted, [MarshalAs(UnmanagedType.U1)] out bool VInverted);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetTrainingEnable")]
        internal static extern Int32 FPROSensor_GetTrainingEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out()] out bool pEnable);

        /// <summary>
        /// Vertical first, then horizontal, matching FPROSensor_GetBinning.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_SetBinning")]
        internal static extern Int32 FPROSensor_SetBinning(Int32 iHandle, UInt32 uiVertical, UInt32 uiHorizontal);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_SetBlackLevelAdjust")]
        internal static extern Int32 FPROSensor_SetBlackLevelAdjust(Int32 iHandle, FPROBLACKADJUSTCHAN eChan, UInt32 uiAdjustValue);

        /// <summary>
        /// Unlike the other Ex functions, this setter declares the channel as FPROBLACKADJUSTCHAN
        /// rather than UInt32.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_SetBlackLevelAdjustEx")]
        internal static extern Int32 FPROSensor_SetBlackLevelAdjustEx(Int32 iHandle, FPROBLACKADJUSTCHAN eChan, UInt32 uiAdjustValue);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_SetBlackSunAdjust")]
        internal static extern Int32 FPROSensor_SetBlackSunAdjust(Int32 iHandle, FPROBLACKADJUSTCHAN eChan, UInt32 uiAdjustValue);

        /// <summary>
        /// Channel as a raw UInt32, matching FPROSensor_GetBlackSunAdjustEx.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_SetBlackSunAdjustEx")]
        internal static extern Int32 FPROSensor_SetBlackSunAdjustEx(Int32 iHandle, UInt32 eChan, UInt32 uiAdjustValue);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_SetGainIndex")]
        internal static extern Int32 FPROSensor_SetGainIndex(Int32 iHandle, GainTable eTable, UInt32 uiGainIndex);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_SetMode")]
        internal static extern Int32 FPROSensor_SetMode(Int32 iHandle, UInt32 uiModeIndex);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_SetScanDirection")]
        internal static extern Int32 FPROSensor_SetScanDirection(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool pHInverted, [MarshalAs(UnmanagedType.U1)] bool pVInverted);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_SetTrainingEnable")]
        internal static extern Int32 FPROSensor_SetTrainingEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        /// <summary>
        /// Reads one auxiliary pin's direction and state enums; FPROAuxIO_SetPin writes the same
        /// pair for the same pin enum.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROAuxIO_GetPin")]
        internal static extern Int32 FPROAuxIO_GetPin(Int32 iHandle, FPROAUXIO eAuxIO, out FPROAUXIO_DIR pDirection, out FPROAUXIO_STATE pState);

        /// <summary>
        /// Returns the pin's exposure-active type and a one-byte active-high flag; the setter below
        /// takes the same two.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROAuxIO_GetExposureActiveType")]
        internal static extern Int32 FPROAuxIO_GetExposureActiveType(Int32 iHandle, FPROAUXIO eAuxIO, out FPROAUXIO_EXPACTIVETYPE pType, [MarshalAs(UnmanagedType.U1)] out bool pActiveHigh);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROAuxIO_SetPin")]
        internal static extern Int32 FPROAuxIO_SetPin(Int32 iHandle, FPROAUXIO eAuxIO, FPROAUXIO_DIR pDirection, FPROAUXIO_STATE pState);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROAuxIO_SetExposureActiveType")]
        internal static extern Int32 FPROAuxIO_SetExposureActiveType(Int32 iHandle, FPROAUXIO eAuxIO, FPROAUXIO_EXPACTIVETYPE eType, [MarshalAs(UnmanagedType.U1)] bool bActiveHigh);

        /// <summary>
        /// Sends uiTxLength bytes of TxData and has no receive buffer; FPROCmd_SendRecvRaw adds
        /// one.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCmd_SendRaw")]
        internal static extern Int32 FPROCmd_SendRaw(Int32 iHandle, byte[] TxData, UInt32 uiTxLength);

        /// <summary>
        /// RxData is Out, so received bytes are copied into the managed array. uiRxLength is by
        /// reference, carrying the buffer length in and able to carry a different length back.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCmd_SendRecvRaw")]
        internal static extern Int32 FPROCmd_SendRecvRaw(Int32 iHandle, byte[] TxData, UInt32 uiTxLength, [Out()] byte[] RxData, ref UInt32 uiRxLength);

        /// <summary>
        /// The value comes back through an out UInt32; FPROCmd_WriteReg takes a value plus a mask.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCmd_ReadReg")]
        internal static extern Int32 FPROCmd_ReadReg(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] UInt32 uiReg, out UInt32 Value);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCmd_WriteReg")]
        internal static extern Int32 FPROCmd_WriteReg(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] UInt32 uiReg, UInt32 uiValue, UInt32 uiMask);

        /// <summary>
        /// Takes no handle, so it cannot be aimed at one camera; level is marshaled as a four-byte
        /// unsigned value.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPRODebug_EnableLevel")]
        internal static extern Int32 FPRODebug_EnableLevel([MarshalAs(UnmanagedType.U1)] bool bEnable, [MarshalAs(UnmanagedType.U4)] UInt32 level);

        /// <summary>
        /// The only libflipro import with CharSet.Ansi and a void return: the message crosses as a
        /// narrow LPStr string and no status comes back.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FPRODebug_Write")]
        internal static extern void FPRODebug_Write([MarshalAs(UnmanagedType.U4)] UInt32 level, [MarshalAs(UnmanagedType.LPStr)] string message);

        /// <summary>
        /// The merge-enable structure is passed by value, so the library gets a copy and changes to
        /// it are not seen here.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROAlgo_SetHardwareMergeEnables")]
        internal static extern Int32 FPROAlgo_SetHardwareMergeEnables(Int32 iHandle, FPRO_HWMERGEENABLE mrgEnable);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROAlgo_SetHardwareMergeReferenceFrames")]
        internal static extern Int32 FPROAlgo_SetHardwareMergeReferenceFrames(Int32 iHandle, FPRO_REFFRAMES refFrames);

        /// <summary>
        /// Addresses a register on a numbered device; FPROCmd_WriteDeviceReg adds a value and a
        /// mask for the same address.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCmd_ReadDeviceReg")]
        internal static extern Int32 FPROCmd_ReadDeviceReg(Int32 iHandle, UInt32 uiDeviceId, UInt32 uiReg, out UInt32 uiValue);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCmd_WriteDeviceReg")]
        internal static extern Int32 FPROCmd_WriteDeviceReg(Int32 iHandle, UInt32 uiDeviceId, UInt32 uiReg, UInt32 uiValue, UInt32 uiMask);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROCtrl_GetCameraBufferBypass")]
        internal static extern Int32 FPROCtrl_GetCameraBufferBypass(Int32 iHandle, [MarshalAs(UnmanagedType.U1), Out()] out bool bBypass);

        /// <summary>
        /// The frame-acknowledgment calls take only the handle; FPROFAck_SetEnable adds a one-byte
        /// flag.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFAck_FrameAcknowledge")]
        internal static extern Int32 FPROFAck_FrameAcknowledge(Int32 iHandle);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFAck_FrameResend")]
        internal static extern Int32 FPROFAck_FrameResend(Int32 iHandle);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFAck_SetEnable")]
        internal static extern Int32 FPROFAck_SetEnable(Int32 iHandle, [MarshalAs(UnmanagedType.U1)] bool bEnable);

        /// <summary>
        /// Takes only the handle, so any size it produces can only come back through the Int32
        /// return value.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_ComputeFrameSize")]
        internal static extern Int32 FPROFrame_ComputeFrameSize(Int32 iHandle);

        /// <summary>
        /// Takes by reference the same FPROUNPACKEDIMAGES structure type that
        /// FPROFrame_GetVideoFrameUnpacked fills.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_FreeUnpackedBuffers")]
        internal static extern Int32 FPROFrame_FreeUnpackedBuffers(ref FPROUNPACKEDIMAGES pUPBuffers);

        /// <summary>
        /// The format enum crosses as four bytes (I4) together with the LSB;
        /// FPROFrame_GetPixelFormat returns the same pair.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_SetPixelFormat")]
        internal static extern Int32 FPROFrame_SetPixelFormat(Int32 iHandle, [MarshalAs(UnmanagedType.I4)] FPRO_PIXEL_FORMAT eFormat, UInt32 uiPixelLSB);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetPixelFormat")]
        internal static extern Int32 FPROFrame_GetPixelFormat(Int32 iHandle, [MarshalAs(UnmanagedType.I4), Out()] out FPRO_PIXEL_FORMAT pFormat, out UInt32 uiPixelLSB);

        /// <summary>
        /// Combines the raw buffer and size convention of FPROFrame_GetVideoFrame with two
        /// by-reference structures for the unpacked images and their statistics.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_GetVideoFrameUnpacked")]
        internal static extern Int32 FPROFrame_GetVideoFrameUnpacked(Int32 iHandle, IntPtr pFrameData, ref UInt32 pSize, UInt32 uiTimeoutMS, ref FPROUNPACKEDIMAGES pUPBuffers, ref FPROUNPACKEDSTATS pUPStats);

        /// <summary>
        /// The root path and file prefix cross as UTF-16 strings from StringBuilders;
        /// uiFrameSizeBytes is a byte count passed through unchanged.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_StreamInitialize")]
        internal static extern Int32 FPROFrame_StreamInitialize(Int32 iHandle, UInt32 uiFrameSizeBytes, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pRootPath, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pFilePrefix);

        /// <summary>
        /// The frame count is 32-bit while the interval is an unsigned 64-bit value.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_StreamStart")]
        internal static extern Int32 FPROFrame_StreamStart(Int32 iHandle, UInt32 uiFrameCount, UInt64 uiFrameIntervalMS);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_StreamStop")]
        internal static extern Int32 FPROFrame_StreamStop(Int32 iHandle);

        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_StreamDeinitialize")]
        internal static extern Int32 FPROFrame_StreamDeinitialize(Int32 iHandle);

        /// <summary>
        /// Statistics come back in an out FPROSTREAMSTATS, whose layout must match the native
        /// structure.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_StreamGetStatistics")]
        internal static extern Int32 FPROFrame_StreamGetStatistics(Int32 iHandle, out FPROSTREAMSTATS pStats);

        /// <summary>
        /// Writes the preview into an unmanaged buffer; pLength is by reference, and the timeout is
        /// passed through unchanged.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROFrame_StreamGetPreviewImage")]
        internal static extern Int32 FPROFrame_StreamGetPreviewImage(Int32 iHandle, IntPtr pImage, ref UInt32 pLength, UInt32 uiTimeoutMSecs);

        /// <summary>
        /// The caller allocates pCapList with pNumCaps entries, and the count is by reference so it
        /// can change on return.
        /// </summary>
        [DllImport("libflipro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FPROSensor_GetCapabilityList")]
        internal static extern Int32 FPROSensor_GetCapabilityList(Int32 iHandle, [Out()] UInt32[] pCapList, ref UInt32 pNumCaps);

        #endregion

        #region libflieng.dll Methods
        /// <summary>
        /// The libflieng imports without an access modifier are private to this class; callers
        /// reach them through the CSFENGCam_* wrappers below, which convert between CSFENG_* and
        /// MFENG_* structures.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_GetConfig")]
        static extern int FENGCam_GetConfig(int iHandle, ref MFENG_CFGCAM cfgCam, IntPtr pProgressCallback);

        /// <summary>
        /// The device type is a raw UInt32 here; CSFENGCam_GetConfigFromFile converts its enum
        /// argument before calling.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_GetConfigFromFile")]
        static extern int FENGCam_GetConfigFromFile(UInt32 eDevType, [MarshalAs(UnmanagedType.LPWStr)]StringBuilder version, ref MFENG_CFGCAM cfgCam);

        /// <summary>
        /// The wrappers call this only after MarshalConfigToManaged has read every native pointer
        /// in cfgCam, so the copies are complete first.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_FreeConfig")]
        static extern int FENGCam_FreeConfig(ref MFENG_CFGCAM cfgCam);

        /// <summary>
        /// The parameter is named version, but the wrappers pass the target file name in it.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_SaveConfigToBin")]
        static extern int FENGCam_SaveConfigToBin([MarshalAs(UnmanagedType.LPWStr)]StringBuilder version, ref MFENG_CFGCAM cfgCam);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_SaveConfigToCSV")]
        static extern int FENGCam_SaveConfigToCSV([MarshalAs(UnmanagedType.LPWStr)]StringBuilder version, ref MFENG_CFGCAM cfgCam);

        /// <summary>
        /// pProgressCallback is an IntPtr; every wrapper here passes IntPtr.Zero.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_SetConfig")]
        static extern int FENGCam_SetConfig(int iHandle, ref MFENG_CFGCAM cfgCam, IntPtr pProgressCallback);

        /// <summary>
        /// pRegs is ref IntPtr, so the library receives the address of the pointer variable rather
        /// than the pointer value itself.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCfg_SetDeviceRegs")]
        static extern int FENGCfg_SetDeviceRegs(int iHandle, UInt32 uiDeviceId, ref IntPtr pRegs, UInt32 uiNumRegs);

        /// <summary>
        /// Both timing lists are passed as addresses of pointer variables, each paired with its own
        /// count.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCfg_SetHSMTimings")]
        static extern int FENGCfg_SetHSMTimings(int iHandle, ref IntPtr pIdleTimings, UInt32 uiNumIdleTimings, ref IntPtr pBinningTimings, UInt32 uiNumBinningTimings);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCfg_SetVSMTimings")]
        static extern int FENGCfg_SetVSMTimings(int iHandle, ref IntPtr pIdleTimings, UInt32 uiNumIdleTimings, ref IntPtr pLongExposureTimings, UInt32 uiNumLongExposureTimings);

        /// <summary>
        /// Public, unlike most imports here; the serial number crosses as UTF-16 with an explicit
        /// character count.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_SetSerialNumber")]
        public static extern int FENGCam_SetSerialNumber(int iHandle, [MarshalAs(UnmanagedType.LPWStr)]StringBuilder serialNumber, UInt32 uiNumChars);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG8051_GetFwVersion")]
        public static extern int FENG8051_GetFwVersion(int iHandle, out UInt32 pVersion);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG8051_GetCoolerDAC")]
        public static extern int FENG8051_GetCoolerDAC(int iHandle, out UInt32 pValue);

        /// <summary>
        /// Returns a one-byte enable flag and a percentage; FENG8051_SetCoolerDutyOverride takes
        /// the same pair.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG8051_GetCoolerDutyOverride")]
        public static extern int FENG8051_GetCoolerDutyOverride(int iHandle, [MarshalAs(UnmanagedType.U1)] out bool pEnable, out UInt32 pPercent);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_GetFanSpeed")]
        public static extern int FENG_GetFanSpeed(int iHandle, out UInt32 pPwrPercentage);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_GetShutterDelay")]
        internal static extern int FENG_GetShutterDelay(int iHandle, out UInt32 uiOpenDelay, out UInt32 uiCloseDelay);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG8051_SetCoolerDAC")]
        public static extern int FENG8051_SetCoolerDAC(int iHandle, [MarshalAs(UnmanagedType.U4)] UInt32 pValue);

        /// <summary>
        /// The flag crosses as one byte and the percentage as four bytes (U4).
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG8051_SetCoolerDutyOverride")]
        public static extern int FENG8051_SetCoolerDutyOverride(int iHandle, [MarshalAs(UnmanagedType.U1)] bool pEnable, [MarshalAs(UnmanagedType.U4)] UInt32 pPercent);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_SetFanSpeed")]
        public static extern int FENG_SetFanSpeed(int iHandle, [MarshalAs(UnmanagedType.U4)] UInt32 pPwrPercentage);

        /// <summary>
        /// The close delay is a signed int here, while FENG_GetShutterDelay returns both delays as
        /// UInt32.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_SetShutterDelay")]
        internal static extern int FENG_SetShutterDelay(int iHandle, UInt32 uiOpenDelay, int uiCloseDelay);


        /// <summary>
        /// The device type crosses as four bytes (U4), the verify flag as one byte, and the file
        /// name as UTF-16 text from a StringBuilder.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_SetConfigFromFile")]
        internal static extern Int32 FENGCam_SetConfigFromFile(Int32 iHandle, [MarshalAs(UnmanagedType.U4)] FPRODEVICETYPE eDevType, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pFileName, [MarshalAs(UnmanagedType.U1)] bool bVerify, IntPtr pProgressCallback);

        /// <summary>
        /// Both file names cross as UTF-16 strings from StringBuilders.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_StartEOLConfigW")]
        internal static extern Int32 FENGCam_StartEOLConfigW(Int32 iHandle, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pOriginalFile, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pWorkingFile);

        /// <summary>
        /// pResult is a StringBuilder, which the marshaler copies back after the call, so it can
        /// receive text; give it enough capacity before calling.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGCam_UpdateEOLConfigW")]
        internal static extern Int32 FENGCam_UpdateEOLConfigW(Int32 iHandle, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pWorkingFile, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pResult);

        /// <summary>
        /// The register value is 16-bit here (UInt16), unlike the UInt32 values of the 8051
        /// register calls.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGFTM_ReadRegister")]
        internal static extern Int32 FENGFTM_ReadRegister(Int32 iHandle, UInt32 uiRegister, out UInt16 uiValue);

        /// <summary>
        /// The 8, 16 and 32 suffixes choose the register width, but all three take the value as
        /// UInt32.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_Write8051Register8")]
        internal static extern Int32 FENG_Write8051Register8(Int32 iHandle, UInt32 uiRegister, UInt32 uiValue);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_Write8051Register16")]
        internal static extern Int32 FENG_Write8051Register16(Int32 iHandle, UInt32 uiRegister, UInt32 uiValue);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_Write8051Register32")]
        internal static extern Int32 FENG_Write8051Register32(Int32 iHandle, UInt32 uiRegister, UInt32 uiValue);

        /// <summary>
        /// Writes a 16-bit value, the same width FENGFTM_ReadRegister returns.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGFTM_WriteRegister")]
        internal static extern Int32 FENGFTM_WriteRegister(Int32 iHandle, UInt32 uiRegister, UInt16 uiValue);

        /// <summary>
        /// Stores the FTM board's ADC gains and offsets in its non-volatile memory. Declared from
        /// its caller (FliProCameraGen2.FTMCommitToNVM) and FTMGAINS; the library is not here.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENGFTM_CommitToNVM")]
        internal static extern Int32 FENGFTM_CommitToNVM(Int32 iHandle, ref FTMGAINS gains);

        /// <summary>
        /// The readers mirror the writers: all three widths return the value through an out UInt32.
        /// </summary>
        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_Read8051Register8")]
        internal static extern Int32 FENG_Read8051Register8(Int32 iHandle, UInt32 uiRegister, out UInt32 uiValue);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_Read8051Register16")]
        internal static extern Int32 FENG_Read8051Register16(Int32 iHandle, UInt32 uiRegister, out UInt32 uiValue);

        [DllImport("libflieng.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "FENG_Read8051Register32")]
        internal static extern Int32 FENG_Read8051Register32(Int32 iHandle, UInt32 uiRegister, out UInt32 uiValue);
        #endregion

        #region Legacy FLI library Methods
        /// <summary>
        /// The libfli imports use CharSet.Ansi, so names and text cross as narrow strings. The
        /// device comes back through the out Int32 and is the dev value that every other libfli
        /// call takes.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIOpen")]
        internal static extern Int32 FLIOpen(out Int32 dev, [MarshalAs(UnmanagedType.LPStr)] string name, Int32 domain);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIClose")]
        internal static extern Int32 FLIClose(Int32 dev);

        /// <summary>
        /// The list comes back as a raw pointer; FLIFreeList takes an IntPtr of the same kind.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIList")]
        internal static extern Int32 FLIList(Int32 domain, out IntPtr names);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIFreeList")]
        internal static extern Int32 FLIFreeList(IntPtr names);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLILockDevice")]
        internal static extern Int32 FLILockDevice(Int32 dev);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIUnlockDevice")]
        internal static extern Int32 FLIUnlockDevice(Int32 dev);

        /// <summary>
        /// Lengths in these libfli calls are IntPtr, so they cross at pointer width in both 32-bit
        /// and 64-bit processes.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetLibVersion")]
        internal static extern Int32 FLIGetLibVersion(StringBuilder ver, IntPtr len);

        /// <summary>
        /// Fills a StringBuilder as narrow text; len is passed as a pointer-width value.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetModel")]
        internal static extern Int32 FLIGetModel(Int32 dev, StringBuilder model, IntPtr len);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetSerialString")]
        internal static extern Int32 FLIGetSerialString(Int32 dev, StringBuilder serial, IntPtr len);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetHWRevision")]
        internal static extern Int32 FLIGetHWRevision(Int32 dev, out Int32 hwrev);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetFWRevision")]
        internal static extern Int32 FLIGetFWRevision(Int32 dev, out UInt32 fwrev);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetPixelSize")]
        internal static extern Int32 FLIGetPixelSize(Int32 dev, out double pixel_x, out double pixel_y);

        /// <summary>
        /// Area corners come back as four ints: upper-left x and y, then lower-right x and y.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetArrayArea")]
        internal static extern Int32 FLIGetArrayArea(Int32 dev, out Int32 ul_x, out Int32 ul_y, out Int32 lr_x, out Int32 lr_y);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetVisibleArea")]
        internal static extern Int32 FLIGetVisibleArea(Int32 dev, out Int32 ul_x, out Int32 ul_y, out Int32 lr_x, out Int32 lr_y);

        /// <summary>
        /// Six outputs in a fixed order: width, horizontal offset, horizontal bin, height, vertical
        /// offset, vertical bin.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetReadoutDimensions")]
        internal static extern Int32 FLIGetReadoutDimensions(Int32 dev, out Int32 width, out Int32 hoffset, out Int32 hbin, out Int32 height, out Int32 voffset, out Int32 vbin);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetCameraColorPattern")]
        internal static extern Int32 FLIGetCameraColorPattern(Int32 dev, out Int32 pattern);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetCameraMode")]
        internal static extern Int32 FLIGetCameraMode(Int32 dev, out Int32 mode_index);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetCameraModeString")]
        internal static extern Int32 FLIGetCameraModeString(Int32 dev, Int32 mode_index, StringBuilder mode_string, IntPtr siz);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetCameraMode")]
        internal static extern Int32 FLISetCameraMode(Int32 dev, Int32 mode_index);

        /// <summary>
        /// Takes corners in the same upper-left then lower-right order that FLIGetArrayArea and
        /// FLIGetVisibleArea return.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetImageArea")]
        internal static extern Int32 FLISetImageArea(Int32 dev, Int32 ul_x, Int32 ul_y, Int32 lr_x, Int32 lr_y);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetHBin")]
        internal static extern Int32 FLISetHBin(Int32 dev, Int32 hbin);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetVBin")]
        internal static extern Int32 FLISetVBin(Int32 dev, Int32 vbin);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetFrameType")]
        internal static extern Int32 FLISetFrameType(Int32 dev, Int32 frametype);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetExposureTime")]
        internal static extern Int32 FLISetExposureTime(Int32 dev, Int32 exptime);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetNFlushes")]
        internal static extern Int32 FLISetNFlushes(Int32 dev, Int32 nflushes);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetTDI")]
        internal static extern Int32 FLISetTDI(Int32 dev, Int32 tdi_rate, Int32 flags);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetTemperature")]
        internal static extern Int32 FLISetTemperature(Int32 dev, double temperature);

        /// <summary>
        /// Takes a channel number and returns one temperature as a double.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIReadTemperature")]
        internal static extern Int32 FLIReadTemperature(Int32 dev, Int32 channel, out double temperature);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetCoolerPower")]
        internal static extern Int32 FLIGetCoolerPower(Int32 dev, out double power);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetFanSpeed")]
        internal static extern Int32 FLISetFanSpeed(Int32 dev, Int32 fan_speed);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIControlShutter")]
        internal static extern Int32 FLIControlShutter(Int32 dev, Int32 shutter);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIControlBackgroundFlush")]
        internal static extern Int32 FLIControlBackgroundFlush(Int32 dev, Int32 bgflush);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIExposeFrame")]
        internal static extern Int32 FLIExposeFrame(Int32 dev);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLICancelExposure")]
        internal static extern Int32 FLICancelExposure(Int32 dev);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIEndExposure")]
        internal static extern Int32 FLIEndExposure(Int32 dev);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetExposureStatus")]
        internal static extern Int32 FLIGetExposureStatus(Int32 dev, out Int32 timeleft);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetDeviceStatus")]
        internal static extern Int32 FLIGetDeviceStatus(Int32 dev, out Int32 status);

        /// <summary>
        /// The UInt16 row buffer is marked Out so native writes are copied back; width is a
        /// pointer-width value.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGrabRow")]
        internal static extern Int32 FLIGrabRow(Int32 dev, [Out()] UInt16[] buff, IntPtr width);

        /// <summary>
        /// Writes into an unmanaged buffer; the byte count comes back as a pointer-width IntPtr.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGrabFrame")]
        internal static extern Int32 FLIGrabFrame(Int32 dev, IntPtr buff, IntPtr buffsize, out IntPtr bytesgrabbed);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIStartVideoMode")]
        internal static extern Int32 FLIStartVideoMode(Int32 dev);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIStopVideoMode")]
        internal static extern Int32 FLIStopVideoMode(Int32 dev);

        /// <summary>
        /// The UInt16 buffer is Out, with the size as a pointer-width value.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGrabVideoFrame")]
        internal static extern Int32 FLIGrabVideoFrame(Int32 dev, [Out()] UInt16[] buff, IntPtr size);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIConfigureIOPort")]
        internal static extern Int32 FLIConfigureIOPort(Int32 dev, Int32 ioportset);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIReadIOPort")]
        internal static extern Int32 FLIReadIOPort(Int32 dev, out Int32 ioportset);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIWriteIOPort")]
        internal static extern Int32 FLIWriteIOPort(Int32 dev, Int32 ioportset);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIEnableVerticalTable")]
        internal static extern Int32 FLIEnableVerticalTable(Int32 dev, Int32 width, Int32 offset, Int32 flags);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetVerticalTableEntry")]
        internal static extern Int32 FLIGetVerticalTableEntry(Int32 dev, Int32 index, out Int32 height, out Int32 bin, out Int32 mode);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetVerticalTableEntry")]
        internal static extern Int32 FLISetVerticalTableEntry(Int32 dev, Int32 index, Int32 height, Int32 bin, Int32 mode);

        /// <summary>
        /// The length is Int64 here, not the pointer-width IntPtr used by other lengths in this
        /// group.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIReadThumbnail")]
        internal static extern Int32 FLIReadThumbnail(Int32 dev, Int64 length, [Out()] Byte[] rbuf);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIWriteThumbnail")]
        internal static extern Int32 FLIWriteThumbnail(Int32 dev, Int64 length, Byte[] wbuf);

        /// <summary>
        /// The filter position and count come back as Int32; FLISetFilterPos takes a position in
        /// the same form.
        /// </summary>
        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetFilterPos")]
        internal static extern Int32 FLIGetFilterPos(Int32 dev, out Int32 filter);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLIGetFilterCount")]
        internal static extern Int32 FLIGetFilterCount(Int32 dev, out Int32 filter);

        [DllImport("libfli.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "FLISetFilterPos")]
        internal static extern Int32 FLISetFilterPos(Int32 dev, Int32 filter);

        #endregion

        #region Private Methods
        /// <summary>
        /// Reads a gain table through a temporary MFENG_CFGGAIN array and copies each entry into
        /// the caller's FliGainValue array. It returns 0 without calling the library when
        /// uiNumEntries is 0. It returns -1 when the count after the call differs from
        /// uiGainValues.Length, and 0 otherwise. The native call's own status is not part of the
        /// result. Example: an array of 8 sent with a count of 8 that comes back as 6 gives -1, and
        /// the caller's array is left unchanged.
        /// </summary>
        internal static int FPROSensor_GetGainTableEx(Int32 iHandle, GainTable eTable, FliGainValue[] uiGainValues, ref UInt32 uiNumEntries)
        {
            if (uiNumEntries != 0)
            {
                // Sized from the requested count, so the library sees exactly uiNumEntries slots.
                MFENG_CFGGAIN[] tempGains = new MFENG_CFGGAIN[uiNumEntries];

                FPROSensor_GetGainTable(iHandle, eTable, tempGains, ref uiNumEntries);
                // Checked after the call because uiNumEntries may have been changed by it; the
                // match keeps the copy loop inside both arrays.
                if (uiGainValues.Length != uiNumEntries) return -1;
                for (Int32 i = 0; i < uiNumEntries; i++)
                {
                    uiGainValues[i].uiValue = tempGains[i].uiValue;
                    // The explicit cast turns the native unsigned device index into the Int32
                    // stored in FliGainValue.
                    uiGainValues[i].uiDeviceIndex = (Int32)tempGains[i].uiDeviceIndex;
                }
            }

            return 0;
        }

        /// <summary>
        /// False until a capabilities query returns a non-negative status. Both GetCapabilities and
        /// CSFENGCam_GetConfig set it, and only CSFENGCam_GetConfig reads it, to skip repeat
        /// queries.
        /// </summary>
        private static bool CapabilitiesValid = false;

        #endregion

        #region FliPro & FliFilters C#-Header methods
        /// <summary>
        /// Reads the camera's configuration into managed form. The first time, it also loads
        /// CameraCapabilities, because MarshalDACImagesToManaged sizes the DAC tables from LowGain;
        /// later calls reuse the cached value. It returns the status of FENGCam_GetConfig, and on a
        /// negative status cscfgCam is left as the caller passed it.
        /// </summary>
        public static int CSFENGCam_GetConfig(Int32 iHandle, ref CSFENG_CFGCAM cscfgCam)
        {
            int result;
            MFENG_CFGCAM cfgCam = new MFENG_CFGCAM();

            // Queried only while no query has succeeded; a failed query leaves the flag false, so
            // the next call tries again.
            if (!CapabilitiesValid)
            {
                CameraCapabilities = new CAMERACAP();
                // The length passed in is the managed size of CAMERACAP, so the struct layout must
                // match what the library writes.
                UInt32 capLength = (UInt32)Marshal.SizeOf(CameraCapabilities);
                int lresult = NativeMethods.FPROSensor_GetCapabilities(iHandle, out CameraCapabilities, ref capLength);
                // A negative status marks the cache invalid but keeps whatever the out parameter
                // held. If LowGain is then not positive, no DAC tables are built.
                CapabilitiesValid = (lresult >= 0) ? true : false;
            }

            // Starts with no mode array, so the pointers walked afterwards are the ones the
            // library attached during the call.
            cfgCam.pModes = IntPtr.Zero;
            cfgCam.uiNumModes = 0;
            result = FENGCam_GetConfig(iHandle, ref cfgCam, IntPtr.Zero);
            if (result >= 0)
            {
                // Copy first, free second: MarshalConfigToManaged reads through the native
                // pointers, which must still be live.
                MarshalConfigToManaged(ref cfgCam, ref cscfgCam);
                FENGCam_FreeConfig(ref cfgCam);
            }
            return result;
        }

        /// <summary>
        /// Follows the same flow as CSFENGCam_GetConfig, but loads the configuration from a file.
        /// It does not query capabilities, so DAC tables use whatever CameraCapabilities holds from
        /// an earlier GetCapabilities or CSFENGCam_GetConfig. When LowGain is 0, the tables stay
        /// null.
        /// </summary>
        public static int CSFENGCam_GetConfigFromFile(FPRODEVICETYPE eDevType, StringBuilder strFileName, ref CSFENG_CFGCAM cscfgCam)
        {
            int result;
            MFENG_CFGCAM cfgCam = new MFENG_CFGCAM();

            cfgCam.pModes = IntPtr.Zero;
            cfgCam.uiNumModes = 0;
            // The VSM timing pointers and counts are zeroed too, so the startup lists begin empty
            // before the library fills them.
            cfgCam.cfgStartup.pCfgVSMIdleTimingRegs = new IntPtr(0);
            cfgCam.cfgStartup.pCfgVSMLongExpTimingRegs = new IntPtr(0);
            cfgCam.cfgStartup.uiNumVSMIdleTimingRegs = 0;
            cfgCam.cfgStartup.uiNumVSMLongExpTimingRegs = 0;

            // The device enum is turned into the UInt32 the import expects by way of its
            // GetHashCode value.
            result = FENGCam_GetConfigFromFile((uint)eDevType.GetHashCode(), strFileName, ref cfgCam);
            if (result >= 0)
            {
                MarshalConfigToManaged(ref cfgCam, ref cscfgCam);
                FENGCam_FreeConfig(ref cfgCam);
            }
            return result;
        }

        /// <summary>
        /// Builds a native copy of cscfgCam in CoTaskMem blocks allocated here and hands it to
        /// FENGCam_SaveConfigToBin with the file name. No FENGCam_FreeConfig call follows; these
        /// blocks come from Marshal.AllocCoTaskMem rather than from the library.
        /// </summary>
        public static int CSFENGCam_SaveConfigToBin(StringBuilder strFileName, ref CSFENG_CFGCAM cscfgCam)
        {
            int result;
            MFENG_CFGCAM cfgCam = new MFENG_CFGCAM();

            cfgCam.pModes = IntPtr.Zero;
            cfgCam.uiNumModes = 0;
            MarshalConfigToUnManaged(ref cscfgCam, ref cfgCam);
            result = FENGCam_SaveConfigToBin(strFileName, ref cfgCam);
            return result;
        }

        /// <summary>
        /// Same marshaling as the binary save, but the converted structure goes to
        /// FENGCam_SaveConfigToCSV.
        /// </summary>
        public static int CSFENGCam_SaveConfigToCSV(StringBuilder strFileName, ref CSFENG_CFGCAM cscfgCam)
        {
            int result;
            MFENG_CFGCAM cfgCam = new MFENG_CFGCAM();

            cfgCam.pModes = IntPtr.Zero;
            cfgCam.uiNumModes = 0;
            MarshalConfigToUnManaged(ref cscfgCam, ref cfgCam);
            result = FENGCam_SaveConfigToCSV(strFileName, ref cfgCam);
            return result;
        }

        /// <summary>
        /// Converts cscfgCam with MarshalConfigToUnManaged and sends it to the open camera with no
        /// progress callback. The status of FENGCam_SetConfig is returned unchanged.
        /// </summary>
        public static int CSFENGCam_SetConfig(Int32 iHandle, ref CSFENG_CFGCAM cscfgCam)
        {
            int result;
            MFENG_CFGCAM cfgCam = new MFENG_CFGCAM();

            cfgCam.pModes = IntPtr.Zero;
            cfgCam.uiNumModes = 0;
            MarshalConfigToUnManaged(ref cscfgCam, ref cfgCam);
            result = FENGCam_SetConfig(iHandle, ref cfgCam, IntPtr.Zero);
            return result;
        }

        /// <summary>
        /// Copies uiNumRegs entries of csRegs into one CoTaskMem block and passes the address of
        /// the pointer to it. uiNumRegs must not exceed csRegs.Length or the copy throws
        /// IndexOutOfRangeException. A count of 0 sends a zero pointer.
        /// </summary>
        public static int CSFENGCam_SetDeviceRegs(Int32 iHandle, UInt32 uiDeviceId, ref MFENG_CFGREG[] csRegs, UInt32 uiNumRegs)
        {
            int result;
            IntPtr pregs = MarshalCfgRegsToUnmanaged(uiNumRegs, ref csRegs);
            result = FENGCfg_SetDeviceRegs(iHandle, uiDeviceId, ref pregs, uiNumRegs);
            return result;
        }

        /// <summary>
        /// Marshals the idle and binning register lists separately, each count paired with its own
        /// array. It then makes one call with both pointers passed by reference.
        /// </summary>
        public static int CSFENGCam_SetHSMTimings(Int32 iHandle, ref MFENG_CFGREG[] csIdleTimings, UInt32 uiNumIdleTimings, ref MFENG_CFGREG[] csBinningTimings, UInt32 uiNumBinningTimings)
        {
            int result;
            IntPtr pIdleTiming = MarshalCfgRegsToUnmanaged(uiNumIdleTimings, ref csIdleTimings);
            IntPtr pBinningTiming = MarshalCfgRegsToUnmanaged(uiNumBinningTimings, ref csBinningTimings);
            result = FENGCfg_SetHSMTimings(iHandle, ref pIdleTiming, uiNumIdleTimings, ref pBinningTiming, uiNumBinningTimings);
            return result;
        }

        /// <summary>
        /// Same pattern as the HSM setter, pairing idle timings with long-exposure timings.
        /// </summary>
        public static int CSFENGCam_SetVSMTimings(Int32 iHandle, ref MFENG_CFGREG[] csIdleTimings, UInt32 uiNumIdleTimings, ref MFENG_CFGREG[] csLongExposureTimings, UInt32 uiNumLongExposureTimings)
        {
            int result;
            IntPtr pIdleTiming = MarshalCfgRegsToUnmanaged(uiNumIdleTimings, ref csIdleTimings);
            IntPtr pExposureTiming = MarshalCfgRegsToUnmanaged(uiNumLongExposureTimings, ref csLongExposureTimings);
            result = FENGCfg_SetVSMTimings(iHandle, ref pIdleTiming, uiNumIdleTimings, ref pExposureTiming, uiNumLongExposureTimings);
            return result;
        }

        /// <summary>
        /// Forwards to FPROSensor_GetCapabilities and stores the returned structure in the cache
        /// whatever the status. CapabilitiesValid records whether that status was non-negative.
        /// This is how the cache gets refreshed, since CSFENGCam_GetConfig only queries while the
        /// cache is invalid.
        /// </summary>
        public static int GetCapabilities(Int32 iHandle, out CAMERACAP Cap, ref UInt32 uiCapLength)
        {
            int result = FPROSensor_GetCapabilities(iHandle, out Cap, ref uiCapLength);
            CameraCapabilities = Cap;
            CapabilitiesValid = (result >= 0) ? true : false;
            return result;
        }

        /// <summary>
        /// Copies a native configuration into cscfgCam: each mode from the contiguous pModes array,
        /// then the startup block and the camera info. Native memory is only read here; the caller
        /// frees it afterwards.
        /// </summary>
        private static void MarshalConfigToManaged(ref MFENG_CFGCAM mcfgCam, ref CSFENG_CFGCAM cscfgCam)
        {
            UInt32 counter = 0;

            cscfgCam.uiNumModes = mcfgCam.uiNumModes;
            // With zero modes, cscfgCam.modes is not reassigned and keeps whatever array it
            // already had.
            if (cscfgCam.uiNumModes != 0)
            {
                cscfgCam.modes = new CSFENG_CFGMODES[cscfgCam.uiNumModes];
                IntPtr ptrMode = mcfgCam.pModes;
                MFENG_CFGMODES mfMode = new MFENG_CFGMODES();
                for (counter = 0; counter < cscfgCam.uiNumModes; counter++)
                {
                    // Modes lie back to back, so each step advances by the marshaled size of
                    // MFENG_CFGMODES; a layout mismatch would shift every later mode.
                    mfMode = (MFENG_CFGMODES)Marshal.PtrToStructure(ptrMode, typeof(MFENG_CFGMODES));
                    MarshalModeToManaged(ref mfMode, ref cscfgCam.modes[counter]);
                    ptrMode += Marshal.SizeOf(mfMode);
                }
            }
            MarshalStartupToManaged(ref mcfgCam.cfgStartup, ref cscfgCam.cfgStartup);
            MarshalDeviceInfoToManaged(ref mcfgCam.cfgCamInfo, ref cscfgCam.cfgCamInfo);
        }

        /// <summary>
        /// Copies one mode field by field. The native HDR and LDC values become bools (0 is false,
        /// anything else true), and each counted pointer becomes a managed array through the
        /// helpers below.
        /// </summary>
        static void MarshalModeToManaged(ref MFENG_CFGMODES fromMode, ref CSFENG_CFGMODES toMode)
        {
            if (fromMode.bHDREnabled == 0) toMode.bHDREnabled = false; else toMode.bHDREnabled = true;
            if (fromMode.bLDCEnabled == 0) toMode.bLDCEnabled = false; else toMode.bLDCEnabled = true;
            toMode.modeInfo = fromMode.modeInfo;
            toMode.iLowGainIndex = fromMode.iLowGainIndex;
            toMode.iHighGainIndex = fromMode.iHighGainIndex;
            toMode.uiNumBlackLevel = fromMode.uiNumBlackLevel;
            // Each count is copied next to its array so they stay in step; a zero count yields a
            // null array, not an empty one.
            MarshalBlackToManaged(fromMode.pBlackLevel, fromMode.uiNumBlackLevel, out toMode.pBlackLevel);
            toMode.uiNumBlackSun = fromMode.uiNumBlackSun;
            MarshalBlackToManaged(fromMode.pBlackSun, fromMode.uiNumBlackSun, out toMode.pBlackSun);
            toMode.uiNumDACImage1 = fromMode.uiNumDACImage1;
            // DAC images are rebuilt as full LowGain-by-NUMBER_OF_DAC_CHANNELS tables from the
            // sparse native list, so their shape does not follow uiNumDACImage1.
            MarshalDACImagesToManaged(fromMode.dacImage1, fromMode.uiNumDACImage1, out toMode.dacImage1);
            toMode.uiNumDACImage2 = fromMode.uiNumDACImage2;
            MarshalDACImagesToManaged(fromMode.dacImage2, fromMode.uiNumDACImage2, out toMode.dacImage2);
            toMode.uiNumHSMIdleTimingRegs = fromMode.uiNumHSMIdleTimingRegs;
            MarshalCfgRegsToManaged(fromMode.pCfgHSMIdleTimingRegs, fromMode.uiNumHSMIdleTimingRegs, out toMode.pCfgHSMIdleTimingRegs);
            toMode.uiNumHSMBinningTimingRegs = fromMode.uiNumHSMBinningTimingRegs;
            MarshalCfgRegsToManaged(fromMode.pCfgHSMBinningTimingRegs, fromMode.uiNumHSMBinningTimingRegs, out toMode.pCfgHSMBinningTimingRegs);
            toMode.uiNumOtherRegs = fromMode.uiNumOtherRegs;
            MarshalCfgRegsToManaged(fromMode.pModeOtherRegs, fromMode.uiNumOtherRegs, out toMode.pModeOtherRegs);
            toMode.uiNumAtoD1Regs = fromMode.uiNumAtoD1Regs;
            MarshalCfgRegsToManaged(fromMode.pCfgSensorAtoD1, fromMode.uiNumAtoD1Regs, out toMode.pCfgSensorAtoD1);
            toMode.uiNumAtoD2Regs = fromMode.uiNumAtoD2Regs;
            MarshalCfgRegsToManaged(fromMode.pCfgSensorAtoD2, fromMode.uiNumAtoD2Regs, out toMode.pCfgSensorAtoD2);
        }

        /// <summary>
        /// Reads uiNumBlack consecutive MFENG_CFGBLACK records and copies eChannel and uiValue from
        /// each. The result is null when the count is 0, so callers must expect null rather than an
        /// empty array.
        /// </summary>
        static void MarshalBlackToManaged(IntPtr pBlack, UInt32 uiNumBlack, out MFENG_CFGBLACK[] cfgBlack)
        {
            MFENG_CFGBLACK mfBlack = new MFENG_CFGBLACK();

            cfgBlack = null;
            if (uiNumBlack != 0)
            {
                cfgBlack = new MFENG_CFGBLACK[uiNumBlack];
                for (UInt32 memcnt = 0; memcnt < uiNumBlack; memcnt++)
                {
                    mfBlack = (MFENG_CFGBLACK)Marshal.PtrToStructure(pBlack, typeof(MFENG_CFGBLACK));
                    cfgBlack[memcnt].eChannel = mfBlack.eChannel;
                    cfgBlack[memcnt].uiValue = mfBlack.uiValue;
                    // Advances by the marshaled record size, so the loop depends on the records
                    // being packed back to back.
                    pBlack += Marshal.SizeOf(mfBlack);
                }
            }
        }

        /// <summary>
        /// Same walk for MFENG_CFGREG records, copying whole structures, with null for a zero
        /// count. Unlike MarshalStartupToManaged, it does not stop at a zero pointer, so a non-zero
        /// count needs a valid pointer.
        /// </summary>
        static void MarshalCfgRegsToManaged(IntPtr ptrSetting, UInt32 uiNumRegs, out MFENG_CFGREG[] cfgRegs)
        {
            MFENG_CFGREG mfRegs = new MFENG_CFGREG();
            cfgRegs = null;
            if (uiNumRegs != 0)
            {
                cfgRegs = new MFENG_CFGREG[uiNumRegs];
                for (UInt32 memcnt = 0; memcnt < uiNumRegs; memcnt++)
                {
                    cfgRegs[memcnt] = (MFENG_CFGREG)Marshal.PtrToStructure(ptrSetting, typeof(MFENG_CFGREG));
                    ptrSetting += Marshal.SizeOf(mfRegs);
                }
            }
        }

        /// <summary>
        /// Expands the native sparse DAC list into a dense table with LowGain rows and
        /// NUMBER_OF_DAC_CHANNELS columns. Each record's uiChannel holds the row in its upper 16
        /// bits and the column in its low 4 bits. Every cell starts at -1 and records overwrite
        /// their own cells. Gaps in row 0 then become 0, and gaps in later rows copy the row above.
        /// The result is null when the count is 0 or LowGain is not positive.
        /// </summary>
        static void MarshalDACImagesToManaged(IntPtr mfDACImages, UInt32 uiNumDACs, out Int32[,] dacImages)
        {
            MFENG_CFGIMAGEDAC image = new MFENG_CFGIMAGEDAC();
            dacImages = null;

            // LowGain comes from the cached capabilities. If no capabilities call has run, the
            // field still holds its default of 0, and no table is built even when records exist.
            if (uiNumDACs != 0 && CameraCapabilities.LowGain > 0)
            {
                dacImages = new Int32[CameraCapabilities.LowGain, NUMBER_OF_DAC_CHANNELS];
                for (Int32 row = 0; row < CameraCapabilities.LowGain; row++)
                {
                    for (Int32 column = 0; column < NUMBER_OF_DAC_CHANNELS; column++)
                    {
                        // -1 marks cells no record has filled, so the two passes below can tell
                        // them from real values. A native value that casts to -1 (0xFFFFFFFF) is
                        // treated as missing too.
                        dacImages[row, column] = -1;
                    }
                }
                for (UInt32 index = 0; index < uiNumDACs; index++)
                {
                    image = (MFENG_CFGIMAGEDAC)Marshal.PtrToStructure(mfDACImages, typeof(MFENG_CFGIMAGEDAC));
                    // Example: uiChannel 0x00020003 gives row 2 and column 3. A row at or past
                    // LowGain, or a column from 4 to 15, falls outside the table and throws
                    // IndexOutOfRangeException.
                    Int32 lowGainIndex = (Int32)(image.uiChannel >> 16) & 0xffff;
                    Int32 channelIndex = (Int32)image.uiChannel & 0x000f;
                    dacImages[lowGainIndex, channelIndex] = (Int32)image.uiValue;
                    // Steps by the marshaled size of MFENG_CFGIMAGEDAC to reach the next packed
                    // record.
                    mfDACImages += Marshal.SizeOf(image);
                }
                // Set invalid entries in the first row to zero
                for (Int32 i = 0; i < NUMBER_OF_DAC_CHANNELS; i++)
                {
                    if (dacImages[0, i] == -1)
                    {
                        // Only row 0 defaults to zero; later rows are filled from above by the
                        // next pass instead.
                        dacImages[0, i] = 0;
                    }
                }
                // Copy value from previous row if an entry is invalid
                for (Int32 row = 1; row < CameraCapabilities.LowGain; row++)
                {
                    for (Int32 column = 0; column < NUMBER_OF_DAC_CHANNELS; column++)
                    {
                        if (dacImages[row, column] == -1)
                        {
                            // Runs top-down, so a gap takes the nearest filled value above it.
                            // Example with LowGain 3, where column 1 is set only in row 0 as 40
                            // and in row 2 as 55: row 1 becomes 40, and row 2 keeps 55.
                            dacImages[row, column] = dacImages[row - 1, column];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the first uiNumBlack entries of cfgBlack into one new CoTaskMem block and returns
        /// its start, or a zero pointer for a count of 0. cfgBlack must hold at least uiNumBlack
        /// entries or the loop throws.
        /// </summary>
        private static IntPtr MarshalBlackToUnmanaged(UInt32 uiNumBlack, MFENG_CFGBLACK[] cfgBlack)
        {
            MFENG_CFGBLACK mfBlack = new MFENG_CFGBLACK();
            IntPtr ptrStart = new IntPtr(0);
            IntPtr ptrSetting = new IntPtr(0);

            if (uiNumBlack != 0)
            {
                // The size is the marshaled record size times the count, with the count cast to
                // int for the multiplication.
                ptrSetting = Marshal.AllocCoTaskMem(Marshal.SizeOf(mfBlack) * (int)uiNumBlack);
                if (ptrSetting != IntPtr.Zero)
                {
                    // ptrStart keeps the start of the block to return while ptrSetting advances
                    // through it.
                    ptrStart = ptrSetting;
                    for (int memcnt = 0; memcnt < uiNumBlack; memcnt++)
                    {
                        mfBlack = new MFENG_CFGBLACK();
                        mfBlack.eChannel = cfgBlack[memcnt].eChannel;
                        mfBlack.uiValue = cfgBlack[memcnt].uiValue;
                        // fDeleteOld is false because the block is freshly allocated and holds no
                        // earlier structure to release.
                        Marshal.StructureToPtr(mfBlack, ptrSetting, false);
                        ptrSetting += Marshal.SizeOf(mfBlack);
                    }
                }
            }
            return ptrStart;
        }

        /// <summary>
        /// Compresses a dense DAC table back into the native list. A row is written when it is row
        /// 0, or when any column differs from the row above in dacImage or in dacImage2. Every
        /// written row contributes all NUMBER_OF_DAC_CHANNELS values of dacImage. uiNumDACImage
        /// returns the record count, 4 per written row. Both arrays need LowGain rows; with LowGain
        /// 0 the result is a zero pointer.
        /// </summary>
        static IntPtr MarshalDACImagesToUnmanaged(ref UInt32 uiNumDACImage, Int32[,] dacImage, Int32[,] dacImage2)
        {
            MFENG_CFGIMAGEDAC image = new MFENG_CFGIMAGEDAC();
            IntPtr ptrStart = new IntPtr(0);
            IntPtr ptrSetting = new IntPtr(0);

            uiNumDACImage = 0;
            // The first pass only counts, so the block can be allocated at its exact size before
            // the second pass fills it. Both passes must use the same row test, or the writes
            // would not match the allocation.
            for (Int32 row = 0; row < CameraCapabilities.LowGain; row++)
            {
                for (Int32 column = 0; column < NUMBER_OF_DAC_CHANNELS; column++)
                {
                    // Checking dacImage2 too keeps the row sets of the two tables identical,
                    // because MarshalModeToUnmanaged calls this with the arrays swapped. Example:
                    // LowGain 3, rows 0 and 1 equal in both tables, row 2 differing in one column:
                    // rows 0 and 2 are written, so uiNumDACImage is 8.
                    if (row == 0 || dacImage[row, column] != dacImage[row - 1, column] || dacImage2[row, column] != dacImage2[row - 1, column])
                    {
                        uiNumDACImage += NUMBER_OF_DAC_CHANNELS;
                        // One differing column is enough; break stops the same row from being
                        // counted more than once.
                        break;
                    }
                }
            }
            if (uiNumDACImage != 0)
            {
                // Allocated only for a non-zero count; ptrStart stays zero otherwise.
                ptrSetting = Marshal.AllocCoTaskMem(Marshal.SizeOf(image) * (int)uiNumDACImage);
                if (ptrSetting != IntPtr.Zero)
                {
                    ptrStart = ptrSetting;
                    for (Int32 row = 0; row < CameraCapabilities.LowGain; row++)
                    {
                        for (Int32 column = 0; column < NUMBER_OF_DAC_CHANNELS; column++)
                        {
                            if (row == 0 || dacImage[row, column] != dacImage[row - 1, column] || dacImage2[row, column] != dacImage2[row - 1, column])
                            {
                                for (Int32 channelIndex = 0; channelIndex < NUMBER_OF_DAC_CHANNELS; channelIndex++)
                                {
                                    image = new MFENG_CFGIMAGEDAC();
                                    // Puts the row in the upper 16 bits and the channel in the low
                                    // bits, the layout MarshalDACImagesToManaged decodes. Row 2,
                                    // channel 1 becomes 0x00020001.
                                    image.uiChannel = (UInt32)((row << 16) | channelIndex);
                                    // Values are taken from dacImage only; dacImage2 influenced
                                    // which rows are written, not what they contain.
                                    image.uiValue = (UInt32)dacImage[row, channelIndex];
                                    Marshal.StructureToPtr(image, ptrSetting, false);
                                    ptrSetting += Marshal.SizeOf(image);
                                }
                                // Leaves the column loop after writing one row's four records,
                                // matching the single count per row in the first pass.
                                break;
                            }
                        }
                    }
                }
            }
            return ptrStart;
        }

        /// <summary>
        /// Copies the three camera-info fields one by one; MarshalDeviceInfoToUnManaged does the
        /// reverse.
        /// </summary>
        static void MarshalDeviceInfoToManaged(ref MFENG_CAMINFO mcfgCamInfo, ref CSFENG_CAMINFO cscfgCamInfo)
        {
            cscfgCamInfo.uiDeviceType = mcfgCamInfo.uiDeviceType;
            cscfgCamInfo.uiSerialNumLength = mcfgCamInfo.uiSerialNumLength;
            cscfgCamInfo.wcSerialNumber = mcfgCamInfo.wcSerialNumber;
        }

        /// <summary>
        /// Copies the startup scalars and the three register lists. Each list loop also stops at a
        /// zero pointer, so a non-zero count with a missing pointer leaves the remaining entries as
        /// default structures instead of throwing.
        /// </summary>
        static void MarshalStartupToManaged(ref MFENG_CAMSTARTUP mcfgStartup, ref CSFENG_CAMSTARTUP cscfgStartup)
        {
            IntPtr ptrSetting;
            MFENG_CFGREG mfRegs = new MFENG_CFGREG();

            cscfgStartup.dblTemperatureSetPoint = mcfgStartup.dblTemperatureSetPoint;
            cscfgStartup.uiCoolerDAC = mcfgStartup.uiCoolerDAC;
            cscfgStartup.uiFanPercent = mcfgStartup.uiFanPercent;
            cscfgStartup.bFanEnabled = mcfgStartup.bFanEnabled;
            cscfgStartup.uiHeaterPercent = mcfgStartup.uiHeaterPercent;
            cscfgStartup.uiNumVSMIdleTimingRegs = mcfgStartup.uiNumVSMIdleTimingRegs;
            cscfgStartup.uiNumVSMLongExpTimingRegs = mcfgStartup.uiNumVSMLongExpTimingRegs;
            cscfgStartup.uiNumOtherRegs = mcfgStartup.uiNumOtherRegs;

            // VSM arrays are created only for non-zero counts, so with a count of 0 they keep
            // their previous value (null in a fresh structure), unlike pOtherRegs below.
            if (cscfgStartup.uiNumVSMIdleTimingRegs != 0)
            {
                cscfgStartup.pCfgVSMIdleTimingRegs = new MFENG_CFGREG[cscfgStartup.uiNumVSMIdleTimingRegs];
                ptrSetting = mcfgStartup.pCfgVSMIdleTimingRegs;
                for (UInt32 cnt = 0; (cnt < cscfgStartup.uiNumVSMIdleTimingRegs && ptrSetting != IntPtr.Zero); cnt++)
                {
                    cscfgStartup.pCfgVSMIdleTimingRegs[cnt] = (MFENG_CFGREG)Marshal.PtrToStructure(ptrSetting, typeof(MFENG_CFGREG));
                    // Advances by the marshaled MFENG_CFGREG size, so the entries must be packed
                    // back to back.
                    ptrSetting += Marshal.SizeOf(mfRegs);
                }
            }
            if (cscfgStartup.uiNumVSMLongExpTimingRegs != 0)
            {
                cscfgStartup.pCfgVSMLongExpTimingRegs = new MFENG_CFGREG[cscfgStartup.uiNumVSMLongExpTimingRegs];
                ptrSetting = mcfgStartup.pCfgVSMLongExpTimingRegs;
                for (UInt32 cnt = 0; (cnt < cscfgStartup.uiNumVSMLongExpTimingRegs && ptrSetting != IntPtr.Zero); cnt++)
                {
                    cscfgStartup.pCfgVSMLongExpTimingRegs[cnt] = (MFENG_CFGREG)Marshal.PtrToStructure(ptrSetting, typeof(MFENG_CFGREG));
                    ptrSetting += Marshal.SizeOf(mfRegs);
                }
            }
            // The other registers are always an array, empty when there are none, since the
            // Factory window lists, saves and deletes them.
            cscfgStartup.pOtherRegs = new MFENG_CFGREG[cscfgStartup.uiNumOtherRegs];
            if (cscfgStartup.uiNumOtherRegs != 0)
            {
                ptrSetting = mcfgStartup.pOtherRegs;
                for (UInt32 cnt = 0; (cnt < cscfgStartup.uiNumOtherRegs && ptrSetting != IntPtr.Zero); cnt++)
                {
                    cscfgStartup.pOtherRegs[cnt] = (MFENG_CFGREG)Marshal.PtrToStructure(ptrSetting, typeof(MFENG_CFGREG));
                    ptrSetting += Marshal.SizeOf(mfRegs);
                }
            }
        }

        /// <summary>
        /// Builds the native form of cscfgCam: a CoTaskMem array of modes, with each mode's own
        /// arrays, then the startup lists and the camera info. With zero modes, pModes keeps what
        /// the caller set; every wrapper sets it to IntPtr.Zero first.
        /// </summary>
        static void MarshalConfigToUnManaged(ref CSFENG_CFGCAM cscfgCam, ref MFENG_CFGCAM mcfgCam)
        {
            IntPtr ptrSetting;
            MFENG_CFGMODES mfMode = new MFENG_CFGMODES();

            mcfgCam.uiNumModes = cscfgCam.uiNumModes;
            if (mcfgCam.uiNumModes != 0)
            {
                // cscfgCam.modes must hold at least uiNumModes entries, or the loop throws
                // IndexOutOfRangeException.
                ptrSetting = Marshal.AllocCoTaskMem(Marshal.SizeOf(mfMode) * (int)mcfgCam.uiNumModes);
                mcfgCam.pModes = ptrSetting;
                for (UInt32 counter = 0; counter < cscfgCam.uiNumModes; counter++)
                {
                    // mfMode is reused for every mode. StructureToPtr copies it into the block
                    // before the next iteration overwrites the fields that MarshalModeToUnmanaged
                    // sets.
                    MarshalModeToUnmanaged(ref cscfgCam.modes[counter], ref mfMode);
                    Marshal.StructureToPtr(mfMode, ptrSetting, false);
                    ptrSetting += Marshal.SizeOf(mfMode);
                }
            }

            MarshalStartupToUnManaged(ref cscfgCam.cfgStartup, ref mcfgCam.cfgStartup);
            MarshalDeviceInfoToUnManaged(ref cscfgCam.cfgCamInfo, ref mcfgCam.cfgCamInfo);
        }

        /// <summary>
        /// Reverse of MarshalModeToManaged: bools become 1 or 0 and each managed array becomes a
        /// new CoTaskMem block. Counts come from cscfgMode's count fields, not from array lengths,
        /// so each array must be at least as long as its count.
        /// </summary>
        static void MarshalModeToUnmanaged(ref CSFENG_CFGMODES cscfgMode, ref MFENG_CFGMODES mcfgMode)
        {
            if (cscfgMode.bHDREnabled) mcfgMode.bHDREnabled = 1; else mcfgMode.bHDREnabled = 0;
            if (cscfgMode.bLDCEnabled) mcfgMode.bLDCEnabled = 1; else mcfgMode.bLDCEnabled = 0;
            mcfgMode.modeInfo = cscfgMode.modeInfo;
            mcfgMode.iLowGainIndex = cscfgMode.iLowGainIndex;
            mcfgMode.iHighGainIndex = cscfgMode.iHighGainIndex;
            mcfgMode.uiNumBlackLevel = cscfgMode.uiNumBlackLevel;
            mcfgMode.pBlackLevel = MarshalBlackToUnmanaged(mcfgMode.uiNumBlackLevel, cscfgMode.pBlackLevel);
            mcfgMode.uiNumBlackSun = cscfgMode.uiNumBlackSun;
            mcfgMode.pBlackSun = MarshalBlackToUnmanaged(mcfgMode.uiNumBlackSun, cscfgMode.pBlackSun);
            // The DAC counts are not copied from cscfgMode; MarshalDACImagesToUnmanaged computes
            // them from the tables. Passing the other table as the third argument keeps dacImage1
            // and dacImage2 on the same rows.
            mcfgMode.dacImage1 = MarshalDACImagesToUnmanaged(ref mcfgMode.uiNumDACImage1, cscfgMode.dacImage1, cscfgMode.dacImage2);
            mcfgMode.dacImage2 = MarshalDACImagesToUnmanaged(ref mcfgMode.uiNumDACImage2, cscfgMode.dacImage2, cscfgMode.dacImage1);
            mcfgMode.uiNumHSMIdleTimingRegs = cscfgMode.uiNumHSMIdleTimingRegs;
            mcfgMode.pCfgHSMIdleTimingRegs = MarshalCfgRegsToUnmanaged(mcfgMode.uiNumHSMIdleTimingRegs, ref cscfgMode.pCfgHSMIdleTimingRegs);
            mcfgMode.uiNumHSMBinningTimingRegs = cscfgMode.uiNumHSMBinningTimingRegs;
            mcfgMode.pCfgHSMBinningTimingRegs = MarshalCfgRegsToUnmanaged(mcfgMode.uiNumHSMBinningTimingRegs, ref cscfgMode.pCfgHSMBinningTimingRegs);
            mcfgMode.uiNumOtherRegs = cscfgMode.uiNumOtherRegs;
            mcfgMode.pModeOtherRegs = MarshalCfgRegsToUnmanaged(mcfgMode.uiNumOtherRegs, ref cscfgMode.pModeOtherRegs);
            mcfgMode.uiNumAtoD1Regs = cscfgMode.uiNumAtoD1Regs;
            mcfgMode.pCfgSensorAtoD1 = MarshalCfgRegsToUnmanaged(mcfgMode.uiNumAtoD1Regs, ref cscfgMode.pCfgSensorAtoD1);
            mcfgMode.uiNumAtoD2Regs = cscfgMode.uiNumAtoD2Regs;
            mcfgMode.pCfgSensorAtoD2 = MarshalCfgRegsToUnmanaged(mcfgMode.uiNumAtoD2Regs, ref cscfgMode.pCfgSensorAtoD2);
        }

        /// <summary>
        /// Copies the first uiNumRegs entries of cfgRegs into a new CoTaskMem block and returns its
        /// start, or a zero pointer for a count of 0. The array is taken by ref but never
        /// reassigned. Whoever releases the block must use Marshal.FreeCoTaskMem.
        /// </summary>
        static IntPtr MarshalCfgRegsToUnmanaged(UInt32 uiNumRegs, ref MFENG_CFGREG[] cfgRegs)
        {
            MFENG_CFGREG mfRegs = new MFENG_CFGREG();
            IntPtr ptrStart = new IntPtr(0);
            IntPtr ptrSetting = new IntPtr(0);

            if (uiNumRegs != 0)
            {
                ptrSetting = Marshal.AllocCoTaskMem(Marshal.SizeOf(mfRegs) * (int)uiNumRegs);
                if (ptrSetting != IntPtr.Zero)
                {
                    ptrStart = ptrSetting;
                    for (UInt32 memcnt = 0; memcnt < uiNumRegs && ptrSetting != IntPtr.Zero; memcnt++)
                    {
                        // fDeleteOld is false because the destination is freshly allocated memory
                        // with nothing to release.
                        Marshal.StructureToPtr(cfgRegs[memcnt], ptrSetting, false);
                        ptrSetting += Marshal.SizeOf(mfRegs);
                    }
                }
            }
            return ptrStart;
        }

        /// <summary>
        /// Copies the same three fields as MarshalDeviceInfoToManaged, in the opposite direction.
        /// </summary>
        static void MarshalDeviceInfoToUnManaged(ref CSFENG_CAMINFO cscfgCamInfo, ref MFENG_CAMINFO mcfgCamInfo)
        {
            mcfgCamInfo.uiDeviceType = cscfgCamInfo.uiDeviceType;
            mcfgCamInfo.uiSerialNumLength = cscfgCamInfo.uiSerialNumLength;
            mcfgCamInfo.wcSerialNumber = cscfgCamInfo.wcSerialNumber;
        }

        /// <summary>
        /// Native counterpart of MarshalStartupToManaged: scalars are copied, and each non-empty
        /// register list gets its own CoTaskMem block. With a count of 0, the matching pointer
        /// keeps whatever the destination structure held, which the wrappers leave zero.
        /// </summary>
        static void MarshalStartupToUnManaged(ref CSFENG_CAMSTARTUP cscfgStartup, ref MFENG_CAMSTARTUP mcfgStartup)
        {
            IntPtr ptrSetting;
            MFENG_CFGREG mfRegs = new MFENG_CFGREG();

            mcfgStartup.dblTemperatureSetPoint = cscfgStartup.dblTemperatureSetPoint;
            mcfgStartup.uiCoolerDAC = cscfgStartup.uiCoolerDAC;
            mcfgStartup.uiFanPercent = cscfgStartup.uiFanPercent;
            mcfgStartup.bFanEnabled = cscfgStartup.bFanEnabled;
            mcfgStartup.uiHeaterPercent = cscfgStartup.uiHeaterPercent;
            mcfgStartup.uiNumVSMIdleTimingRegs = cscfgStartup.uiNumVSMIdleTimingRegs;
            mcfgStartup.uiNumVSMLongExpTimingRegs = cscfgStartup.uiNumVSMLongExpTimingRegs;
            mcfgStartup.uiNumOtherRegs = cscfgStartup.uiNumOtherRegs;

            if (mcfgStartup.uiNumVSMIdleTimingRegs != 0)
            {
                ptrSetting = Marshal.AllocCoTaskMem(Marshal.SizeOf(mfRegs) * (int)mcfgStartup.uiNumVSMIdleTimingRegs);
                mcfgStartup.pCfgVSMIdleTimingRegs = ptrSetting;
                for (UInt32 cnt = 0; cnt < mcfgStartup.uiNumVSMIdleTimingRegs; cnt++)
                {
                    // Each managed array must be at least as long as its count; a null array with
                    // a non-zero count throws NullReferenceException.
                    Marshal.StructureToPtr(cscfgStartup.pCfgVSMIdleTimingRegs[cnt], ptrSetting, false);
                    ptrSetting += Marshal.SizeOf(mfRegs);
                }
            }
            if (mcfgStartup.uiNumVSMLongExpTimingRegs != 0)
            {
                ptrSetting = Marshal.AllocCoTaskMem(Marshal.SizeOf(mfRegs) * (int)mcfgStartup.uiNumVSMLongExpTimingRegs);
                mcfgStartup.pCfgVSMLongExpTimingRegs = ptrSetting;
                for (UInt32 cnt = 0; cnt < mcfgStartup.uiNumVSMLongExpTimingRegs; cnt++)
                {
                    Marshal.StructureToPtr(cscfgStartup.pCfgVSMLongExpTimingRegs[cnt], ptrSetting, false);
                    ptrSetting += Marshal.SizeOf(mfRegs);
                }
            }
            if (mcfgStartup.uiNumOtherRegs != 0)
            {
                ptrSetting = Marshal.AllocCoTaskMem(Marshal.SizeOf(mfRegs) * (int)mcfgStartup.uiNumOtherRegs);
                mcfgStartup.pOtherRegs = ptrSetting;
                for (UInt32 cnt = 0; cnt < mcfgStartup.uiNumOtherRegs; cnt++)
                {
                    // pOtherRegs is always an array on the managed side, so a count of 0 skips
                    // this block and no pointer is written.
                    Marshal.StructureToPtr(cscfgStartup.pOtherRegs[cnt], ptrSetting, false);
                    ptrSetting += Marshal.SizeOf(mfRegs);
                }
            }
        }
        #endregion
    }
}
