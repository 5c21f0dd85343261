using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Timers;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using DraroTec.Model;
using CalteBex.Mvvm;


namespace DraroTec.ViewModel
{
    public class FliPro : ObservableProperties, IDisposable
    {
        #region Types

        public const int KILOBYTES = (1024);
        public const int MEGABYTES = (1048576);
        public const int GIGABYTES = (1073741824);
        public const int FPRO_USB_STRING_MAXLEN = (256);
        public const int FPRO_DEVICE_MAX_PATH_LENGTH = (1024);
        public const int FPRO_SENSOR_MODE_NAME_LENGTH = (32);
        public const int FENG_SERIAL_NUM_MAX_CHARS = (24);
        public const int FPRO_VERSION_STRING_MAXLEN = (32);

        public const int FPRO_MAX_CONNECTED_CAMERAS = (16);

        public const int DEFAULT_MIN_FRAME_POOL_COUNT = (10);
        public const int DEFAULT_MIN_TRACKING_FRAME_POOL_COUNT = (10);
        public const int FPRO_SENSOR_MAX_BINNING_AVAILABLE = (2048);


        public const int FPRO_DUMMYPIXELS_NUM = (8);
        public const string EMPTY_SERIAL_NUMBER = "0";
        public const string EMPTY_MODEL = "Unknown";

        public const string MICROLINE_ML50100_MODEL = "MicroLine ML50100";

        public const int MAX_IMAGE_WIDTH = 2048;
        public const int MAX_IMAGE_HEIGHT = 2048;
        public const int DEFAULT_IMAGE_WIDTH = 2048;
        public const int DEFAULT_IMAGE_HEIGHT = 2048;

        public const int TEMPERATURE_SCALE_FACTOR = 10;
        /// <summary>
        /// The gain values reported by the driver are divided by this factor. See SensorGain.
        /// </summary>
        public const double GAIN_SCALE_FACTOR = 1000.0;

        public const int MAX_PIXEL_DEPTH = 12;
        public const int DEFAULT_MAX_PIXEL_DEPTH = 12;
        public const int DEFAULT_PIXEL_DEPTH = 12;

        public const int MAX_FRAME_METADATA_BYTES = 156;
        public const int MAX_DUMMY_ROWS = 4094;
        public const int MAX_DUMMY_PIXELS = 8;
        /// <summary>
        /// 2048 image pixels plus 8 dummy pixels on each side give 2064 pixels per line.
        /// </summary>
        public const int MAX_LINE_PIXELS = 2064;

        /// <summary>
        /// 2048 rows of 2064 line pixels give 4,227,072 pixels.
        /// </summary>
        public const int MAX_LDR_IMAGE_PIXELS = 4227072;
        /// <summary>
        /// Twice the LDR count, since HDR carries two samples per pixel: 8,454,144.
        /// </summary>
        public const int MAX_HDR_IMAGE_PIXELS = 8454144;
        /// <summary>
        /// 12-bit pixels take 1.5 bytes each, so 4,227,072 pixels give 6,340,608 bytes.
        /// </summary>
        public const int MAX_LDR_IMAGE_BYTES = 6340608;
        /// <summary>
        /// The HDR pixel count at 1.5 bytes per pixel gives 12,681,216 bytes.
        /// </summary>
        public const int MAX_HDR_IMAGE_BYTES = 12681216;
        /// <summary>
        /// Image bytes plus the 156 metadata bytes give 6,340,764 bytes.
        /// </summary>
        public const int MAX_LDR_RAW_FRAME_BYTES = 6340764;
        /// <summary>
        /// HDR image bytes plus 156 metadata bytes give 12,681,372 bytes.
        /// </summary>
        public const int MAX_HDR_RAW_FRAME_BYTES = 12681372;

        public const int DEFAULT_PIXEL_WIDTH = 0;
        public const int DEFAULT_PIXEL_HEIGHT = 0;

        public const uint RAWCMD_MAX_HDRLENGTH = 16;
        public const uint RAWCMD_MAX_DATALENGTH = 256;
        /// <summary>
        /// The largest raw command is a 16-byte header plus 256 data bytes, 272 bytes in all.
        /// </summary>
        public const uint RAWCMD_MAX_TOTALLENGTH = (RAWCMD_MAX_HDRLENGTH + RAWCMD_MAX_DATALENGTH);

        /// <summary>
        /// The control register values are single bits: 1 is bit 0, 8 is bit 3 and 128 is bit 7.
        /// They can be OR'd together.
        /// </summary>
        public const uint FPRO_FPGA_CONTROLREG_ENABLECAPTURE  = 1;
        public const uint FPRO_FPGA_CONTROLREG_CANCELCAPTURE  = 8;
        public const uint FPRO_FPGA_CONTROLREG_LEDON          = 128;

        /// <summary>
        /// The configuration bits are bit 9, bit 8, bit 27 and bit 24.
        /// </summary>
        public const uint FPRO_FPGA_CONFIGREG_IMAGEDATA_ENABLE= 512;
        public const uint FPRO_FPGA_CONFIGREG_DUMMYPIXEL_ENABLE= 256;
        public const uint FPRO_FPGA_CONFIGREG_HDRMODE_ENABLE= 134217728;
        public const uint FPRO_FPGA_CONFIGREG_LDCMODE_ENABLE= 16777216;
            
        /// <summary>
        /// The test register values are bit 1 and bit 2.
        /// </summary>
        public const uint FPRO_FPGA_TESTREG_ENABLETESTPATTERN= 2;
        public const uint FPRO_FPGA_TESTREG_FORMAT_ROWTYPE   = 4;

        /// <summary>
        /// An all-ones mask selects every bit of a register for writing.
        /// </summary>
        public const uint FPRO_FPGA_WRITEALL_BITMASK = 0xFFFFFFFF;


        public const int MAX_STRING_LEN = (64);

        #endregion Types


        #region  Constants

        /// <summary>
        /// A handle value of -1 marks an unopened or closed device.
        /// </summary>
        public const int INVALID_HANDLE = (-1);

        #endregion Constants

        public enum FProConnection
        {
            FPRO_CONNECTION_USB = (0),
            FPRO_CONNECTION_FIBER = (1)
        }

        public enum FProUSBSpeed
        {
            FULLSPEED = 0,
            HIGHSPEED = 1,
            SUPERSPEED = 2,
        }

        public enum FPRODEVICETYPE
        {
            FPRO_CAM_DEVICE_TYPE_GSENSE400= 0x01000400,
            FPRO_CAM_DEVICE_TYPE_GSENSE2020=0x01002020,
            FPRO_CAM_DEVICE_TYPE_GSENSE4040=0x01004040,
            FPRO_CAM_DEVICE_TYPE_KODAK47051=0x02047051,
            FPRO_CAM_DEVICE_TYPE_KODAK29050=0x02029050,
            FPRO_CAM_DEVICE_TYPE_DC230_42=0x03023042,
            FPRO_CAM_DEVICE_TYPE_DC230_84=0x03023084,
        }

        public enum FliPixelDefect
		{
		    COLUMN  = 0x0000,
		    CLUSTER = 0x0010,
		    POINT_BRIGHT = 0x0020,
		    POINT_DARK = 0x0030,
		}

        public enum DBGLEVEL : int
        {
        	NONE    = 0,
        	ERROR,
        	WARNING,
        	INFO,
        	DEBUG,
        	TRACE,
        }
        /// <summary>
        /// USB_CAMERA and USB_FILTERWHEEL combine the bus bit with the device bit, so a domain can
        /// be tested with HasFlag for either part.
        /// </summary>
        [Flags]
        public enum DeviceDomain : int
        {
            NONE                = 0,
            USB                 = 0x0002,
            CAMERA              = 0x0100,
            FILTERWHEEL         = 0x0200,
            USB_CAMERA          = (USB | CAMERA),
            USB_FILTERWHEEL     = (USB | FILTERWHEEL),
        }

        public enum CameraType
        {
            UNKNOWN             = 0,
            GEN1                = 1,
            GEN2                = 2,
            FILE                = 10,
            GENERATED           = 11,
        }

        #region Type Extentions

        /// <summary>
        /// Each pin is its own bit, so a pin set is a mask from 0 to 15.
        /// </summary>
        [Flags]
        public enum FliIO : int
        {
            P0 = 0x1,
            P1 = 0x2,
            P2 = 0x4,
            P3 = 0x8,
        }
        /// <summary>
        /// Single-bit values, so several AUX pins can be OR'd into one mask.
        /// </summary>
        public enum FPROAUXIO
        {
            FPRO_AUXIO_1 = 0x01,
            FPRO_AUXIO_2 = 0x02,
            FPRO_AUXIO_3 = 0x04,
            FPRO_AUXIO_4 = 0x08,
        }
        public enum FPROAUXIO_DIR
        {
            FPRO_AUXIO_DIR_IN  = 0,
            FPRO_AUXIO_DIR_OUT = 1,
        }
        public enum FPROAUXIO_STATE
        {
            FPRO_AUXIO_STATE_LOW  = 0,
            FPRO_AUXIO_STATE_HIGH = 1,
        }
        public enum FPROAUXIO_EXPACTIVETYPE
        {
            FPRO_AUXIO_EXPTYPE_EXPOSURE_ACTIVE	      = 0,
            FPRO_AUXIO_EXPTYPE_GLOBAL_EXPOSURE_ACTIVE = 1,
            FPRO_AUXIO_EXPTYPE_FIRST_ROW_SYNC         = 2,
            FPRO_AUXIO_EXPTYPE_RESERVED               = 3,
        }

        public enum FPROBLACKADJUSTCHAN
        {
            FPRO_BLACK_ADJUST_CHAN_LDR = 0,
            FPRO_BLACK_ADJUST_CHAN_HDR = 1,
        }

        /// <summary>
        /// The stored byte is the register number. The values from 52 to 117 have no members.
        /// </summary>
        public enum FPROFPGAREG : byte
        {
	        FIRMWARE_REV		= 0,
	        SENSOR_1			= 1,
	        SENSOR_2			= 2,
	        SENSOR_3			= 3,
	        SENSOR_4			= 4,
	        SENSOR_5			= 5,
	        SENSOR_6			= 6,
	        SENSOR_7			= 7,
	        SENSOR_8			= 8,
	        CONTROL				= 9,
	        CONFIG				= 10,
	        RESETWP				= 11,
	        TEST				= 12,
	        RESERVED13			= 13,
	        FRAME_COUNT			= 14,
	        EXPOSURE_ROWS		= 15,
	        TPC_SELECT			= 16,
	        TBS_TX2				= 17,
	        TS_TRTS				= 18,
	        TAZ_VTZ				= 19,
	        TAB_CINITB			= 20,
	        TADR_CINITT			= 21,
	        TADS				= 22,
	        TWS					= 23,
	        SYNC_SYNC			= 24,
	        RS1_BLS1			= 25,
	        RS2_BLS2			= 26,
	        RST1_RESET			= 27,
	        RST2				= 28,
	        TINITO1_SAMB1		= 29,
	        TINITO2_SAMB2		= 30,
	        TINITE1_SAMT1		= 31,
	        TINITE2_SAMT2		= 32,
	        TSO1_READ1			= 33,
	        TSO2_READ2			= 34,
	        TSE1_CPC1			= 35,
	        TSE2_CPC2			= 36,
	        TAC1_TAC1			= 37,
	        TAC2_TAC2			= 38,
	        TRD1				= 39,
	        TRD2				= 40,
	        HDR1_HDR1			= 41,
	        HDR2				= 42,
	        HDR3				= 43,
	        TX1_TX1				= 44,
	        TX2_TX2				= 45,
	        TX3_TX3				= 46,
            ROW_FOT             = 47,

            READ_RESETCLOCKCOUNTS = 48,

	        START_ROWCOLUMNFRAME = 49,
	        STOP_ROWCOLUMNFRAME	 = 50,

	        NUMTRACKPERFRAME = 51,

	        SENSOR_READ1		= 118,
	        SENSOR_READ2		= 119,
	        SENSOR_READ3		= 120,
	        SENSOR_READ4		= 121,
	        SENSOR_READ5		= 122,
	        SENSOR_READ6		= 123,
	        SENSOR_READ7		= 124,
	        SENSOR_READ8		= 125,
	        SYSTEM_STATUS2		= 126,
	        SYSTEM_STATUS1		= 127,
        }

        /// <summary>
        /// The names carry C runtime error numbers and are used to label native codes in
        /// FliException.ToString. Value 26 has no member.
        /// </summary>
        protected enum ErrorNumber : int 
        {
        	EPERM           = 1,
        	ENOENT          = 2,
        	ESRCH           = 3,
        	EINTR           = 4,
        	EIO             = 5,
        	ENXIO           = 6,
        	E2BIG           = 7,
        	ENOEXEC         = 8,
        	EBADF           = 9,
        	ECHILD          = 10,
        	EAGAIN          = 11,
        	ENOMEM          = 12,
        	EACCES          = 13,
        	EFAULT          = 14,
        	ENOTBLK         = 15,
        	EBUSY           = 16,
        	EEXIST          = 17,
        	EXDEV           = 18,
        	ENODEV          = 19,
        	ENOTDIR         = 20,
        	EISDIR          = 21,
        	EINVAL          = 22,
        	ENFILE          = 23,
        	EMFILE          = 24,
        	ENOTTY          = 25,
        	EFBIG           = 27,
        	ENOSPC          = 28,
        	ESPIPE          = 29,
        	EROFS           = 30,
        	EMLINK          = 31,
        	EPIPE           = 32,
        	EDOM            = 33,
        	ERANGE          = 34,
        	EDEADLCK        = 35,
        	EDEADLK         = 36,
        	ERR037          = 37,
        	ENAMETOOLONG    = 38,
        	ENOLCK          = 39,
        	ENOSYS          = 40,
        	ENOTEMPTY       = 41,
        	EILSEQ          = 42,
        	STRUNCATE       = 80,
        	EADDRINUSE      = 100,
        	EADDRNOTAVAIL   = 101,
        	EAFNOSUPPORT    = 102,
        	EALREADY        = 103,
        	EBADMSG         = 104,
        	ECANCELED       = 105,
        	ECONNABORTED    = 106,
        	ECONNREFUSED    = 107,
        	ECONNRESET      = 108,
        	EDESTADDRREQ    = 109,
        	EHOSTUNREACH    = 110,
        	EIDRM           = 111,
        	EINPROGRESS     = 112,
        	EISCONN         = 113,
        	ELOOP           = 114,
        	EMSGSIZE        = 115,
        	ENETDOWN        = 116,
        	ENETRESET       = 117,
        	ENETUNREACH     = 118,
        	ENOBUFS         = 119,
        	ENODATA         = 120,
        	ENOLINK         = 121,
        	ENOMSG          = 122,
        	ENOPROTOOPT     = 123,
        	ENOSR           = 124,
        	ENOSTR          = 125,
        	ENOTCONN        = 126,
        	ENOTRECOVERABLE = 127,
        	ENOTSOCK        = 128,
        	ENOTSUP         = 129,
        	EOPNOTSUPP      = 130,
        	EOTHER          = 131,
        	EOVERFLOW       = 132,
        	EOWNERDEAD      = 133,
        	EPROTO          = 134,
        	EPROTONOSUPPORT = 135,
        	EPROTOTYPE      = 136,
        	ETIME           = 137,
        	ETIMEDOUT       = 138,
        	ETXTBSY         = 139,
        	EWOULDBLOCK     = 140,
        }

        public enum GainTable
        {
            LOW = 0,
            HIGH =1,
        }

        public enum Exposure_Hurtz
        {
            hur_12MHz = 0,
            hur_1_7MHz = 1,
        }

        public enum TESTIMAGEMODE
        {
            ROW                 = 0x00,
            COLUMN              = 0x01,
            OFF                 = 0xFF,
        }

        public enum FPRO_FRAME_TYPE
        {
            FPRO_FRAMETYPE_NORMAL = 0,
            FPRO_FRAMETYPE_DARK = 1,
            FPRO_FRAMETYPE_BIAS = 2,
            FPRO_FRAMETYPE_LIGHTFLASH = 3,
            FPRO_FRAMETYPE_DARKFLASH = 4,
        }

        [Flags]
        public enum FliFrameType : int
        {
            NORMAL = 0,
            FLAT = 100,

            DARK = 1,
            FLOOD = 2,
            RBI_FLUSH = 3,

            BIAS = 4,

            TDI_LIGHT = 5,
            TDI_DARK = 6,
        };

        [Flags]
        public enum FliFrameCount : int
        {
            SINGLE = 0,
            CONTINUOUS = 1,
            MULTIPLE = 2,
            STREAM_SINGLE = 3,
            STREAM_CONTINUOUS = 4,
            STREAM_MULTIPLE = 5,
        }

        public enum FPROSTREAMERSTATUS
        {
            FPRO_STREAMER_STOPPED_ERROR = (-1),
            FPRO_STREAMER_STOPPED = 0,
            FPRO_STREAMER_STREAMING = 1,
        }

        public enum FliFanSpeed : int
        {
            OFF = 0,
            ON = -1,
        }

        public enum FliBgFlush : int            // Background Framerate Clearing
        {             
            STOP = 0,   // Clearing of Device stops when exposure begins
            START = 1,  // Device continously cleared until exposure begins
        }

        public enum FliTriggerMode
        {
            EXTERNAL_LOW = 0,
            EXTERNAL_HIGH = 1,
            EXTERNAL_CONTROL_LOW = 2,
            EXTERNAL_CONTROL_HIGH = 3,
            INTERNAL = 4,
        }

        public enum FliShutterControl
        {
            CLOSE                  = 0,        // Close the shutter
            OPEN                   = 1,        // Open the shutter
            EXTERNAL_TRIGGER       = 2,        // Use External trigger of the shutter (Filter port on DLI camera)
            /// <summary>
            /// Shares the value 2 with EXTERNAL_TRIGGER. Converting 2 back to a name can yield
            /// either member.
            /// </summary>
            EXTERNAL_TRIGGER_LOW   = 2,        // Use External trigger of the shutter (Filter port on DLI camera)
            EXTERNAL_TRIGGER_HIGH  = 4,        // Use External trigger high of the shutter (Filter port on DLI camera)
            EXPOSURE_CONTROL       = 8,        // Auto Open and close the shutter for an exposure
        }

        public enum FliBayerPattern
        {
            NONE                = 0,  // No pattern i.e. monochrome
            RGGB                = 1,  // Red-Green 1-Green 2-Blue bayer
            GRBG                = 2,  // Green 1-Red-Blue-Green 2 bayer
            GBRG                = 3,  // Green 1-Blue-Red-Green 2 bayer
            BGGR                = 4,  // Blue-Green 1-Green 2-Red bayer
            GBGG_GGGR           = 5,  // Linescan sensor bayer
            TRUESENSE           = 6,  // True Sense pattern special case
        }

        public enum FliGPSState
        {
            FPRO_GPS_NOT_DETECTED = 0,
            FPRO_GPS_DETECTED_NO_SAT_LOCK = 1,
            FPRO_GPS_DETECTED_AND_SAT_LOCK = 2,

        }

        #endregion
        #region Type Classes
        /// <summary>
        /// CharSet.Unicode makes each ByValTStr length a count of UTF-16 characters. For example,
        /// 256 characters take 512 bytes. Field order and sizes must match the native layout
        /// exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPRODEVICEINFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FPRO_USB_STRING_MAXLEN)] public string cFriendlyName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FPRO_USB_STRING_MAXLEN)] public string cSerialNo;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FPRO_DEVICE_MAX_PATH_LENGTH)] public string cDevicePath;
            /// <summary>
            /// The enums are marshalled as 32-bit integers, so their numeric values must match the
            /// native definitions.
            /// </summary>
            [MarshalAs(UnmanagedType.I4)] public FProConnection eConnType;
            [MarshalAs(UnmanagedType.U4)] public UInt32 uiVendorId;
            [MarshalAs(UnmanagedType.U4)] public UInt32 uiProdId;
            [MarshalAs(UnmanagedType.I4)] public FProUSBSpeed USBSpeed;

            /// <summary>
            /// VID and PID are printed as four hex digits. For example, a vendor ID of 4660 prints
            /// as "1234".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(cFriendlyName);
                sb.Append(", VID " + uiVendorId.ToString("X4"));
                sb.Append(", PID " + uiProdId.ToString("X4"));
                sb.Append(", SN " + cSerialNo);
                return sb.ToString();
            }
        };

        /// <summary>
        /// ToString writes the model in double quotes, for example USB_CAMERA: name, "model".
        /// </summary>
        public struct FliDeviceId
        {
            public DeviceDomain Domain;

            public string Name;
            public string Model;

            public override string ToString()
            {
                return (Domain.ToString() + ": " + Name + ", " + '"' + Model + '"');
            }
        }

        /// <summary>
        /// Pack = 1 removes padding, so the two one-byte bools sit directly between the four-byte
        /// fields. The layout totals 78 bytes: 19 four-byte fields plus 2 bytes. Size is the first
        /// field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CAMERACAP
        {
            [MarshalAs(UnmanagedType.U4)] public UInt32       Size;                     // Size of this structure
            [MarshalAs(UnmanagedType.U4)] public UInt32       CapVersion;               // Version of the capability structure
            [MarshalAs(UnmanagedType.U4)] public UInt32       DeviceType;               // Specifies the camera model and its characteristics

            [MarshalAs(UnmanagedType.U4)] public UInt32       MaxPixelImageWidth;       // Max pixel width of sensor
            [MarshalAs(UnmanagedType.U4)] public UInt32       MaxPixelImageHeight;      // Max pixel height of sensor
            [MarshalAs(UnmanagedType.U4)] public UInt32       AvailablePixelDepths;     // Available pixel bit depths

            [MarshalAs(UnmanagedType.U4)] public UInt32       BinRatioTableSize;        // Number of entries in the binning ratio table
            [MarshalAs(UnmanagedType.U4)] public UInt32       BlackLevelMax;            // Maximum black level DAC count
            [MarshalAs(UnmanagedType.U4)] public UInt32       BlackSunMax;              // Maximum black sun DAC count
            [MarshalAs(UnmanagedType.U4)] public UInt32       LowGain;                  // Low gain in thousands
            [MarshalAs(UnmanagedType.U4)] public UInt32       HighGain;                 // High gain in thousands
            [MarshalAs(UnmanagedType.U4)] public UInt32       GlobalGain;               // Global gain in thousands

            [MarshalAs(UnmanagedType.U4)] public UInt32       RowScanTime;              // Time in nanoseconds per row
            [MarshalAs(UnmanagedType.U4)] public UInt32       DummyPixelNum;            // Number of dummy pixels output after row
            /// <summary>
            /// Marshalled as one byte each. Changing these to a four-byte bool would shift every
            /// later field.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)] public bool         HScanInvertable;          // Scan direction selectable
            [MarshalAs(UnmanagedType.U1)] public bool         VScanInvertable;          // Scan direction selectable

            [MarshalAs(UnmanagedType.U4)] public UInt32       NVStorageAvailable;       // Available NVStorage available

            [MarshalAs(UnmanagedType.U4)] public UInt32       PreFrameReferenceRows;    // The number of pre reference rows
            [MarshalAs(UnmanagedType.U4)] public UInt32       PostFrameReferenceRows;   // The number of pose reference rows

            [MarshalAs(UnmanagedType.U4)] public UInt32       MetaDataSize;             // The number of metadata bytes per frame
        };   

        [Serializable]
        public class FliException : Win32Exception
        {
            /// <summary>
            /// The base class takes the native error code and builds Message from the system text
            /// for that code.
            /// </summary>
            public FliException(int error, string caller)
                : base(error)
            {
                Caller = caller;
            }

            public string Caller
            {
                get;
                private set;
            }

            public override string ToString()
            {
                string sError = "FliException <" + ErrorCode.ToString("X") + ">\n";
                sError += Message + "\n";
                sError += "From: " + Source + " (" + Caller + ")\n";
                // The native code is cast to ErrorNumber. A code with no named member prints as
                // its number. ErrorCode above is the exception's HRESULT, not the native code.
                sError += "Native Error: " + NativeErrorCode.ToString() + ", (" + (ErrorNumber)NativeErrorCode + ")\n";
                sError += "StackTrace:\n" + StackTrace + "\n";

                return (sError);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPRODEVICEVERSIONS
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (FPRO_VERSION_STRING_MAXLEN))]
            public string FirmwareVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (FPRO_VERSION_STRING_MAXLEN))]
            public string FPGAVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (FPRO_VERSION_STRING_MAXLEN))]
            public string ControllerVersion;
        }

        public struct FliPixelSize
        {
            public FliPixelSize(double w, double h)
            {
                W = w;
                H = h;
            }

            public double W, H;

            public override string ToString()
            {
                return ("(" + W.ToString("0.###") + " x " + H.ToString("0.###") + ")");
            }
        }

        public struct FliPoint
        {
            public FliPoint(int x, int y)
            {
                X = x;
                Y = y;
            }
            public int X, Y;

            public override string ToString()
            {
                return ("[" + X.ToString() + "," + Y.ToString() + "]");
            }
        }

        public struct FliSize
        {
            public FliSize(int w, int h)
            {
                W = w;
                H = h;
            }
            public int W, H;

            public override string ToString()
            {
                return ("(" + W.ToString() + "x" + H.ToString() + ")");
            }
        }

        /// <summary>
        /// Corner form with both corners inside the region. FliRectangleWH is the origin-plus-size
        /// form, and the constructors convert between the two.
        /// </summary>
        public struct FliRectangle
        {
            public FliPoint UL;
         
            public FliPoint LR;

            public FliRectangle(FliPoint ul, FliPoint lr)
            {
                UL = ul;
                LR = lr;
            }
                public FliRectangle(int ulx, int uly, int lrx, int lry)
            {
                UL.X = ulx;
                UL.Y = uly;
                LR.X = lrx;
                LR.Y = lry;
            }
            /// <summary>
            /// LR is inclusive. For example, UL (10,20) with size 4x3 gives LR (13,22). A width or
            /// height of zero or less collapses that side to the single column or row at UL.
            /// </summary>
            public FliRectangle(FliPoint ul, FliSize wh)
            {
                UL = ul;
                if (wh.W > 0)
                    LR.X = UL.X + wh.W - 1;
                else
                    LR.X = UL.X;

                if (wh.H > 0) 
                    LR.Y = UL.Y + wh.H - 1;
                else
                    LR.Y = UL.Y;
            }
            /// <summary>
            /// Same inclusive conversion as the point-and-size constructor. A non-positive WH gives
            /// LR equal to UL on that axis.
            /// </summary>
            public FliRectangle(FliRectangleWH src)
            {
                UL = src.UL;
                if (src.WH.W > 0)
                    LR.X = UL.X + src.WH.W - 1;
                else
                    LR.X = UL.X;

                if (src.WH.H > 0) 
                    LR.Y = UL.Y + src.WH.H - 1;
                else
                    LR.Y = UL.Y;
            }

            public override string ToString()
            {
                return (UL.ToString() + LR.ToString());
            }
        }

        /// <summary>
        /// Origin-plus-size form of a region. W and H forward to WH, so setting either one changes
        /// WH in place.
        /// </summary>
        public struct FliRectangleWH
        {
            public FliPoint UL;

            public FliSize WH;

            public int W { get { return WH.W; } set { WH.W = value; } }
            public int H { get { return WH.H; } set { WH.H = value; } }

            public FliRectangleWH(FliPoint ul, FliSize wh)
            {
                UL = ul;
                WH = wh;
            }
            public FliRectangleWH(FliPoint ul, int w, int h)
            {
                UL = ul;
                WH.W = w;
                WH.H = h;
            }
            public FliRectangleWH(int ulx, int uly, int w, int h)
            {
                UL.X = ulx;
                UL.Y = uly;
                WH.W = w;
                WH.H = h;
            }
            /// <summary>
            /// Width and height are inclusive counts. UL (10,20) and LR (13,22) give 4x3, and UL
            /// equal to LR gives 1x1.
            /// </summary>
            public FliRectangleWH(FliPoint ul, FliPoint lr)
            {
                UL = ul;
                WH.W = lr.X - UL.X + 1;
                WH.H = lr.Y - UL.Y + 1;
            }
            /// <summary>
            /// Converting a rectangle built from a zero size gives 1 here, not 0, because the
            /// source collapsed to a single pixel.
            /// </summary>
            public FliRectangleWH(FliRectangle src)
            {
                UL = src.UL;
                WH.W = src.LR.X - UL.X + 1;
                WH.H = src.LR.Y - UL.Y + 1;
            }

            public override string ToString()
            {
                return (UL.ToString() + WH.ToString());
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SENSEMODE
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint Index;

            /// <summary>
            /// Fixed buffer of 32 UTF-16 characters. Longer names are truncated by the marshaller.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FPRO_SENSOR_MODE_NAME_LENGTH)]
            public string Name;

            public SENSEMODE(uint index, string name)
            {
                Index = index;
                Name = name;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CSFENG_CAMINFO
	    {
		    public uint uiDeviceType;				    // Type of the device e.g. DC826, DBizness, ect
		    public uint uiSerialNumLength;			    // Number of characters in the serial number not including the NULL char
		    public string wcSerialNumber;               // Unique serial number string      // [FENG_SERIAL_NUM_MAX_CHARS];
	    };

        /// <summary>
        /// Native layout of the startup block. The register lists are passed as pointers, with
        /// counts in the preceding fields. CSFENG_CAMSTARTUP holds the same data as managed arrays.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CAMSTARTUP
	    {
		    [MarshalAs(UnmanagedType.R8)] public double dblTemperatureSetPoint;       // Sets the sensor temperature
		    [MarshalAs(UnmanagedType.U4)] public uint uiCoolerDAC;		              // Sets the cooling power to the cooler
		    [MarshalAs(UnmanagedType.U4)] public uint uiFanPercent;                   // Sets the fan percent
		    [MarshalAs(UnmanagedType.Bool)] public bool bFanEnabled;                  // True turns on the fan

		    [MarshalAs(UnmanagedType.U4)] public uint uiHeaterPercent;                // Sets the percent of the heater for ice removal

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumVSMIdleTimingRegs;			// Number of VSM idle timing regs
		    [MarshalAs(UnmanagedType.U4)] public uint uiNumVSMLongExpTimingRegs;		// Number of VSM long exp timing regs

		    public System.IntPtr pCfgVSMIdleTimingRegs;     // [MFENG_MAXVSM_REGS];		// VSM idle timing regs
		    public System.IntPtr pCfgVSMLongExpTimingRegs;  // MFENG_MAXVSM_REGS];      // VSM long exposure time timing regs

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumOtherRegs;				    // Number of registers in the list below
		    public System.IntPtr pOtherRegs;                // [MFENG_MAXOTHER_REGS];	// Array of other registers

	    }; 

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGREG
	    {
		    [MarshalAs(UnmanagedType.U4)] public uint uiDevice;		// Device on the board (see FPROFPGA_XXX enums)
		    [MarshalAs(UnmanagedType.U4)] public uint uiRegister;		// Register on the device
		    [MarshalAs(UnmanagedType.U4)] public uint uiValue;			// Value to write
		    [MarshalAs(UnmanagedType.U4)] public uint uiMask;			// Bit mask to determine change bits
	    }; 

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGBLACK
	    {
		    [MarshalAs(UnmanagedType.U4)] public uint eChannel;		// Channel to set 0=LDR, 1=HDR
		    [MarshalAs(UnmanagedType.U4)] public uint uiValue;			// Value
	    }; 

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGGAIN
	    {
		    [MarshalAs(UnmanagedType.U4)] public uint uiValue;			            // Gain setting in thousands
		    [MarshalAs(UnmanagedType.U4)] public uint uiDeviceIndex;                // Device Index, 0 = Low, 1 = High, 2 = Global
	    }; 

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGIMAGEDAC
	    {
		    [MarshalAs(UnmanagedType.U4)] public uint uiChannel;		// DAC channel to apply the setting to (0-7)
		    [MarshalAs(UnmanagedType.U4)] public uint uiValue;			// Value
	    }; 

        /// <summary>
        /// Native layout of one sensor mode. The flags are one-byte values, and every list is a
        /// pointer with a separate count field. CSFENG_CFGMODES is the managed counterpart with
        /// arrays.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGMODES
	    {
		    /// <summary>
		    /// Embedded by value, so the 32-character mode name is part of this record's size.
		    /// </summary>
		    public FliPro.SENSEMODE modeInfo;                           // All modes must have mode info

		    /// <summary>
		    /// A single byte is used for each flag, which keeps it one byte wide in the native
		    /// layout.
		    /// </summary>
		    [MarshalAs(UnmanagedType.U1)] public byte bHDREnabled;		// TRUE specifies the high dynamic range pixel volts are used. FALSE specifies low dynamic range is used
		    [MarshalAs(UnmanagedType.U1)] public byte bLDCEnabled;		// For LDC cameras: TRUE LDC = MicroLine, FALSE = MaxCam

		    [MarshalAs(UnmanagedType.I4)] public int	iLowGainIndex;		// Specifies which gain steps to use for the PLL
		    [MarshalAs(UnmanagedType.I4)] public int	iHighGainIndex;		// Specifies which gain steps to use for the PLL
		    [MarshalAs(UnmanagedType.I4)] public int	iGlobalGainIndex;	// Specifies which gain steps to use for the PLL

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumBlackLevel;		// Number of programmed black level settings
		    public System.IntPtr pBlackLevel;               // [MFENG_MAXPHYSICAL_DACS];

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumBlackSun;		// Num of programmed black sun settings 
		    public System.IntPtr pBlackSun;                 // [MFENG_MAXPHYSICAL_DACS];	// Mode always must have a black sun setting

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumDACImage1;		// Number of elements in DAC image1 array
		    [MarshalAs(UnmanagedType.U4)] public uint uiNumDACImage2;		// Number of elements in DAC image2 array
		    
		    public System.IntPtr dacImage1;                                 // [DAC_IMAGE1_SIZE];
            public System.IntPtr dacImage2;                                 // [DAC_IMAGE2_SIZE];

                                                                            //
                                                                            // Sensor registers to be applied when switching to this mode  FPGA reg count = array indices
                                                                            // 49 or 51 FPGA regs          using num track per frame
                                                                            // 24:31 SENSOR_1:SENSOR_8
                                                                            // 32:47 TPC_SELECT:TSE2_CPC2 sub FPGA reg offset by 15            
                                                                            // 48:50 TAC1_TAC1:TAC2_TAC2  sub FPGA reg offset by 47            
                                                                            // 51-54 TRD1:TRD2            sub FPGA reg offset by 51            
                                                                            // 55-60 HDR1_HDR1:TX3_TX3    sub FPGA reg offset by 51+4          
                                                                            // 61    ROW_FOT              sub FPGA reg offset by 51+4+6        
                                                                            // 62-64 st ROWCOLUMFRAME     sub FPGA reg offset by 51+4+6+1      
                                                                            // 65    start exposure       sub FPGA reg offset by 51+4+6+1          
                                                                            // 66    READ_RESETCLOCKCOUNTS  sub FPGA reg offset by 51+4+6+1+1
                                                                            // 67    st ROWFRAME          sub FPGA reg offset by 51+4+6+1+1+1      
                                                                            // 68    st COLUMNFRAME       sub FPGA reg offset by 51+4+6+1+1+1+1    
                                                                            // 69    end ROWFRAME         sub FPGA reg offset by 51+4+6+1+1+1+1+1  
                                                                            // 70    end COLUMNFRAME      sub FPGA reg offset by 51+4+6+1+1+1+1+1+1
                                                                            // 72-124 none
                                                                            // 125-126 SYSTEM_STATUS2:SYSTEM_STATUS1

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumHSMIdleTimingRegs;	// If != 0 Number of EEPROM stored special regs for HSM idle timing
		    [MarshalAs(UnmanagedType.U4)] public uint uiNumHSMBinningTimingRegs;// If != 0 Number of EEPROM stored special regs for HSM Binning timing

		    public System.IntPtr pCfgHSMIdleTimingRegs;     //[MFENG_MAXHSM_REGS];		        // EEPROM stored special regs for HSM idle timing (0-31)
		    public System.IntPtr pCfgHSMBinningTimingRegs;  // [MFENG_MAXBINNINGSTEPS][MFENG_MAXHSM_REGS];	// EEPROM stored special regs for HSM Binning timing (0-31)

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumOtherRegs;			// If != 0 Number of EEPROM stored different regs for this sensor mode
		    public System.IntPtr pModeOtherRegs;            // [MFENG_MAXMODEOTHER_REGS];	// EEPROM stored mode different regs

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumAtoD1Regs;		// Num of 16 bit CfgAtoD regs per ADC Device
		    [MarshalAs(UnmanagedType.U4)] public uint uiNumAtoD2Regs;		
		    public System.IntPtr pCfgSensorAtoD1;           // [MFENG_MAXATOD1_REGS];	        // Array of 16 bit CfgAtoD regs per ADC Device
		    public System.IntPtr pCfgSensorAtoD2;           // [MFENG_MAXATOD2_REGS];	
	    };

        /// <summary>
        /// Managed-side form of the configuration. It carries arrays rather than pointers, so it is
        /// not the layout passed to native code.
        /// </summary>
        public struct CSFENG_CFGCAM
	    {
		    public CSFENG_CFGMODES[] modes; 
		    public uint uiNumModes;

		    public CSFENG_CAMSTARTUP cfgStartup;
		    public CSFENG_CAMINFO cfgCamInfo;
	    };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CSFENG_CAMSTARTUP
	    {
		    [MarshalAs(UnmanagedType.R8)] public double dblTemperatureSetPoint;       // Sets the sensor temperature
		    [MarshalAs(UnmanagedType.U4)] public uint uiCoolerDAC;                    // Sets the cooling power to the cooler
		    [MarshalAs(UnmanagedType.U4)] public uint uiFanPercent;                   // Sets the fan percent
		    [MarshalAs(UnmanagedType.Bool)] public bool bFanEnabled;                // True turns on the fan

		    [MarshalAs(UnmanagedType.U4)] public uint uiHeaterPercent;                // Sets the percent of the heater for ice removal

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumVSMIdleTimingRegs;			// Number of VSM idle timing regs
		    [MarshalAs(UnmanagedType.U4)] public uint uiNumVSMLongExpTimingRegs;		// Number of VSM long exp timing regs

		    public MFENG_CFGREG[] pCfgVSMIdleTimingRegs;	    //[FliPro.MFENG_MAXVSM_REGS];		// VSM idle timing regs
		    public MFENG_CFGREG[] pCfgVSMLongExpTimingRegs;     //[FliPro.MFENG_MAXVSM_REGS];		// VSM long exposure time timing regs

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumOtherRegs;				// Number of registers in the list below
		    public MFENG_CFGREG[] pOtherRegs;                   // [FliPro.MFENG_MAXOTHER_REGS];	// Array of other registers

	    };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CSFENG_CFGMODES
	    {
		    public FliPro.SENSEMODE modeInfo;			                        // All modes must have mode info


		    public bool bHDREnabled;				                        // TRUE specifies the high dynamic range pixel volts are used. FALSE specifies low dynamic range is used
		    public bool bLDCEnabled;				                        // For LDC cameras: TRUE LDC = MicroLine, FALSE = MaxCam


		    [MarshalAs(UnmanagedType.I4)]
            public int	iLowGainIndex;			                                // Specifies which gain steps to use for the PLL
		    [MarshalAs(UnmanagedType.I4)]
            public int	iHighGainIndex;			                                // Specifies which gain steps to use for the PLL
		    [MarshalAs(UnmanagedType.I4)]
            public int	iGlobalGainIndex;		                                // Specifies which gain steps to use for the PLL

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumBlackLevel;			// Number of programmed black level settings
		    public MFENG_CFGBLACK[] pBlackLevel;                               //[FliPro.MFENG_MAXPHYSICAL_DACS];

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumBlackSun;				// Num of programmed black sun settings 
		    public MFENG_CFGBLACK[] pBlackSun;                                 //[FliPro.MFENG_MAXPHYSICAL_DACS];	// Mode always must have a black sun setting

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumDACImage1;			// Number of elements in DAC image1 array
		    [MarshalAs(UnmanagedType.U4)] public uint uiNumDACImage2;			// Number of elements in DAC image2 array
		    public int[,] dacImage1;                                        //[FliPro.DAC_IMAGE1_SIZE];
		    public int[,] dacImage2;                                        // [FliPro.DAC_IMAGE2_SIZE];


		    // Sensor registers to be applied when switching to this mode  FPGA reg count = array indices
		    // 49 or 51 FPGA regs          using num track per frame
		    // 24:31 SENSOR_1:SENSOR_8
		    // 32:47 TPC_SELECT:TSE2_CPC2 sub FPGA reg offset by 15            
		    // 48:50 TAC1_TAC1:TAC2_TAC2  sub FPGA reg offset by 47            
		    // 51-54 TRD1:TRD2            sub FPGA reg offset by 51            
		    // 55-60 HDR1_HDR1:TX3_TX3    sub FPGA reg offset by 51+4          
		    // 61    ROW_FOT              sub FPGA reg offset by 51+4+6        
		    // 62-64 st ROWCOLUMFRAME     sub FPGA reg offset by 51+4+6+1      
		    // 65    start exposure       sub FPGA reg offset by 51+4+6+1          
		    // 66    READ_RESETCLOCKCOUNTS  sub FPGA reg offset by 51+4+6+1+1
		    // 67    st ROWFRAME          sub FPGA reg offset by 51+4+6+1+1+1      
		    // 68    st COLUMNFRAME       sub FPGA reg offset by 51+4+6+1+1+1+1    
		    // 69    end ROWFRAME         sub FPGA reg offset by 51+4+6+1+1+1+1+1  
		    // 70    end COLUMNFRAME      sub FPGA reg offset by 51+4+6+1+1+1+1+1+1
		    // 72-124 none
		    // 125-126 SYSTEM_STATUS2:SYSTEM_STATUS1

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumHSMIdleTimingRegs;	// If != 0 Number of EEPROM stored special regs for HSM idle timing
		    [MarshalAs(UnmanagedType.U4)] public uint uiNumHSMBinningTimingRegs;// If != 0 Number of EEPROM stored special regs for HSM Binning timing

		    public MFENG_CFGREG[] pCfgHSMIdleTimingRegs;        // [FliPro.MFENG_MAXHSM_REGS];		        // EEPROM stored special regs for HSM idle timing (0-31)
		    public MFENG_CFGREG[] pCfgHSMBinningTimingRegs;     // [FliPro.MFENG_MAXBINNINGSTEPS][FliPro.MFENG_MAXHSM_REGS];	// EEPROM stored special regs for HSM Binning timing (0-31)

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumOtherRegs;			// If != 0 Number of EEPROM stored different regs for this sensor mode
		    public MFENG_CFGREG[] pModeOtherRegs;               // [FliPro.MFENG_MAXMODEOTHER_REGS];	// EEPROM stored mode different regs

		    [MarshalAs(UnmanagedType.U4)] public uint uiNumAtoD1Regs;		// Num of 16 bit CfgAtoD regs per ADC Device
		    [MarshalAs(UnmanagedType.U4)] public uint uiNumAtoD2Regs;		
		    public MFENG_CFGREG[] pCfgSensorAtoD1;              // [FliPro.MFENG_MAXATOD1_REGS];	        // Array of 16 bit CfgAtoD regs per ADC Device
		    public MFENG_CFGREG[] pCfgSensorAtoD2;              //[FliPro.MFENG_MAXATOD2_REGS];	

	    };

        /// <summary>
        /// Native top-level configuration. pModes points to uiNumModes consecutive mode records.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGCAM
	    {
		    public IntPtr pModes;                           //MFENG_CFGMODES[];				// [FliPro.MFENG_MAXMODES];	
		    [MarshalAs(UnmanagedType.U4)] 
            public uint uiNumModes;

		    public MFENG_CAMSTARTUP cfgStartup;
		    public MFENG_CAMINFO cfgCamInfo;

	    };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CAMINFO
	    {
		    [MarshalAs(UnmanagedType.U4)] public uint uiDeviceType;				// Type of the device e.g. DC826, DBizness, ect
		    [MarshalAs(UnmanagedType.U4)] public uint uiSerialNumLength;			// Number of characters in the serial number not including the NULL char
		    /// <summary>
		    /// Fixed 24-character buffer. uiSerialNumLength gives the used length, without the
		    /// terminator.
		    /// </summary>
		    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (FENG_SERIAL_NUM_MAX_CHARS))] public string wcSerialNumber;	
	    };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPROSTREAMSTATS
        {
            [MarshalAs(UnmanagedType.U4)] public uint uiNumFrames;                        // Total number of frames so far
            /// <summary>
            /// A 64-bit count, so byte totals of long streams do not wrap.
            /// </summary>
            [MarshalAs(UnmanagedType.U8)] public ulong uiTotalBytes;                      // Total bytes transmitted
            [MarshalAs(UnmanagedType.R8)] public double dblDiskAvgMBPerSec;               // The average streaming rate
            [MarshalAs(UnmanagedType.R8)] public double dblDiskPeakMBPerSec;              // The peak streaming rate
            /// <summary>
            /// A negative value means the streamer stopped on an error, not by request.
            /// </summary>
            [MarshalAs(UnmanagedType.I4)] public FPROSTREAMERSTATUS iStatus;              // Current status of the streamer
            [MarshalAs(UnmanagedType.U4)] public UInt32 uiReserved;                  // Reserved for future use.

        };



        #endregion
        #region Classes
        /// <summary>
        /// Same pattern as the frame-type pair, for frame count selections.
        /// </summary>
        public class FliFrameCountNameValueClass
        {
            public FliFrameCountNameValueClass() { }
            public FliFrameCountNameValueClass(string name, FliFrameCount value)
            {
                Name  = name;
                Value = value;
            }

            public String Name
            {
            	get;
            	set;
            }

            public FliFrameCount Value
            {
            	get;
            	set;
            }

            public override string ToString()
            {
                return Name;
            }
        };
        /// <summary>
        /// Pairs a display name with a frame type for list binding. ToString returns only the name,
        /// which is what a list control shows.
        /// </summary>
        public class FliFrameTypeNameValueClass
        {
            public FliFrameTypeNameValueClass() { }
            public FliFrameTypeNameValueClass(string name, FliFrameType value)
            {
                Name  = name;
                Value = value;
            }

            public String Name
            {
            	get;
            	set;
            }

            public FliFrameType Value
            {
            	get;
            	set;
            }
            public override string ToString()
            {
                return Name;
            }
        };

        /// <summary>
        /// Generic name and integer pair for list binding. ToString returns the name.
        /// </summary>
        public class NameValuePair
        {
            public NameValuePair() { }
            public NameValuePair(string name, int value)
            {
                Name  = name;
                Value = value;
            }

            public String Name
            {
            	get;
            	set;
            }

            public int Value
            {
            	get;
            	set;
            }

            public override string ToString()
            {
                return Name;
            }
        };

        /// <summary>
        /// One selectable gain step. Index is its position in the gain list, and DacIndex is the
        /// physical DAC that must be written to apply it.
        /// </summary>
        public class SensorGain
        {
            private double _Gain = 0.0;

            public int Index {get; protected set;}      // Zero based index of the gain
            public int DacIndex { get; protected set; } // Every gain has to be set with a special physical DAC
            public double Gain
            {
                get { return _Gain; }
                // Name is regenerated with three decimals whenever Gain is set. Assigning Name
                // directly is kept only until the next Gain change.
                set { _Gain = value; Name = _Gain.ToString("0.000"); }
            }
            public string Name { get; set; } 

            public SensorGain()
            {
                Index = 0;
                DacIndex = 0;
                Gain = 0;
                Name = Gain.ToString("0.000"); 
            }

            public SensorGain(int index, double gain, int dacIndex)
            {
                Index = index;
                DacIndex = dacIndex;
                Gain = gain;
                Name = Gain.ToString("0.000"); 
            }

            /// <summary>
            /// The driver reports gain in thousandths. For example, 1500 becomes 1.5 and the
            /// display name "1.500".
            /// </summary>
            public SensorGain(int index, uint gain, int dacIndex)
            {
                Index = index;
                DacIndex = dacIndex;
                Gain = (double)gain / FliPro.GAIN_SCALE_FACTOR;
                Name = Gain.ToString("0.000"); 
            }
            
            public override string ToString()
            {
                return Name;
            }
        };

        public struct FliGainValue
        {
            public UInt32 uiValue;
            public int uiDeviceIndex;
        }

        public class BinRatio
        {
            public int Index { get; protected set; }

            public uint HBin { get; protected set; }
            public uint VBin { get; protected set; }

            /// <summary>
            /// Derived from ToString, so it always shows the horizontal and vertical factors as
            /// "h:v", for example "2:2".
            /// </summary>
            public string  Name {  get { return ToString(); } }

            /// <summary>
            /// The default is a 1:1 ratio at index 0, meaning no binning.
            /// </summary>
            public BinRatio()
                : this(0, 1, 1)
            {
            }

            public BinRatio(int index, uint hbin, uint vbin)
            {
                Index = index;
                HBin = hbin;
                VBin = vbin;
            }

            public override string ToString()
    	    {
    	        return (HBin.ToString() + ":" + VBin.ToString());
    	    }
        };
        #endregion
        #region WindowWrapper

        /// <summary>
        /// Adapts a raw handle or a WPF window to the Windows Forms owner interface, so Forms
        /// dialogs can be parented to a WPF window.
        /// </summary>
        public class WindowWrapper : System.Windows.Forms.IWin32Window
        {
            IntPtr _hwnd;
            
            public WindowWrapper(System.IntPtr handle)
            {
                _hwnd = handle;
            }

            /// <summary>
            /// WindowInteropHelper yields a zero handle until the WPF window has created its native
            /// source, so build this wrapper after the window is shown.
            /// </summary>
            public WindowWrapper(System.Windows.Window window)
            {
                _hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            }

            public IntPtr Handle
            {
                get { return _hwnd; }
            }
        }
        #endregion
        #region Vars

        public string LibVersion
        {
            get
            {
                // The builder is handed to the native call as a writable character buffer. The
                // length passed is the builder's capacity, not its current length.
                StringBuilder version = new StringBuilder(MAX_STRING_LEN);
                version.Append("0");
                ThrowOnError(NativeMethods.FPROCam_GetAPIVersion(version, (uint)version.Capacity));
                return (version.ToString());
            }
        }

        private string _DebugFile;
        public string DebugFile
        {
        	get { return _DebugFile; }
        	set { _DebugFile = value; }
        }

        private bool _DebugEnable = false;
        public bool DebugEnable
        {
            get { return _DebugEnable; }
            // The native level is set from the new enable flag and the current DebugLevel before
            // the field is stored. A failing status only produces a message box, so the field is
            // updated even when the native call failed.
            set { ThrowOnError(NativeMethods.FPRODebug_EnableLevel(value, DebugLevel), "DebugEnable"); _DebugEnable = value; }
        }

        private DBGLEVEL _DebugLevel = DBGLEVEL.NONE;
        public DBGLEVEL DebugLevel
        {
            get { return _DebugLevel; }
            // Mirrors the DebugEnable setter. The new level is sent together with the current
            // enable flag, so the two native settings always travel as a pair.
            set { ThrowOnError(NativeMethods.FPRODebug_EnableLevel(DebugEnable, value), "DebugLevel"); _DebugLevel = value; }
        }

        private bool isDisposed = false;

        #endregion Vars

        #region Methods

        protected FliPro()
        {
        }

        /// <summary>
        /// The finalizer passes false, so only the disposed flag is set on this path and OnDispose
        /// is skipped.
        /// </summary>
        ~FliPro()
        {
            Dispose(false);
        }

        /// <summary>
        /// Every exception from the native write is swallowed, including a missing library, so
        /// logging can never break the calling code.
        /// </summary>
        public void DebugLog(DBGLEVEL level, string message)
        {
            try
            {
                NativeMethods.FPRODebug_Write(level, message);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Any negative status is shown in a message box that names the calling member. Zero and
        /// positive statuses pass silently. No exception is raised, so the caller keeps running
        /// after a failed native call and must not assume it succeeded.
        /// </summary>
        protected void ThrowOnError(int status, [CallerMemberName] string callerName = "")
        {
            if (status < 0)
            {
                System.Windows.MessageBox.Show("Error encountered in: " + callerName + "\nStatus = " + status);
            }
        }

        public static string ExceptionToString(Exception ex)
        {
            string sError = "Exception \n";
            sError += ex.Message + "\n";
            sError += "From: " + ex.Source;
            sError += "Base Exception: " + ex.GetBaseException().Message + "\n";
            sError += "StackTrace:\n";
            sError += ex.StackTrace + "\n";
            return (sError);
        }

        /// <summary>
        /// Runs the release steps once. A second call, or a call after the finalizer, does nothing
        /// because isDisposed is already set. OnDispose runs only when disposing is true, so the
        /// finalizer path never calls into derived-class cleanup that may touch other managed
        /// objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    OnDispose();
                }

                isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Override point for derived classes. It is called at most once, and only from an explicit
        /// Dispose call, never from the finalizer.
        /// </summary>
        protected virtual void OnDispose()
        {
        }

        #endregion Methods

    };   // end of 'FliPro' class definition

}  // end of DraroTec.ViewModel Namespace
