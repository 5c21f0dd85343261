using System;
using System.ComponentModel;
using System.Text;
using CalteBex.Mvvm;
using System.Runtime.InteropServices;
using System.Windows.Interop;

/* Notes 
 *   -- native dll must be in the same directory as this library and the calling .exe
 *      
 */
namespace DrataNo
{
    //=========================================================================
    public class FliPro : ObservableProperties, IDisposable
    {
        #region Constants

        public const int KILOBYTES = 1024;
        /// <summary>
        /// 2^20. Both this and GIGABYTES (2^30) fit in int, but 2 * GIGABYTES exceeds int.MaxValue,
        /// so widen to long before multiplying.
        /// </summary>
        public const int MEGABYTES = 1048576; // 1024 * 1024
        public const int GIGABYTES = 1073741824; // 1024 * 1024 *  1024

        /// maximum unicode string length of usb string fields
        public const int FPRO_USB_STRING_MAXLEN = 256;

        /// maximum unicode string length of device path fields
        public const int FPRO_DEVICE_MAX_PATH_LENGTH = 1024;

        /// maximum unicode string length of device mode name
        public const int FPRO_SENSOR_MODE_NAME_LENGTH = 32;

        /// <summary>
        /// maximum length of serial number string
        /// </summary>
        public const int FENG_SERIAL_NUM_MAX_CHARS = 24;

        /// maximum number of binning table entries
        public const int FENG_BINNING_TABLE_MAX = 256;

        /// maximum length of product name string
        public const int FENG_PRODUCT_NAME_MAX_CHARS = 64;


        /// maximum length of version string
        public const int FPRO_VERSION_STRING_MAXLEN = 32;

        /// maximum number of cameras connected at one time   
        public const int FPRO_MAX_CONNECTED_CAMERAS = 16;


        public const int DEFAULT_MIN_FRAME_POOL_COUNT = 10;
        public const int DEFAULT_MIN_TRACKING_FRAME_POOL_COUNT = 10;

        /// maximum binning key values, displayed from x1 to xN
        public const int FPRO_SENSOR_MAX_BINNING_AVAILABLE = 2048;

        /// number of dummy pixel per row as scanned by FPGA
        public const int FPRO_DUMMYPIXELS_NUM = 8;

		public const string EMPTY_SERIAL_NUMBER = "0";
		/// <summary>
		/// Also the fallback text of GetPixelFormatName, so changing it changes both.
		/// </summary>
		public const string EMPTY_MODEL = "Unknown";
        public const string MICROLINE_ML50100_MODEL = "MicroLine ML50100";

		/// Maximum image size
		public const int MAX_IMAGE_WIDTH = 2048;             // Max binned camera image width
		public const int MAX_IMAGE_HEIGHT = 2048;            // Max binned camera image height

        /// default image size to use with FliCam
        public const int DEFAULT_IMAGE_WIDTH = 2048;
        public const int DEFAULT_IMAGE_HEIGHT = 2048;

        /// temperature comes from camera in 10ths of degree Celsius
        public const int TEMPERATURE_SCALE_FACTOR = 10;

        /// gain comes from camera in milli-DAC units
        public const double GAIN_SCALE_FACTOR = 1000.0;

        /// maximum pixel bit depth supported by electronic design
        public const int MAX_PIXEL_DEPTH = 16;

        /// default maximum pixel bit depth 
        public const int DEFAULT_MAX_PIXEL_DEPTH = 12;

        /// default pixel bit depth on startup
        public const int DEFAULT_PIXEL_DEPTH = 12;                      

		/// maximum size of metadata pre-header (U16...268,U24...156)       
		public const int MAX_FRAME_METADATA_BYTES = 156;     

		/// size of row dummy pixels as leading data (U16...16, U24...8)
		public const int MAX_DUMMY_ROWS = 4094;              // Max resulting image with all dummy rows (MAX+2)
		public const int MAX_DUMMY_PIXELS = 8;               // Max dummy pixels prepende to each row of image data (uint16's)
		public const int MAX_LINE_PIXELS = 2064;             // Max line pixel count resulting from returned readout (MAX + DUMMY)

		public const int MAX_LDR_IMAGE_PIXELS = 4227072;     // Max LDR image pixel count, MAX_LINE_PIXELS * (MAX_HEIGHT + MAX_DUMMY_ROWS)
		/// <summary>
		/// Twice the LDR count: 2 * 4,227,072.
		/// </summary>
		public const int MAX_HDR_IMAGE_PIXELS = 8454144;     // Max image pixel count (LDR + HDR)

		/// <summary>
		/// 4,227,072 pixels at 2 bytes per 16-bit pixel give 8,454,144. These sizes are literals,
		/// not expressions, so editing one constant does not update the others.
		/// </summary>
		public const int MAX_LDR_IMAGE_BYTES = 8454144;      // Max LDR pixel bytes (MAX_LDR_IMAGE_PIXELS * 2)
		/// <summary>
		/// 8,454,144 * 2 = 16,908,288, still well inside int.
		/// </summary>
		public const int MAX_HDR_IMAGE_BYTES = 16908288;     // Max HDR pixel bytes (MAX_HDR_IMAGE_PIXELS * 2)

		/// <summary>
		/// 8,454,144 image bytes plus 156 metadata bytes = 8,454,300.
		/// </summary>
		public const int MAX_LDR_RAW_FRAME_BYTES = 8454300;  // Max raw bytes returned by camera (LDR) (MAX_LDR_IMAGE_BYTES + MAX_FRAME_METADATA_BYTES)
		/// <summary>
		/// 16,908,288 image bytes plus 156 metadata bytes = 16,908,444.
		/// </summary>
		public const int MAX_HDR_RAW_FRAME_BYTES = 16908444; // Max raw bytes returned by camera (HDR) (MAX_HDR_IMAGE_BYTES + MAX_FRAME_METADATA_BYTES)

		/// maximum pixel dimensions that can be contained in an flicam raw image
		public const int DEFAULT_PIXEL_WIDTH = 0;    // Default image pixel width is entire array.. portion of image exposed in subarray
		public const int DEFAULT_PIXEL_HEIGHT = 0;   // Default image pixel height is entire array.. portion of image exposed in subarray

        /// <summary>
        /// maximum size of any command data header
        /// </summary>
        public const uint RAWCMD_MAX_HDRLENGTH = 16;
        /// <summary>
        /// maximum size of data portion of any individual raw command
        /// </summary>
        public const uint RAWCMD_MAX_DATALENGTH = 256;
        /// <summary>
        /// maximum size of overall raw command and header together
        /// </summary>
        public const uint RAWCMD_MAX_TOTALLENGTH = 272; // RAWCMD_MAXHDRLENGTH + RAWCMD_MAXDATALENGTH;


		/// without knowledge of the image's black surround, you have to guess at the middle data value
        public const int MAXDATAVALUE = 65535;

        /// flicam capabilities extension library bitfields
        public const uint FPROCAP_IMAGE_HORIZONTAL_INVERTABLE = 0x00010000; // as camera part of the library
        /// <summary>
        /// Horizontal and vertical use different bits, 16 and 0, so one capability word carries
        /// both; test each with its own mask.
        /// </summary>
        public const uint FPROCAP_IMAGE_VERTICAL_INVERTABLE = 0x00000001;

        // used with FPRODebug_Log  and bitmapped
        public const uint FLIDEBUG_NONE = 0x00;
        public const uint FLIDEBUG_ERROR = 0x01;
        public const uint FLIDEBUG_WARN = 0x02;
        public const uint FLIDEBUG_INFO = 0x04;
        public const uint FLIDEBUG_REGRW = 0x08;
        public const uint FLIDEBUG_DEBUG = 0x10;
        public const uint FLIDEBUG_TRACE = 0x20;
        /// <summary>
        /// The OR of the six level bits 0x01 to 0x20; a new level bit must be added here as well.
        /// </summary>
        public const uint FLIDEBUG_ALL = 0x3F;

        // fpga fields in register words / bit settings
        public const uint FPRO_FPGA_CONTROLREG_ENABLECAPTURE = 0x00000001;
        public const uint FPRO_FPGA_CONTROLREG_CANCELCAPTURE = 0x00000008;
        public const uint FPRO_FPGA_CONTROLREG_LEDON = 0x00000080;

        /// only used by PSOC firmware
        public const uint FPRO_FPGA_CONFIGREG_IMAGEDATA_ENABLE = (0x1 << 9);
        /// <summary>
        /// Shifting an int 1 up to bit 27 stays positive, so the result converts to const uint. A
        /// shift to bit 31 would need 1u.
        /// </summary>
        public const uint FPRO_FPGA_CONFIGREG_DUMMYPIXEL_ENABLE = (0x1 << 8);
        public const uint FPRO_FPGA_CONFIGREG_HDRMODE_ENABLE = (0x1 << 27);
        public const uint FPRO_FPGA_CONFIGREG_LDCMODE_ENABLE = (0x1 << 24);

        /// bitmapped fields
        public const uint FPRO_FPGA_TESTREG_ENABLETESTPATTERN = 0x00000002;
        public const uint FPRO_FPGA_TESTREG_FORMAT_ROWTYPE = 0x00000004;

        /// special write-all bitmask which causes FPROFPGA_RegisterWriteBits to do a
        /// write of the entire register to value instead of just bits
        public const uint FPRO_FPGA_WRITEALL_BITMASK = 0xFFFFFFFF;

        /// maximum length of strings returned by the library
        public const int MAX_STRING_LEN = 64;

        /// invalid device handle
        public const int INVALID_HANDLE = -1;

        /// legacy io port value that drives no output pin
        public const int FLI_OUTPIN_NONE = 0x00;

        #endregion

        #region Enumerations

        /// <summary>
        /// connection method to camera - currently both USB and 10gbit Ethernet
        /// </summary>
        public enum FProConnection
        {
            /// camera is connected to host via USB interface
            FPRO_CONNECTION_USB = 0,
            /// camera is connected to host via 10gbit Ethernet
            FPRO_CONNECTION_FIBER = 1,
            /// camera is connected to host via 10/1 gbit Ethernet IP Network
            FPRO_CONNECTION_IPNETWORK = 2
        }

        /// <summary>
        /// used in FliCam_GetDeviceType
        /// </summary>
        public enum CameraType
        {
            /// <summary>
            /// FILE and GENERATED are 10 and 11, leaving 3 to 9 unused.
            /// </summary>
            UNKNOWN = 0,
            GEN1 = 1, // keep this since it is tacked into the file - GSENSE400_BI
            GEN2 = 2,
            FILE = 10,
            GENERATED = 11
        }

        // Status/Error Codes for DLL.  Identical to system errno.h file.
        protected enum ErrorNumber
        {
            /// <summary>
            /// Used by FliException.ToString only to name native errors. A number in a gap, such as
            /// 26 or 43 to 79, prints as digits.
            /// </summary>
            EPERM = 1,
            ENOENT = 2,
            ESRCH = 3,
            EINTR = 4,
            EIO = 5,
            ENXIO = 6,
            E2BIG = 7,
            ENOEXEC = 8,
            EBADF = 9,
            ECHILD = 10,
            EAGAIN = 11,
            ENOMEM = 12,
            EACCES = 13,
            EFAULT = 14,
            ENOTBLK = 15,
            EBUSY = 16,
            EEXIST = 17,
            EXDEV = 18,
            ENODEV = 19,
            ENOTDIR = 20,
            EISDIR = 21,
            EINVAL = 22,
            ENFILE = 23,
            EMFILE = 24,
            ENOTTY = 25,
            EFBIG = 27,
            ENOSPC = 28,
            ESPIPE = 29,
            EROFS = 30,
            EMLINK = 31,
            EPIPE = 32,
            EDOM = 33,
            ERANGE = 34,
            EDEADLCK = 35,
            EDEADLK = 36,
            ERR037 = 37,
            ENAMETOOLONG = 38,
            ENOLCK = 39,
            ENOSYS = 40,
            ENOTEMPTY = 41,
            EILSEQ = 42,

            STRUNCATE = 80,

            EADDRINUSE = 100,
            EADDRNOTAVAIL = 101,
            EAFNOSUPPORT = 102,
            EALREADY = 103,
            EBADMSG = 104,
            ECANCELED = 105,
            ECONNABORTED = 106,
            ECONNREFUSED = 107,
            ECONNRESET = 108,
            EDESTADDRREQ = 109,
            EHOSTUNREACH = 110,
            EIDRM = 111,
            EINPROGRESS = 112,
            EISCONN = 113,
            ELOOP = 114,
            EMSGSIZE = 115,
            ENETDOWN = 116,
            ENETRESET = 117,
            ENETUNREACH = 118,
            ENOBUFS = 119,
            ENODATA = 120,
            ENOLINK = 121,
            ENOMSG = 122,
            ENOPROTOOPT = 123,
            ENOSR = 124,
            ENOSTR = 125,
            ENOTCONN = 126,
            ENOTRECOVERABLE = 127,
            ENOTSOCK = 128,
            ENOTSUP = 129,
            EOPNOTSUPP = 130,
            EOTHER = 131,
            EOVERFLOW = 132,
            EOWNERDEAD = 133,
            EPROTO = 134,
            EPROTONOSUPPORT = 135,
            EPROTOTYPE = 136,
            ETIME = 137,
            ETIMEDOUT = 138,
            ETXTBSY = 139,
            EWOULDBLOCK = 140
        }

        //
        public enum FPRO_PIXEL_FORMAT
        {
            PFORMAT_MONO8 = 0,
            PFORMAT_BAYER8_GRBG = 1,
            PFORMAT_BAYER8_RGGB = 2,
            PFORMAT_BAYER8_GBRG = 3,
            PFORMAT_BAYER8_BGGR = 4,
            PFORMAT_MONO10_PACKED_MSFIRST = 5,
            PFORMAT_BAYER10_GRBG_PACKED_MSFIRST = 6,
            PFORMAT_BAYER10_RGGB_PACKED_MSFIRST = 7,
            PFORMAT_BAYER10_GBRG_PACKED_MSFIRST = 8,
            PFORMAT_BAYER10_BGGR_PACKED_MSFIRST = 9,
            PFORMAT_MONO12_KEPLER = 10,
            PFORMAT_MONO12_PACKED = 11,
            PFORMAT_BAYER12_GRBG_PACKED = 12,
            PFORMAT_BAYER12_RGGB_PACKED = 13,
            PFORMAT_BAYER12_GBRG_PACKED = 14,
            PFORMAT_BAYER12_BGGR_PACKED = 15,
            PFORMAT_MONO12_PACKED_MSFIRST = 16,
            PFORMAT_BAYER12_GRBG_PACKED_MSFIRST = 17,
            PFORMAT_BAYER12_RGGB_PACKED_MSFIRST = 18,
            PFORMAT_BAYER12_GBRG_PACKED_MSFIRST = 19,
            PFORMAT_BAYER12_BGGR_PACKED_MSFIRST = 20,
            PFORMAT_MONO16_KEPLER = 21,
            PFORMAT_MONO16 = 22,
            PFORMAT_MONO16_MSFIRST = 23,
            PFORMAT_YUV422 = 24,
            PFORMAT_BAYER16_GRBG = 25,
            PFORMAT_BAYER16_RGGB = 26,
            PFORMAT_BAYER16_GBRG = 27,
            PFORMAT_BAYER16_BGGR = 28,
            PFORMAT_RGB24 = 29,
            PFORMAT_RGB24_NON_DIB = 30,
            PFORMAT_BGR24 = 31,
            PFORMAT_RGBA = 32,
            PFORMAT_BGRA = 33,
            PFORMAT_ARGB = 34,
            PFORMAT_ABGR = 35,
            PFORMAT_RGB48 = 36,
            PFORMAT_RGB48_DIB = 37,
            PFORMAT_STOKES4_12 = 38,
            PFORMAT_POLAR4_12 = 39,
            PFORMAT_POLAR_RAW4_12 = 40,
            PFORMAT_HSV4_12 = 41,
            PFORMAT_UNKNOWN = 42
        }
        /// <summary>
        /// Any format without its own case returns EMPTY_MODEL, including PFORMAT_UNKNOWN and
        /// numbers outside the enum, so the result is never null. The text is only a display label;
        /// "MSF" marks the _MSFIRST formats.
        /// </summary>
        public string GetPixelFormatName(FPRO_PIXEL_FORMAT format)
        {
            string pixformat = FliPro.EMPTY_MODEL;
            switch (format)
            {
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_MONO8:
                    pixformat = "Mono 8"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER8_GRBG:
                    pixformat = "Bayer 8 GRBG"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER8_RGGB:
                    pixformat = "Bayer 8 RGGB"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER8_GBRG:
                    pixformat = "Bayer 8 GBRG"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER8_BGGR:
                    pixformat = "Bayer 8 BGGR"; break;


                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_MONO10_PACKED_MSFIRST:
                    pixformat = "Mono 10"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER10_GRBG_PACKED_MSFIRST:
                    pixformat = "Bayer 10 GRBG MSF"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER10_RGGB_PACKED_MSFIRST:
                    pixformat = "Bayer 10 RGGB MSF"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER10_GBRG_PACKED_MSFIRST:
                    pixformat = "Bayer 10 GBRG MSF"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER10_BGGR_PACKED_MSFIRST:
                    pixformat = "Bayer 10 BGGR MSF"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_MONO12_PACKED:
                    pixformat = "Mono 12"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER12_GRBG_PACKED:
                    pixformat = "Bayer 12 GRBG"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER12_RGGB_PACKED:
                    pixformat = "Bayer 12 RGGB"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER12_GBRG_PACKED:
                    pixformat = "Bayer 12 GBRG"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER12_BGGR_PACKED:
                    pixformat = "Bayer 12 BGGR"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_MONO12_PACKED_MSFIRST:
                    pixformat = "Mono 12 MSF"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER12_GRBG_PACKED_MSFIRST:
                    pixformat = "Bayer 12 GRBG MSF"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER12_RGGB_PACKED_MSFIRST:
                    pixformat = "Bayer 12 RGGB MSF"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER12_GBRG_PACKED_MSFIRST:
                    pixformat = "Bayer 12 GBRG MSF"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER12_BGGR_PACKED_MSFIRST:
                    pixformat = "Bayer 12 BGGR MSF"; break;


                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_MONO16:
                    pixformat = "Mono 16"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_MONO16_MSFIRST:
                    pixformat = "Mono 16 MSF"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_YUV422:
                    pixformat = "YUV422"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER16_GRBG:
                    pixformat = "Bayer 16 GRBG"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER16_RGGB:
                    pixformat = "Bayer 16 RGGB"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER16_GBRG:
                    pixformat = "Bayer 16 GBRG"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BAYER16_BGGR:
                    pixformat = "Bayer 16 BGGR"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_RGB24:
                    pixformat = "RGB24"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_RGB24_NON_DIB:
                    pixformat = "RGB24 Non Dib"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BGR24:
                    pixformat = "BGR24"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_RGBA:
                    pixformat = "RGBA"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_BGRA:
                    pixformat = "BGRA"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_ARGB:
                    pixformat = "ARGB"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_ABGR:
                    pixformat = "ABGR"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_RGB48:
                    pixformat = "RGB48"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_RGB48_DIB:
                    pixformat = "RGB48 Dib"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_STOKES4_12:
                    pixformat = "Stokes4 12"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_POLAR4_12:
                    pixformat = "Polar4 12"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_POLAR_RAW4_12:
                    pixformat = "Polare Raw4 12"; break;
                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_HSV4_12:
                    pixformat = "HSV4 12"; break;

                case DrataNo.FliPro.FPRO_PIXEL_FORMAT.PFORMAT_UNKNOWN:
                default:
                    pixformat = FliPro.EMPTY_MODEL;
                    break;
            }
            return pixformat;
        }
        public enum FPRO_IMAGE_FORMAT
        {
            /// <summary>
            /// IFORMAT_NONE and IFORMAT_RCD share the value 0. A stored 0 cannot say which was
            /// meant, and ToString may print either name.
            /// </summary>
            IFORMAT_NONE = 0,
            IFORMAT_RCD = 0, // deprecated
            IFORMAT_TIFF = 1,
            IFORMAT_FITS = 2
        }


        /// <summary>
        /// Values run 0 to 4 in declaration order, so inserting a member renumbers the ones after
        /// it.
        /// </summary>
        public enum FPRO_FRAME_TYPE
        {
            FPRO_FRAMETYPE_NORMAL = 0,
            FPRO_FRAMETYPE_DARK,
            FPRO_FRAMETYPE_BIAS,
            FPRO_FRAMETYPE_LIGHTFLASH,
            FPRO_FRAMETYPE_DARKFLASH
        }

        public enum FPRO_HWMERGEFRAMES
        {
            /// <summary>
            /// acquire both frame types
            /// </summary>
            HWMERGE_FRAME_BOTH = 0,
            /// <summary>
            /// only acquire LDR (low dynamic range) or normal sensor readout frame
            /// </summary>
            HWMERGE_FRAME_LOWONLY = 1,
            /// <summary>
            /// only acquire HDR (high dynamic range) frame
            /// </summary>
            HWMERGE_FRAME_HIGHONLY = 2
        }

        /// <summary>
        /// Every member after FPROCAP_DEVICE_TYPE is numbered implicitly from 1 to 15, and
        /// FPROCAP_NUM = 16 is the count. Inserting or reordering a member shifts every later
        /// selector sent to the native library. In the FPROCAP_PIXEL_BIT_DEPTHS result, bit n
        /// stands for depth 8 + n, so 0x110 means 12 and 16 bits.
        /// </summary>
        public enum FPROCAPS
        {
            /// <summary>
            /// HWORD Capability Selector
            /// </summary>
            FPROCAP_DEVICE_TYPE = 0,

            /// <summary>
            /// size of each frame buffer's meta header
            /// </summary>
            FPROCAP_META_DATA_SIZE,
            /// <summary>
            /// maximum image pixels possible for camera frame (including dummy pixels)
            /// </summary>
            FPROCAP_MAX_PIXEL_WIDTH,
            /// <summary>
            /// maximum image rows possible for camera frame (including framing rows)
            /// </summary>
            FPROCAP_MAX_PIXEL_HEIGHT,
            /// <summary>
            /// returned bits set for available bit depths cameras support
            ///  (bit0=8, bit1=9, bit2=10, bit3=11, bit4=12, bit5=13, bit6=14, bit7=15, bit8=16) 
            /// </summary>
            FPROCAP_PIXEL_BIT_DEPTHS,
            /// <summary>
            /// Size of the available binning table (FPROCAP_x selector)
            /// </summary>
            FPROCAP_BINNING_TABLE_SIZE,
            /// <summary>
            /// maximum possible black level offset value
            /// </summary>
            FPROCAP_BLACK_LEVEL_MAX,
            /// <summary>
            ///  maximum possible black sun offset value
            /// </summary>
            FPROCAP_BLACK_SUN_MAX,
            /// <summary>
            /// size of the table of possible low gain settings
            /// </summary>
            FPROCAP_LOW_GAIN_TABLE_SIZE,
            /// <summary>
            /// size of the table of possible high gain settings
            /// </summary>
            FPROCAP_HIGH_GAIN_TABLE_SIZE,
            /// <summary>
            /// lowest possible scan rate in nanoseconds
            /// </summary>
            FPROCAP_ROW_SCAN_TIME,
            /// <summary>
            /// bitmap of row dummy pixel placement in image return readout
            /// </summary>
            FPROCAP_ROW_REFERENCE_PIXELS,
            /// <summary>
            /// bitmap of frame leading and trailing reference rows added to image return
            /// </summary>
            FPROCAP_FRAME_REFERENCE_ROWS,
            /// <summary>
            /// identifies whether camera supports vertical and horizontal scan reversal,
            /// bit31 is set if library implements horizontal reverse, bit0 if vertial reverse
            /// Used with FliCam_SetImageReverseX/Y functions
            /// </summary>
            FPROCAP_IMAGE_INVERTABLE,
            /// <summary>
            /// actual space available for general FLash memory storage operations
            /// </summary>
            FPROCAP_NV_STORAGE_AVAILABLE,
            /// <summary> determines whether camera supports merging reference frames or not </summary>
            FPROCAP_MERGE_REFERENCE_FRAMES_SUPPORTED,
            /// <summary>
            /// sentinel
            /// </summary>
            FPROCAP_NUM

        }

        /// <summary>
        /// Speed/Type specific interface information
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct FPROCONINFO
        {
            /// Camera connection scheme
            [FieldOffset(0)]
            public FProConnection eConnType; 

            /// <summary>
            /// Offsets are fixed by hand and must match the native layout. They assume a 4-byte
            /// eConnType, which holds because FProConnection's underlying type is int.
            /// </summary>
            [FieldOffset(4)]
            public uint uiVendorId;

            [FieldOffset(8)]
            public uint uiProdId;

            /// <summary>
            /// The three fields at offset 12 overlap in memory. eConnType tells which one the
            /// native side filled; reading any other one reinterprets the same bytes.
            /// </summary>
            [FieldOffset(12)]
            public FProUSBSpeed USBSpeed;

            [FieldOffset(12)]
            public FPROFIBREINFO fibreInfo;

            [FieldOffset(12)]
            public FPROIPINFO ipInfo;
        };

        /// USB link speed
        public enum FProUSBSpeed
        {
            /// 12 megabits per second
            FULLSPEED = 0,
            /// 480 megabits per second
            HIGHSPEED,
            /// 5 gigabits per second
            SUPERSPEED
        }

        /// <summary>
        /// camera's crop bounds within sensor
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPROCROP
        {
            /// left-most image starting column in pixels
            [MarshalAs(UnmanagedType.I4)]
            public int uiColumnOffset;
            /// top-most image starting row in pixels
            [MarshalAs(UnmanagedType.I4)]
            public int uiRowOffset;
            /// image width in pixels
            [MarshalAs(UnmanagedType.I4)]
            public int uiWidth;
            /// image height in pixels
            [MarshalAs(UnmanagedType.I4)]
            public int uiHeight;
        };

        /// <summary>
        /// camera's electronics signature indicating camera type customization
        /// </summary>
        public enum FPRODEVICETYPE : uint
        {
            /// <summary>
            /// The underlying type is uint because FPRO_CAM_DEVICE_TYPE_LSGEN exceeds int.MaxValue.
            /// </summary>
            FPRO_CAM_DEVICE_TYPE_GSENSE400 = 0x01000400,
            FPRO_CAM_DEVICE_TYPE_GSENSE2020 = 0x01002020,
            FPRO_CAM_DEVICE_TYPE_GSENSE4040 = 0x01004040,
            FPRO_CAM_DEVICE_TYPE_GSENSE6060 = 0x01006060,
            FPRO_CAM_DEVICE_TYPE_KODAK47051 = 0x02047051,
            FPRO_CAM_DEVICE_TYPE_KODAK29050 = 0x02029050,
            FPRO_CAM_DEVICE_TYPE_DC230_42 = 0x03023042,
            FPRO_CAM_DEVICE_TYPE_DC230_84 = 0x03023084,
            FPRO_CAM_DEVICE_TYPE_DC4320 = 0x03004320,
            FPRO_CAM_DEVICE_TYPE_IMX183 = 0x04000183,
            FPRO_CAM_DEVICE_TYPE_FTM = 0x04000F1F,
            FPRO_CAM_DEVICE_TYPE_LSGEN = 0x850F0000,
            // The Kepler names that the metadata text dump uses. KL4040 is the GSENSE4040 camera
            // (the manager names that device "KEPLER KL4040"); no code is given for the others,
            // so they take their own values in an unused range.
            FPRO_CAM_DEVICE_TYPE_KEPLER_KL4040 = FPRO_CAM_DEVICE_TYPE_GSENSE4040,
            FPRO_CAM_DEVICE_TYPE_KEPLER_KL3200 = 0x0F000001,
            FPRO_CAM_DEVICE_TYPE_KEPLER_KL16000 = 0x0F000002,
            FPRO_CAM_DEVICE_TYPE_KEPLER_KL11002 = 0x0F000003,
            FPRO_CAM_DEVICE_TYPE_KEPLER_KL47000 = 0x0F000004,
            FPRO_CAM_DEVICE_TYPE_KEPLER_BSI_KL26000 = 0x0F000005,
            FPRO_CAM_DEVICE_TYPE_KEPLER_KL4040_AF = 0x0F000006,
            FPRO_CAM_DEVICE_TYPE_KEPLER_KL45000_AF = 0x0F000007,
            // The devices that the tester routines single out by these names; the code holds no
            // known code for them either, so they too take values in the unused range.
            FPRO_ML_DEVICE_TYPE = 0x0F000008,
            FPRO_ML_DEVICE_TYPE1 = 0x0F000009,
            DevCamerLinear = 0x0F00000A,
            FPRO_DEV_KITE = 0x0F00000B,
            FPRO_DEV_LANCEHARQ = 0x0F00000C,
            FPRODEVICETYPE_USBI = 0x0F00000D,
            FPRODEVICETYPE_TRIPLEASO = 0x0F00000E,
            FPRODEVICETYPE_SINGLEASO = 0x0F00000F,
            FPRODEVICE_MAX10_C0 = 0x0F000010,
            FPRODEVICE_MAXII_C0 = 0x0F000011,
            FPRODEVICE_EEV85 = 0x0F000012,
            FPRODEVICE_EEV85_OL = 0x0F000013,
            FPRO02_KAF0400STD_RGB = 0x0F000014,
            DEVICE_TYPE_VALKYRIE = 0x0F000015,
            FdHamamatsu = 0x0F000016
        }

        /// <summary>
        /// infomration about software and firmware version is present in the camera
        /// as well as the host's fiber optic interface
        /// </summary>
        public struct FPROHOSTINFO
        {
            /// <summary>
            /// No StructLayout attribute is given, so the Ansi default applies and each
            /// 256-character string field marshals as 256 single-byte characters.
            /// </summary>
            private uint uiDriverVersion;
            private UInt64 uiHWVersion;

            /// fiber optic interface serial number string when camera type is fiber optic
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string cFibreSerialNum;

            /// pcie interface serial number string when camera type is fiber optic
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string cPcieSerialNum;
        };

        /// <summary>
        /// infomration about software and firmware version is present in the camera
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPRODEVICEVERSIONS
        {
            /// camera firmware revision string
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FPRO_VERSION_STRING_MAXLEN)]
            public string FirmwareVersion;

            /// camera fpga firmware revision string
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FPRO_VERSION_STRING_MAXLEN)]
            public string FPGAVersion;

            /// camera host to controller revision string (deprecated)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FPRO_VERSION_STRING_MAXLEN)]
            public string ControllerVersion;

            /// camera host controller hardware revision string
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FPRO_VERSION_STRING_MAXLEN)]
            public string HostHardwareVersion;
        };

        /// <summary>
        /// HDR selection
        /// </summary>
        public enum FPROHDR
        {
            /// disabled
            FPRO_HDR_DISABLED = 0,
            /// device produces frames with hdr data
            FPRO_HDR_CAMERA = 1,
            /// host combines camera hdr and ldr data to produce frames with hdr data
            FPRO_HDR_INTERLEAVED = 2
        };

        /// <summary>
        /// indicates what type of exposure starts when an external trigger occurs
        /// </summary>
        public enum FliTriggerMode
        {
            /// active low for a user-controlled exposure time
            EXTERNAL_LOW = 0,
            /// active high for a user-controlled exposure time
            EXTERNAL_HIGH,
            /// active low for the duration of the exposure
            EXTERNAL_CONTROL_LOW,
            /// active high for the duration of the exposure
            EXTERNAL_CONTROL_HIGH,
            /// camera performs internal shutter timing independently without external trigger
            INTERNAL,
            /// camera starts the exposure at a programmed date and time (GPS triggered operation)
            DATE_TIME,
        }

        /// <summary>
        /// indicates which method to use when seamlessly performing frame gap buffering (in global shutter cameras),
        /// where before the system exposes normally we first perform a reference frame exposure under the assumption
        /// that the incoming light is zero or stop any further exposure
        /// </summary>
        public enum FPROMERGEALGO
        {
            /// performs frame exposure, correction is done via stored offsets and gains for each column and subtracted
            FPROMERGE_ALGO = 0,
            /// also performs frame exposure, but low frame readout is done first and subtracted from the
            /// frame readout affected by regressive gap exposure, FPROMERGE_ALGO currently implements this method
            FPROMERGE_ALGO_REF_FRAME = 1
        };

        /// <summary>
        /// any fpga register within address space passed into FPROFPGA_RegisterRead/Write
        /// </summary>
        public enum FPROFPGAREG : byte
        {
            /// division: 10 firmware version number registers
            FIRMWARE_REV = 0,
            /// the firmware version format is <h2, h1, l2, l1>
            SENSOR_1 = 1,
            /// <summary>
            /// With a byte underlying type, register indices must lie in 0 to 255. Indices 52 to
            /// 117 have no names and print as digits from ToString.
            /// </summary>
            SENSOR_2 = 2,
            SENSOR_3 = 3,
            SENSOR_4 = 4,
            SENSOR_5 = 5,
            SENSOR_6 = 6,
            SENSOR_7 = 7,
            /// last firmware register name
            SENSOR_8 = 8,
            /// division: 10 timing control registers
            CONTROL = 9,
            /// camera device startup configuration
            CONFIG = 10,
            /// system reset and powerdown control
            RESETWP = 11,
            /// image data mode configured by factory
            TEST = 12,
            /// re-usable unused register linked to same index as in an expere multiframe structure
            RESERVED13 = 13,
            /// number of frame for a multiframe exposure
            FRAME_COUNT = 14,
            /// number of rows to be integrated per frame
            EXPOSURE_ROWS = 15,
            /// sensor series to use
            TPC_SELECT = 16,
            /// division: 30 timing codes followed by 30 timing delay
            /// TBS_TX2 16-bit code for tbs_tx2 signal
            TBS_TX2 = 17,
            /// double-word register <txPreLead, stbPreLead, stbLineDelay, stbRefDelay>
            TS_TRTS = 18,
            /// double-word register <modeB,modeA,overlap,tx1_tx2 gap> corresponds to FT10321-TIM01
            TAZ_VTZ = 19,
            /// double-word register <tzLead,tb,trLen,trDelay> corresponds to FT10321-TIM03
            TAB_CINITB = 20,
            /// double-word register <tzLead,tb,trLen,trDelay> corresponds to FT10321-TIM05
            TADR_CINITT = 21,
            /// double-word register <samp b2 delay, samp b1 delay> corresponds to FT10321-TIM08
            TADS = 22,
            /// double-word register <rst2 delay, rst1 delay> corresponds to FT10321-TIM11
            TWS = 23,
            /// double-word register <stTrig delay, sync delay> corresponds to FT10321-TIM12
            SYNC_SYNC = 24,
            /// double-word register <bl1 start, rs1 rst2 end> corresponds to FT10321-TIM14
            RS1_BLS1 = 25,
            /// double-word register <bl2 strt, rs2 end> corresponds to FT10321-TIM15
            RS2_BLS2 = 26,
            /// double-word register <rst0 strt, rst1 end> corresponds to FT10321-TIM17
            RST1_RESET = 27,
            /// double-word register <rst2 strt, rst3 rst2 end> corresponds to FT10321-TIM19
            RST2 = 28,
            /// double-word register <samp b2 strt, samp b1 end> corresponds to FT10321-TIM21
            TINITO1_SAMB1 = 29,
            /// double-word register <cpc1 strt, cpc1 end> corresponds to FT10321-TIM22
            TINITO2_SAMB2 = 30,
            /// double-word register <read2 strt, rsot2 end> corresponds to FT10321-TIM24
            TINITE1_SAMT1 = 31,
            /// division: four 16-bit serial timing registers FTM1
            /// double-word register <sync2 strt, sync2 end> corresponds to FT10321-TIM25
            TINITE2_SAMT2 = 32,
            /// double-word register <cpc2 strt, cpc2 end> corresponds to FT10321-TIM28
            TSO1_READ1 = 33,
            /// double-word register <samp t2 strt, samp t2 end> corresponds to FT10321-TIM30
            TSO2_READ2 = 34,
            /// double-word register <read1 strt, rsot1 end> corresponds to FT10321-TIM33
            TSE1_CPC1 = 35,
            /// double-word register <samp t1 strt, samp t1 end> corresponds to FT10321-TIM34
            TSE2_CPC2 = 36,
            TAC1_TAC1 = 37,
            TAC2_TAC2 = 38,
            TRD1 = 39,
            TRD2 = 40,
            HDR1_HDR1 = 41,
            HDR2 = 42,
            HDR3 = 43,
            TX1_TX1 = 44,
            TX2_TX2 = 45,
            TX3_TX3 = 46,
            ROW_FOT = 47,
            READ_RESETCLOCKCOUNTS = 48,
            START_ROWCOLUMNFRAME = 49,
            STOP_ROWCOLUMNFRAME = 50,
            NUMTRACKPERFRAME = 51,
            SENSOR_READ1 = 118,
            SENSOR_READ2 = 119,
            SENSOR_READ3 = 120,
            SENSOR_READ4 = 121,
            SENSOR_READ5 = 122,
            SENSOR_READ6 = 123,
            SENSOR_READ7 = 124,
            /// last named register sensor read index
            SENSOR_READ8 = 125,
            /// register will be 0 in non-gps timing mode
            SYSTEM_STATUS2 = 126,
            /// register will be 0 in non-gps timing mode
            SYSTEM_STATUS1 = 127
        }
        /// <summary>
        /// options available when enabling gps exposures in gps triggered system 
        /// (currenly only SPRINTCAM, previously MAST)
        /// </summary>
        public enum FPROGPSOPT
        {
            /// enable use of WAAS and EGNOS when GPS receiever was detected
            FPRO_GPSOPT_WAAS_EGNOS_ENABLE = 0x00000001,
            /// enable use of GLONASS when GPS receiever was detected
            FPRO_GPSOPT_GLONASS_ENABLE = 0x00000002
        };

        /// <summary>
        /// known gps receiver state, when receiver is detected, it must lock onto at least 4 satelites
        /// and have its UTC time register change to indicate it is receiving data
        /// </summary>
        public enum FliGPSState
        {
            /// no change of state since power-on initialization of device,
            /// this is the state given at host drivers reset time as well
            FPRO_GPS_NOT_DETECTED = 0,
            /// gps receiver detected but no change of UTC time to indicate clock running
            FPRO_GPS_DETECTED_NO_SAT_LOCK,
            /// gps receiver detected with UTC time changing
            FPRO_GPS_DETECTED_AND_SAT_LOCK,
            /// gps is out of bounds error limit for time synchronization
            FPRO_GPS_DETECTED_SAT_LOCK_TIME_ERROR
        };

        /// defines the bayer pattern configured for the device if at all
        public enum FliBayerPattern  // serves as bayer tag exported for fits images
        {
            /// <summary>
            /// Values count from 0 in declaration order. Because the value is exported as the bayer
            /// tag, reordering changes what later files carry.
            /// </summary>
            NONE = 0,     // mono
            RGGB,         // RGGB, grid representation is               | R | G |
                          //                                             + = = =
                          //                                             | G | B |
            GRBG,  // GRBG,                                     | G | R |
                   //                                           + = = =
                   //                                           | B | G |
            GBRG,  // GBRG,                                     | G | B |
                   //                                           + = = =
                   //                                           | R | G |
            BGGR,  // BGGR,                                     | B | G |
                   //                                           + = = =
                   //                                           | G | R |
            /// The MAST sensor, g-sense g-sense 4040 & 6060.
            /// GBGG_GGGR,                                | G | B |                                 
            ///                                           | G | G |
            ///                                           +   +   +
            GBGG_GGGR,

            /// True sense sensor, G is a double width pixel
            ///                                           | G | R |                                 
            ///                                           | G | G |
            ///                                           + = = = +
            ///                                           | B | G |
            ///                                           | G | G |
            TRUESENSE,
        }

        /// <summary>
        /// data image pixel frame type, as set via FliCam_SetFrameType() API,
        /// only known to camera starting with FT10351 production (MAST) sensor
        /// </summary>
        [Flags]
        public enum FliFrameType : int // flags to allow or'ing (and, or supported)
        {
            /// <summary>
            /// Despite [Flags], these values are not separate bits. RBI_FLUSH 3 equals DARK |
            /// FLOOD, TDI_LIGHT 5 equals DARK | BIAS, and FLAT shares the 0x04 bit with BIAS.
            /// HasFlag(DARK) is therefore true for RBI_FLUSH and TDI_LIGHT, and HasFlag(NORMAL) is
            /// true for every value because NORMAL is 0. Compare these with ==.
            /// </summary>
            NORMAL = 0x00000000,  // imaging
            FLAT = 0x00000064,
            DARK = 0x00000001,
            FLOOD = 0x00000002,  // special does does shutter
            RBI_FLUSH = 0x00000003,  // special does not open shutter
            BIAS = 0x00000004,  // special does not open shutter, no pixel readout
            TDI_LIGHT = 0x00000005,  // Time Delay Image combination requested in lieu of NORMAL.
            TDI_DARK = 0x00000006,  // Time Delay Image combination requested in lieu of DARK.
        }

        /// <summary>
        /// data image pixel frame count, as set in FliCam_SetFrameType() API
        /// </summary>
        [Flags]
        public enum FliFrameCount : int // flags to allow and, or testing
        {
            // internal settings are 8 bit, therefore host must concatentate two settings to indicate mode
            // -----------------------------------
            SINGLE = 0x00000000,  // acquire single frame only
            /// <summary>
            /// The same overlap applies here. STREAM_SINGLE 3 equals CONTINUOUS | MULTIPLE,
            /// STREAM_MULTIPLE 5 equals CONTINUOUS | STREAM_CONTINUOUS, and SINGLE is 0, so
            /// HasFlag(SINGLE) is always true. Test modes with ==.
            /// </summary>
            CONTINUOUS = 0x00000001,  // acquire multiple un-tracked frames continuously
            MULTIPLE = 0x00000002,  // acquire multiple frames multiple-trig cnt
            STREAM_SINGLE = 0x00000003,
            STREAM_CONTINUOUS = 0x00000004,
            STREAM_MULTIPLE = 0x00000005
        }

        /// <summary>
        /// exposure pixel clock rate
        /// </summary>
        public enum Exposure_Hurtz
        {
            hur_12MHz = 0,
            hur_1_7MHz = 1
        }

        /// <summary>
        /// FliCam_ReadPix() source and destination defines and encoding into  FliCam_WritePix()
        /// these aux io line directions or strobe events occur at the start of writes and stop of reads
        /// </summary>
        [Flags]
        public enum FliIO : int
        {
            /// selects auxiliary io line 1 (2 bits used to describe host write, host read direction)
            P0 = 0x00000001,
            /// selects auxiliary io line 2 (2 bits used to describe host write, host read direction) 
            P1 = 0x00000002,
            /// selects auxiliary io line 3 (2 bits used to describe host write, host read direction)
            P2 = 0x00000004,
            /// selects auxiliary io line 4 (2 bits used to describe host write, host read direction)
            P3 = 0x00000008
        }

        /// <summary>
        /// auxiliary io line selection
        /// </summary>
        public enum FPROAUXIO
        {
            /// <summary>
            /// Same single-bit values as FliIO P0 to P3, but without [Flags], so a combined value
            /// such as 5 prints as a number.
            /// </summary>
            FPRO_AUXIO_1 = 0x00000001,
            FPRO_AUXIO_2 = 0x00000002,
            FPRO_AUXIO_3 = 0x00000004,
            FPRO_AUXIO_4 = 0x00000008
        }

        /// <summary>
        /// FliCam_ReadPix() source and destination defines and encoding into  FliCam_WritePix()
        /// these camera hardware controlled signals dictate the state of the strobe
        /// immediately at the start of a host write or stop of a host read
        /// </summary>
        public enum FPROAUXIO_EXPACTIVETYPE
        {
            /// start pulse issued when an exposure begins, FrameExposureModeLine1= ExposureActive
            FPRO_AUXIO_EXPTYPE_EXPOSURE_ACTIVE = 0,
            /// start pulse issued when an exposure begins before any rows are read out 
            FPRO_AUXIO_EXPTYPE_GLOBAL_EXPOSURE_ACTIVE = 1,
            /// start pulse issed when the first row of the final image data is read out, not useful for GSense400
            FPRO_AUXIO_EXPTYPE_FIRST_ROW_SYNC = 2,
            FPRO_AUXIO_EXPTYPE_RESERVED = 3,
            /// no strobe monitoring configured
            FPRO_AUXIO_EXPTYPE_NOTSET = 4
        }

        /// direction pulse is to occur on
        public enum FPROAUXIO_DIR
        {
            /// Frame strobe is to be read, camera host can read lines 1 - 4 to determine 
            /// strobe state 
            FPRO_AUXIO_DIR_IN = 0,
            /// the camera host is prepared to adjusts lines 1 - 4 on certain exposure selection criteria,
            /// adjustment pulse is to occur within the time window of 5 microseconds of ReadPix_End flagging
            /// that the readout of frame has started
            FPRO_AUXIO_DIR_OUT = 1
        }

        public enum FPROAUXIO_STATE
        {
            /// aux io line state is low
            FPRO_AUXIO_STATE_LOW = 0,
            /// aux io line state is high
            FPRO_AUXIO_STATE_HIGH = 1
        }

        /// black adjust interface
        public enum FPROBLACKADJUSTCHAN
        {
            /// operates state of blackLDR vs blackHDR
            FPRO_BLACK_ADJUST_CHAN_LDR = 0,
            /// operates state of blackLDR vs blackHDR
            FPRO_BLACK_ADJUST_CHAN_HDR = 1
        }

        /// shutter control selection
        public enum FliShutterControl
        {
            CLOSE = 0x00,
            OPEN = 0x01,
            EXTERNAL_TRIGGER = 0x02,
            /// <summary>
            /// EXTERNAL_TRIGGER and EXTERNAL_TRIGGER_LOW are both 2, so a test against one also
            /// matches the other.
            /// </summary>
            EXTERNAL_TRIGGER_LOW = 0x02,  // mask 0000 0010  // low (default)
            EXTERNAL_TRIGGER_HIGH = 0x04,  // mask 0000 0100  // high
            EXPOSURE_CONTROL = 0x08,   // mask 0000 1000  // generate
            MAX                        // first value past the valid selections
        }

        /// <summary>
        /// temperature channel read from a legacy camera
        /// </summary>
        public enum FliTemperature
        {
            COOLER = 0,
            BASE = 1,
            AMBIENT = 2
        }

        /// <summary>
        /// fan state
        /// </summary>
        public enum FliFanSpeed : int
        {
            OFF = 0x00,
            /// <summary>
            /// -1 sets all 32 bits, so any test for a nonzero value reads as on.
            /// </summary>
            ON = -1
        }

        public enum GainTable
        {
            LOW = 0,
            HIGH = 1
        }

        /// <summary>
        /// sensor address selection for running background flush
        /// </summary>
        public enum FliBgFlush : int
        {
            STOP = 0x00, ///puts device back into idle state
            START = 0x01 ///begins flush controlled by Count and Delay 
        }

        /// <summary>
        /// Default packing leaves 4 bytes after uiNumFrames, so uiTotalBytes starts at offset 8.
        /// The whole structure is 64 bytes, with iStatus at 56.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPROSTREAMSTATS
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumFrames;
            [MarshalAs(UnmanagedType.U8)]
            public ulong uiTotalBytes;
            [MarshalAs(UnmanagedType.U8)]
            public ulong uiDiskFramesWritten;
            [MarshalAs(UnmanagedType.R8)]
            public double dblDiskAvgMBPerSec;
            [MarshalAs(UnmanagedType.R8)]
            public double dblDiskPeakMBPerSec;
            [MarshalAs(UnmanagedType.R8)]
            public double dblOverallFramesPerSec;
            [MarshalAs(UnmanagedType.R8)]
            public double dblOverallMBPerSec;
            /// <summary>
            /// The status enum travels as a 4-byte signed int because its stop states are negative.
            /// </summary>
            [MarshalAs(UnmanagedType.I4)]
            public FPROSTREAMERSTATUS iStatus;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiReserved;
        }

        /// <summary>
        /// stream_valve streaming state indicator returned by FPRODataStreamer_QueryStatistics
        /// </summary>
		public enum FPROSTREAMERSTATUS
        {
            /// <summary>
            /// Negative values are error stops, 0 is a normal stop and 1 is active. A check for
            /// status &lt; 0 catches every error stop.
            /// </summary>
            FPRO_STREAMER_DISK_FULL = -2,
            FPRO_STREAMER_STOPPED_ERROR = -1,
            FPRO_STREAMER_STOPPED = 0,
            FPRO_STREAMER_STREAMING = 1
        }

        /// <summary>
        /// panel selection and image processing selection for data texture lookup & lut
        /// used only on RET427-SEQ08
        /// </summary>
        public enum FPROSENSREADCFG
        {
            FPRO_SENSREAD_CB_BOTTOMLEFT = 0x00001,
            FPRO_SENSREAD_CB_BOTTOMRIGHT = 0x00002,
            FPRO_SENSREAD_CB_TOPLEFT = 0x00004,
            FPRO_SENSREAD_CB_TOPRIGHT = 0x00008,
            FPRO_SENSREAD_CB_ALL = 0x0000F
        }

        /// <summary>
        /// test image pattern selection
        /// </summary>
        public enum TESTIMAGEMODE
        {
            ROW = 0,
            COLUMN = 1,
            OFF = 255
        }

        /// <summary>
        /// pixel bit depth of the image data
        /// </summary>
        public enum FPROIMAGEDATABITDEPTH
        {
            FPRO_IMAGE_DATA_BITDEPTHMONO16 = 16
        }

        /// <summary>
        /// container for all camera mode settings
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CSFENG_CFGMODES
        {
            /// <summary>
            /// Managed counterpart of MFENG_CFGMODES: managed arrays replace the native pointers
            /// and bool replaces the one-byte flags. Each uiNum count is meant to equal the length
            /// of its array.
            /// </summary>
            public SENSEMODE modeInfo;
            /// flag indicates whether hdr is possible in this mode
            public bool bHDREnabled;
            /// flags indicates whether this a special low-readout dark current reduction dll with special fpro/hw instructions
            public bool bLDCEnabled;
            /// cannot use a range since CLow-CHigh dont' map 1:1 so gain tables separate
            [MarshalAs(UnmanagedType.I4)]
            public int iLowGainIndex;
            [MarshalAs(UnmanagedType.I4)]
            public int iHighGainIndex;
            [MarshalAs(UnmanagedType.I4)]
            public int iGlobalGainIndex;

            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumBlackLevel;
            public MFENG_CFGBLACK[] pBlackLevel;             /// black level
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumBlackSun;
            public MFENG_CFGBLACK[] pBlackSun;               /// black sun
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumDACImage1;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumDACImage2;   
            public int[,] dacImage1;
            public int[,] dacImage2;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumHSMIdleTimingRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumHSMBinningTimingRegs;
            public MFENG_CFGREG[] pCfgHSMIdleTimingRegs;
            public MFENG_CFGREG[] pCfgHSMBinningTimingRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumOtherRegs;
            public MFENG_CFGREG[] pModeOtherRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumAtoD1Regs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumAtoD2Regs;
            public MFENG_CFGREG[] pCfgSensorAtoD1;
            public MFENG_CFGREG[] pCfgSensorAtoD2;
        }

        /// <summary>
        /// used with FPROFPGAREG names to specify which word in address space we are reading or writing
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGREG
        {
            /// <summary>
            /// Four 32-bit fields make each entry 16 bytes, so entry i of a native array sits at
            /// base + 16 * i.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public uint uiDevice;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiRegister;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiValue;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiMask;
        }

        /// <summary>
        /// camera startup configuration
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CAMSTARTUP
        {
            [MarshalAs(UnmanagedType.R8)]
            public double dblTemperatureSetPoint;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiCoolerDAC;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiFanPercent;
            /// <summary>
            /// UnmanagedType.Bool is the 4-byte Win32 BOOL, unlike the one-byte U1 flags used in
            /// the mode and merge structures.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bFanEnabled;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiHeaterPercent;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumVSMIdleTimingRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumVSMLongExpTimingRegs;
            /// <summary>
            /// Pointers to native arrays of MFENG_CFGREG, whose element counts are the two uiNum
            /// fields above.
            /// </summary>
            public IntPtr pCfgVSMIdleTimingRegs;
            public IntPtr pCfgVSMLongExpTimingRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumOtherRegs;
            public IntPtr pOtherRegs;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGGAIN
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint uiValue;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiDeviceIndex;
        }

        /// <summary>
        /// gain value with its device index
        /// </summary>
        public struct FliGainValue
        {
            public uint uiValue;
            public int uiDeviceIndex;
        }

        /// <summary>
        /// device configuration information which is written by the manufacturer in factory
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGCAM
        {
            /// pointer to a table of camera modes composed as a list with other lists within
            public IntPtr pModes;
            /// number of elements in the pModes array
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumModes;
            /// config startup structure: everything that is not in camera modes
            public MFENG_CAMSTARTUP cfgStartup;
            /// static camera information, not user setable
            public MFENG_CAMINFO cfgCamInfo;
        }

        /// <summary>
        /// device configuration information which is written by the manufacturer in factory
        /// </summary>
        public struct CSFENG_CFGCAM
        {
            /// table of camera modes composed as a list with other lists within
            public CSFENG_CFGMODES[] modes;
            /// number of elements in the modes array
            public uint uiNumModes;
            /// config startup structure: everything that is not in camera modes
            public CSFENG_CAMSTARTUP cfgStartup;
            /// static camera information, not user setable
            public CSFENG_CAMINFO cfgCamInfo;
        }

        /// container for all camera mode settings
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGMODES
        {
            /// <summary>
            /// SENSEMODE is embedded by value, so each native mode record starts with its 68 bytes:
            /// a 4-byte index and a 64-byte name.
            /// </summary>
            public SENSEMODE modeInfo;
            /// flag indicates whether hdr is possible in this mode
            [MarshalAs(UnmanagedType.U1)]
            public byte bHDREnabled;
            /// flags indicates whether this a special low-readout dark current reduction dll with special fpro/hw instructions
			[MarshalAs(UnmanagedType.U1)]
			public byte bLDCEnabled;
            /// cannot use a range since CLow-CHigh dont' map 1:1 so gain tables separate
            [MarshalAs(UnmanagedType.I4)]
            public int iLowGainIndex;
            [MarshalAs(UnmanagedType.I4)]
            public int iHighGainIndex;
            [MarshalAs(UnmanagedType.I4)]
            public int iGlobalGainIndex;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumBlackLevel;
            /// <summary>
            /// In this native-layout form, each list is a pointer paired with the count field just
            /// before it. Converting to CSFENG_CFGMODES means reading exactly that many elements
            /// from each pointer.
            /// </summary>
            public IntPtr pBlackLevel;   // black level
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumBlackSun;
            public IntPtr pBlackSun;   // black sun
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumDACImage1;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumDACImage2;
            public IntPtr dacImage1;
            public IntPtr dacImage2;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumHSMIdleTimingRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumHSMBinningTimingRegs;
            public IntPtr pCfgHSMIdleTimingRegs;
            public IntPtr pCfgHSMBinningTimingRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumOtherRegs;
            public IntPtr pModeOtherRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumAtoD1Regs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumAtoD2Regs;
            public IntPtr pCfgSensorAtoD1;
            public IntPtr pCfgSensorAtoD2;
        }


        /// camera's electronic info, not user settable
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CAMINFO
        {
            /// device type
            [MarshalAs(UnmanagedType.U4)]
            public uint uiDeviceType;
            /// length of the product serial number in chars
            [MarshalAs(UnmanagedType.U4)]
            public uint uiSerialNumLength;
            /// unique id for the device
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FENG_SERIAL_NUM_MAX_CHARS)]
            public string wcSerialNumber;
            /// length of the name the device was given
            [MarshalAs(UnmanagedType.U4)]
            public uint uiProductNameLength;
            /// human-readable product name, user writeable (default is camera model like GSense4040BI)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FENG_PRODUCT_NAME_MAX_CHARS)]
            public string wcProductName;
            /// usb product id
            [MarshalAs(UnmanagedType.U1)]
            public byte usUSBPid;
            /// maximum imaging width for camera in pixels available for modes
            [MarshalAs(UnmanagedType.U4)]
            public uint uiMaxPixelWidth;
            /// maximum imaging height for camera in pixels available for modes
            [MarshalAs(UnmanagedType.U4)]
            public uint uiMaxPixelHeight;
            /// returned index reflects bit positions available for pixel depth selections
            [MarshalAs(UnmanagedType.U4)]
            public uint uiPixelDepths;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiRowScanTime;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumBinnings;                 /// total modes 8-3-1 readout times: 8, 6, 3/4, 1
            /// <summary>
            /// Marshaled inline as exactly 256 uints (1024 bytes). A managed array of any other
            /// length fails to marshal to native memory. uiNumBinnings tells how many leading
            /// entries are in use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = FliPro.FENG_BINNING_TABLE_MAX, ArraySubType = UnmanagedType.U4)]
            public uint[] uiBinning;                /// 4-2-1
            [MarshalAs(UnmanagedType.U4)]
            public uint uiHorizontalInversion;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiVerticalInversion;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiRowDummyPixels;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiFramRefRows;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiBlackLevelMax;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiBlackSunMax;
        }

        /// <summary>
        /// camera's electronic info, not user settable
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CSFENG_CAMINFO
        {
            /// device type
            public uint uiDeviceType;
            /// length of the product serial number in chars
            public uint uiSerialNumLength;
            /// unique id for the device
            public string wcSerialNumber;
            /// length of the name the device was given
            public uint uiProductNameLength;
            /// human-readable product name, user writeable (default is camera model like GSense4040BI)
            public string wcProductName;
            /// usb product id
            public byte usUSBPid;
            /// maximum imaging width for camera in pixels available for modes
            public uint uiMaxPixelWidth;
            /// maximum imaging height for camera in pixels available for modes
            public uint uiMaxPixelHeight;
            /// returned index reflects bit positions available for pixel depth selections
            public uint uiPixelDepths;
            /// <summary>
            /// This managed copy has no fixed sizes. Moving it into MFENG_CAMINFO cuts
            /// wcSerialNumber to 23 and wcProductName to 63 characters, and needs uiBinning to hold
            /// exactly FENG_BINNING_TABLE_MAX entries.
            /// </summary>
            public uint uiRowScanTime;
            public uint uiNumBinnings;                 /// total modes 8-3-1 readout times: 8, 6, 3/4, 1
            public uint[] uiBinning;                /// 4-2-1
            public uint uiHorizontalInversion;
            public uint uiVerticalInversion;
            public uint uiRowDummyPixels;
            public uint uiFramRefRows;
            public uint uiBlackLevelMax;
            public uint uiBlackSunMax;
        }

        /// <summary>
        /// camera startup configuration
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CSFENG_CAMSTARTUP
        {
            [MarshalAs(UnmanagedType.R8)]
            public double dblTemperatureSetPoint;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiCoolerDAC;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiFanPercent;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bFanEnabled;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiHeaterPercent;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumVSMIdleTimingRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumVSMLongExpTimingRegs;
            /// <summary>
            /// Managed arrays here stand for the IntPtr fields of MFENG_CAMSTARTUP. Each length
            /// pairs with the uiNum count declared before it.
            /// </summary>
            public MFENG_CFGREG[] pCfgVSMIdleTimingRegs;
            public MFENG_CFGREG[] pCfgVSMLongExpTimingRegs;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiNumOtherRegs;
            public MFENG_CFGREG[] pOtherRegs;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGIMAGEDAC
        {
            /// channel index to be programmed
            [MarshalAs(UnmanagedType.U4)]
            public uint uiChannel;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiValue;
        }

        /// <summary>
        /// pass in an array pointer and one of these structures to indicate which offsets are being changed and to what
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MFENG_CFGBLACK
        {
            /// channel index to be programmed
            [MarshalAs(UnmanagedType.U4)]
            public uint eChannel;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiValue;
        }


        /// specific option selection for merging in streaming or live host data     
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPRO_HWMERGEENABLE
        {
            /// <summary>
            /// U1 stores the flag in one byte. Default packing then aligns eMergeFormat to offset 4
            /// and eMergeFrames to offset 8, for 12 bytes in all.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool bMergeEnable;
            [MarshalAs(UnmanagedType.I4)]
            public FPRO_IMAGE_FORMAT eMergeFormat;
            [MarshalAs(UnmanagedType.I4)]
            public FPRO_HWMERGEFRAMES eMergeFrames;
        }

        /// Stats collected per plane (Red, Green, Blue)
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPROPLANESTATS
        {
            /// low cutoff value (not reflected in histogram)
            [MarshalAs(UnmanagedType.U4)]
            public uint uiLCutoff;
            /// high cutoff value (not reflected in histogram)
            [MarshalAs(UnmanagedType.U4)]
            public uint uiUCutoff;
            /// size of buffer (bits required to hold bins) pdblHistogram is pointing to
            [MarshalAs(UnmanagedType.U4)]
            public uint uiHistogramSize;
            /// histogram (Power of 2 buckets. i.e. 4096)
            public IntPtr pdblHistogram;
            /// mean value calculated
            [MarshalAs(UnmanagedType.R8)]
            public double dblMean;
            /// median - median bit depth of the frame
            [MarshalAs(UnmanagedType.R8)]
            public double dblMedian;
            /// mode - lowest most frequent
            [MarshalAs(UnmanagedType.R8)]
            public double dblMode;
            /// standard  - std of the frame
            [MarshalAs(UnmanagedType.R8)]
            public double dblStandardDeviation;
            /// brightest element location and value
            public FPROPIXELINFO pixBrightest;
            /// darkest element location and value
            public FPROPIXELINFO pixDimmest;
        }

        /// Single Point of interest (0 - landmark for brightness, darkness scanning)
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPROPIXELINFO
        {
            public FPROPOINT ptPosition;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiValue;
        }

        /// Single 2d point (0 - landmark for top left of image)
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPROPOINT
        {
            [MarshalAs(UnmanagedType.I4)]
            public int X;
            [MarshalAs(UnmanagedType.I4)]
            public int Y;
        }

        /// housekeeping strutcure
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPROUNPACKEDIMAGES
        {
            public IntPtr pMetaData;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiMetaDataSize;
            /// <summary>
            /// One-byte request flag. Default packing puts the following pointer on the next
            /// pointer-size boundary, so field order fixes the native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool bMetaDataRequest;
            public IntPtr pLowImage;
            /// image size includes metadata as implemented in in fpro (ProcessFrame)
            [MarshalAs(UnmanagedType.U8)]
            public ulong uiLowImageSize;

            /// buffer size is pitch minus facets only, full buffer count to use in capacity may need getter or indirect stats
            [MarshalAs(UnmanagedType.U8)]
            public ulong uiLowBufferSize;
            [MarshalAs(UnmanagedType.U1)]
            public bool bLowImageRequest;
            public IntPtr pHighImage;
            /// image size includes metadata as implemented in in fpro (ProcessFrame)
            [MarshalAs(UnmanagedType.U8)]
            public ulong uiHighImageSize;
            /// buffer size is pitch minus facets only, full buffer count to use in capacity may need getter or indirect stats
            [MarshalAs(UnmanagedType.U8)]
            public ulong uiHighBufferSize;
            [MarshalAs(UnmanagedType.U1)]
            public bool bHighImageRequest;
            public IntPtr pMergedImage;
            /// image size includes metadata as implemented in in fpro (ProcessFrame)
            [MarshalAs(UnmanagedType.U8)]
            public ulong uiMergedImageSize;
            /// buffer size is pitch minus facets only, full buffer count to use in capacity may need getter or indirect stats
            [MarshalAs(UnmanagedType.U8)]
            public ulong uiMergedBufferSize;
            [MarshalAs(UnmanagedType.U1)]
            public bool bMergedImageRequest;
            [MarshalAs(UnmanagedType.I4)]
            public FPRO_IMAGE_FORMAT eMergeFormat;
        }


        /// pointer to 3 planes not just data
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPROUNPACKEDSTATS
        {
            /// <summary>
            /// Each plane's statistics are embedded by value, each followed by its one-byte request
            /// flag.
            /// </summary>
            public FPROPLANESTATS statsLowImage;
            [MarshalAs(UnmanagedType.U1)]
            public bool bLowRequest;
            public FPROPLANESTATS statsHighImage;
            [MarshalAs(UnmanagedType.U1)]
            public bool bHighRequest;
            public FPROPLANESTATS statsMergedImage;
            [MarshalAs(UnmanagedType.U1)]
            public bool bMergedRequest;
        }

		/// reference frame
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct FPRO_REFFRAMES
		{
			[MarshalAs(UnmanagedType.U4)]
			public uint uiWidth;
			[MarshalAs(UnmanagedType.U4)]
			public uint uiHeight;
			public IntPtr pAdditiveLowGain;
			public IntPtr pAdditiveHighGain;
			public IntPtr pMultiplicativeLowGain;
			public IntPtr pMultiplicativeHighGain;
		}

        public enum FliPixelDefect : int
        {
            COLUMN = 0x00,
            CLUSTER = 0x10,
            POINT_BRIGHT = 0x20,
            POINT_DARK = 0x30
        }



        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FTMGAINS
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint uiADC1Gain;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiADC1Offset;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiADC2Gain;
            [MarshalAs(UnmanagedType.U4)]
            public uint uiADC2Offset;
        }

        /// <summary>
        /// required before a SenseMode can be written to the device
        /// </summary>
        public struct FPROSENSMODE
        {
            /// <summary>
            /// With no StructLayout attribute, the C# defaults apply: sequential layout and the
            /// Ansi character set. Name therefore marshals as 32 one-byte characters, unlike
            /// SENSEMODE.
            /// </summary>
            private uint uiModeIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FPRO_SENSOR_MODE_NAME_LENGTH)]
            public string Name;
        }


        //*******************
        // Framework Classes
        //*******************
        #region Framework Classes

        /// <summary>
        /// pairs a friendly device name with its internal API device name
        /// for the user to choose a device when more than one are connected
        /// </summary>
        public class NameValuePair
        {
            public NameValuePair() { }
            public NameValuePair(string name, int value) { Name = name; Value = value; }
            public string Name { get; set; }
            public int Value { get; set; }
            /// <summary>
            /// ToString returns Name so list and combo controls show the friendly text, while Value
            /// carries the selection.
            /// </summary>
            public override string ToString() { return Name; }
        }
		public class PixelFormatPair
		{
			public PixelFormatPair() { }
			/// <summary>
			/// Same pattern as NameValuePair: the controls display Name and the selection carries
			/// Format.
			/// </summary>
			public PixelFormatPair(string name, FPRO_PIXEL_FORMAT format) { Name = name; Format = format; }
			public string Name { get; set; }
			public FPRO_PIXEL_FORMAT Format { get; set; }
			public override string ToString() { return Name; }
		}

		// FPROFPGA needs this for GetSensorGains
		public class SensorGain
		{
			/// <summary>
			/// Index and DacIndex are fixed when the object is built; only derived classes can
			/// change them afterwards.
			/// </summary>
			public int Index { get; protected set; }
			public int DacIndex { get; protected set; }
			public double Gain { 
				get { return _Gain; }
				// Setting Gain also rewrites Name to three decimals, so the two never disagree.
				// For example, 1.5 becomes "1.500", using the current culture's decimal separator.
				set { _Gain = value; Name = _Gain.ToString("0.000"); }
			}
			private double _Gain = 0.0;
			public string Name { get; set; }
			public SensorGain()
			{
				Index = 0;
				DacIndex = 0;
				Gain = 0.0;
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
            /// Overload choice decides the scaling. An integer literal such as 1500 binds here and
            /// becomes 1.5, but an int variable has no implicit conversion to uint and binds to the
            /// double overload unscaled, giving 1500.000.
            /// </summary>
            public SensorGain(int index, uint gain, int dacIndex)
            {
                Index = index;
                DacIndex = dacIndex;
                // The raw value is in thousandths, and GAIN_SCALE_FACTOR is a double, so the
                // division keeps fractions: 1500 gives 1.5 and Name "1.500", 1 gives 0.001.
                Gain = gain / GAIN_SCALE_FACTOR;
                Name = Gain.ToString("0.000");
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// a structure for use in the bin table.
        /// this is the way frameworks request a new image size and exposure speed.
        /// when needed in the FPRO API implementation, the factor (say 8x1x1) becomes an index (i.e. 0)
        /// </summary>
        public class BinRatio
        {
            public int Index { get; protected set; }
            public uint HBin { get; protected set; }
            public uint VBin { get; protected set; }
            /// <summary>
            /// Name is always ToString, "H:V", for example "2:2". The parameterless constructor
            /// gives index 0 and "1:1".
            /// </summary>
            public string Name { get { return ToString(); } }
            public BinRatio() : this(0, 1, 1) { }

            public BinRatio(int index, uint hbin, uint vbin)
            {
                Index = index;
                HBin = hbin;
                VBin = vbin;
            }
            public override string ToString()
            {
                return HBin.ToString() + ":" + VBin.ToString();
            }
        }

        /// <summary>
        /// pixel dimensions
        /// </summary>
        public struct FliPixelSize
        {
            public double W, H;
            public FliPixelSize(double w, double h)
            {
                W = w;
                H = h;
            }
            public override string ToString()
            {
                // "0.###" drops trailing zeros and keeps at most three decimals: 6.5 by 4 prints
                // "(6.5 x 4)". The current culture decides the separator.
                return "(" + W.ToString("0.###") + " x " + H.ToString("0.###") + ")";
            }
        }
		/// pixel point
		public struct FliPoint
		{
			public int X, Y;
			public FliPoint(int x, int y) { X = x; Y = y; }
			public override string ToString() { return "[" + X.ToString() + "," + Y.ToString() + "]"; }
		}
		/// pixel size
		public struct FliSize
		{
			public int W, H;
			public FliSize(int w, int h) { W = w; H = h; }
			public override string ToString() { return "(" + W.ToString() + "x" + H.ToString() + ")"; }
		}

		/// pixel rectangle from UL to LR inclusive sets conversion into width/height
		public struct FliRectangle
		{
			public FliPoint UL;
			public FliPoint LR;
			public FliRectangle(FliPoint ul, FliPoint lr) { UL = ul; LR = lr; }
			public FliRectangle(int ulx, int uly, int lrx, int lry)
			{
				// Assigning every member of UL and LR counts as assigning both struct fields,
				// which the constructor must do before returning.
				UL.X = ulx;
				UL.Y = uly;
				LR.X = lrx;
				LR.Y = lry;
			}
			public FliRectangle(FliPro.FliPoint ul, FliPro.FliSize wh)
			{
				UL = ul;
				// LR is inclusive, so a width W spans UL.X to UL.X + W - 1: UL.X = 10 and W = 100
				// give LR.X = 109. A zero or negative width collapses to the single column at
				// UL.X.
				if (wh.W > 0)
					LR.X = UL.X + wh.W - 1;
				else
					LR.X = UL.X;
				// Rows follow the same rule: UL.Y = 0 and H = 2048 give LR.Y = 2047, and H <= 0
				// gives one row.
				if (wh.H > 0)
					LR.Y = UL.Y + wh.H - 1;
				else
					LR.Y = UL.Y;
			}
			public FliRectangle(FliRectangleWH src)
			{
				UL = src.UL;
				// Same conversion as the FliPoint/FliSize constructor, reading the size from
				// src.WH.
				if (src.WH.W > 0)
					LR.X = UL.X + src.WH.W - 1;
				else
					LR.X = UL.X;
				if (src.WH.H > 0)
					LR.Y = UL.Y + src.WH.H - 1;
				else
					LR.Y = UL.Y;
			}
			public override string ToString() { return UL.ToString() + LR.ToString(); }
		}

		/// pixel rectangle as from, width/height
		public struct FliRectangleWH
		{
			public FliPoint UL;
			public FliSize WH;
			/// <summary>
			/// Writes through to WH. On a copy taken from a property or a readonly field the change
			/// is lost, as with any struct.
			/// </summary>
			public int W { get { return WH.W; } set { WH.W = value; } }
			public int H { get { return WH.H; } set { WH.H = value; } }
			public FliRectangleWH(FliPoint ul, FliSize wh) { UL = ul; WH = wh; }
			public FliRectangleWH(FliPoint ul, int w, int h) { UL = ul; WH.W = w; WH.H = h; }
			public FliRectangleWH(int ulx, int uly, int w, int h)
			{
				UL.X = ulx;
				UL.Y = uly;
				WH.W = w;
				WH.H = h;
			}
			public FliRectangleWH(FliPoint ul, FliPoint lr)
			{
				UL = ul;
				// Inverse of the inclusive corners: 10 to 109 gives W = 100. There is no clamping,
				// so LR left of UL yields a zero or negative width.
				WH.W = lr.X - UL.X + 1;
				WH.H = lr.Y - UL.Y + 1;
			}
			public FliRectangleWH(FliPro.FliRectangle src)
			{
				UL = src.UL;
				// A round trip through FliRectangle returns the same size only for positive W and
				// H; a width of 0 or less comes back as 1.
				WH.W = src.LR.X - UL.X + 1;
				WH.H = src.LR.Y - UL.Y + 1;
			}
			public override string ToString() { return UL.ToString() + WH.ToString(); }
		}

		public class FliFrameCountNameValueClass
        {
            public FliFrameCountNameValueClass() { }
            public FliFrameCountNameValueClass(string name, FliFrameCount value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; set; }
            public FliFrameCount Value { get; set; }
            public override string ToString() { return Name; }
        }
        /// pairs a friendly name with a frame type
        public class FliFrameTypeNameValueClass
        {
            public FliFrameTypeNameValueClass() { }
            public FliFrameTypeNameValueClass(string name, FliFrameType value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; set; }
            public FliPro.FliFrameType Value { get; set; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// resposible holding all the meta data in the camera capa structure as well as
        /// in the image header
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CAMERACAP
        {
            /// size of this entire structure
            [MarshalAs(UnmanagedType.U4)]
            public uint Size;
            /// version of FliCam Library from this level down to the device
            [MarshalAs(UnmanagedType.U4)]
            public uint CapVersion;
            /// device type 
            [MarshalAs(UnmanagedType.U4)]
            public uint DeviceType; // NOTE -- APIs returning strings assume buffers of 256 are passed in
            /// maximum supported imaging width
            [MarshalAs(UnmanagedType.U4)]
            public uint MaxPixelImageWidth;
            /// maximum supported imaging height
            [MarshalAs(UnmanagedType.U4)]
            public uint MaxPixelImageHeight;
            /// bitmap of capability 
            [MarshalAs(UnmanagedType.U4)]
            public uint AvailablePixelDepths;
            /// number entries in matrix data binning ratio back to the framework
            [MarshalAs(UnmanagedType.U4)]
            public uint BinRatioTableSize;
            /// maximum offset setting available
            [MarshalAs(UnmanagedType.U4)]
            public uint BlackLevelMax;
            /// alternative offset setting applied in absence of meaningful image data
            [MarshalAs(UnmanagedType.U4)]
            public uint BlackSunMax;
            /// low gain setting for deep pixel and image integration
            [MarshalAs(UnmanagedType.U4)]
            public uint LowGain;
            /// high gain setting for low light performance
            [MarshalAs(UnmanagedType.U4)]
            public uint HighGain;
            /// global gain setting required when capturing image with more than one sensor pannel (not currently used)
            [MarshalAs(UnmanagedType.U4)]
            public uint GlobalGain;
            /// value in nanoseconds of pixel scan rate when acquiring an image
            [MarshalAs(UnmanagedType.U4)]
            public uint RowScanTime;
            /// expected device dummy pixels preceding pixel 1 exposed
            [MarshalAs(UnmanagedType.U4)]
            public uint DummyPixelNum;
            /// flag indicates whether or not it is possible to invert the image horizontal axis
            [MarshalAs(UnmanagedType.U1)]
            public bool HScanInvertable;
            /// flag indicates whether or not it is possible to invert the image vertical axis
            [MarshalAs(UnmanagedType.U1)]
            public bool VScanInvertable;
            /// capability of device to save data in camera in a non-volitile write interface
            [MarshalAs(UnmanagedType.U4)]
            public uint NVStorageAvailable;
            /// number of device reference rows positioned at the start of the frame (observation dark pixels)
            [MarshalAs(UnmanagedType.U4)]
            public uint PreFrameReferenceRows;
            /// number of device reference rows positioned at the end of the frame (electronic pixels)
            [MarshalAs(UnmanagedType.U4)]
            public uint PostFrameReferenceRows;
            /// size of the meta data buffer assumed before the frame data in memory
            [MarshalAs(UnmanagedType.U4)]
            public uint MetaDataSize;

        }

        /// <summary>
        /// a class to hold sensor sense mode values only
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SENSEMODE
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint Index;
            /// <summary>
            /// Stored inline as 32 Unicode characters (64 bytes), so names longer than 31
            /// characters are truncated on the way to native memory.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FPRO_SENSOR_MODE_NAME_LENGTH)]
            public string Name;
            public SENSEMODE(uint index, string name) { Index = index; Name = name; }
        }
        /// <summary>
        /// category to place camera into for frame rate and power reqest in the system
        /// </summary>
        [Flags]
        public enum DeviceDomain
        {
            /// <summary>
            /// The low byte holds the USB bit 0x02, and the second byte holds the device kind as a
            /// number from 1 to 3, not one bit per kind. Because &lt;&lt; binds tighter than |,
            /// USB_CAMERA is 2 | 256 = 0x102, USB_FILTERWHEEL 0x202 and USB_NEWTESTER 0x302.
            /// NEWTESTER 0x300 contains both the CAMERA and FILTERWHEEL bits, so compare (value
            /// &amp; 0xFF00) with == instead of using HasFlag.
            /// </summary>
            NONE = 0x00,
            USB = 0x02,
            CAMERA = 0x100,
            FILTERWHEEL = 2 << 8,
            NEWTESTER = 3 << 8,
            USB_CAMERA = (2 | 1 << 8),
            USB_FILTERWHEEL = (2 | 2 << 8),
            USB_NEWTESTER = (2 | 3 << 8)
        }

        /// <summary>
        /// information about a connected device as reported during enumeration
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPRODEVICEINFO
        {
            /// <summary>
            /// ByValTStr sizes count characters, and with CharSet.Unicode each takes two bytes:
            /// 512, 512 and 2048 bytes come before conInfo. A longer string is cut to SizeConst - 1
            /// characters plus the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FPRO_USB_STRING_MAXLEN)]
            public string cFriendlyName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FPRO_USB_STRING_MAXLEN)]
            public string cSerialNo;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = FliPro.FPRO_DEVICE_MAX_PATH_LENGTH)]
            public string cDevicePath; // Combination of friendly name and address:  FliUsb_0x2392_0x8303
            public FPROCONINFO conInfo; // API internal State structure

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(cFriendlyName);
                // "X4" prints uppercase hex padded to at least four digits with no 0x prefix, so
                // 0x12 prints "0012". Values above 0xFFFF print in full.
                sb.Append(", VID " + conInfo.uiVendorId.ToString("X4")); // 0x2392
                sb.Append(", PID " + conInfo.uiProdId.ToString("X4"));   // 0x8301
                sb.Append(", SN " + cSerialNo);
                return sb.ToString();
            }
        }

        /// <summary>
        /// A helper struct to bundle the appropriate properties.
        /// Use this to refer to a FliUsb device during enumeration.
        /// </summary>
        public struct FliDeviceId
        {
            public DeviceDomain Domain;
            public string Name;  // the device name as the driver refers to the device, "FliUsb_0x2392_0x8303"
            public string Model;  // the device model name, combine both serial and model
            public override string ToString()
            {
                // A combined Domain such as USB_CAMERA prints its own name. An undefined
                // combination prints as a comma list of names or as a number.
                return Domain.ToString() + ": " + Name + ", \"" + Model + "\"";
            }
        }

		/// <summary>
		/// Lets a WPF window or a raw handle act as the owner of Windows Forms dialogs that expect
		/// IWin32Window.
		/// </summary>
		public class WindowWrapper : System.Windows.Forms.IWin32Window
		{
		   private IntPtr _hwnd;
		   public WindowWrapper(IntPtr handle)
		   {
			   _hwnd = handle;
		   }
		   public WindowWrapper(System.Windows.Window window)
		   {
			   // WindowInteropHelper.Handle is IntPtr.Zero until the WPF window's handle exists,
			   // and the value is copied only once here, so wrap the window after it has been
			   // shown.
			   _hwnd = new WindowInteropHelper(window).Handle;
		   }
		   public IntPtr Handle { get { return _hwnd; } }
		}

        /// <summary>
        /// all FliUsb errors after XInitialize are accompanied by this class.
        /// </summary>
        [System.Serializable]
        public class FliException : Win32Exception
        {
            /// <summary>
            /// Win32Exception turns error into Message and keeps it as NativeErrorCode. Caller
            /// records which wrapper member reported the failure.
            /// </summary>
            public FliException(int error, string caller)
               : base(error)
            {
                this.Caller = caller;
            }

            public string Caller { get; private set; }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                // ToString("X") prints ErrorCode as uppercase hex with no prefix.
                sb.Append("FliException <" + ErrorCode.ToString("X") + ">\n");
                sb.Append(Message + "\n");
                sb.Append("From: " + Source + " (" + Caller + ")\n");
                // The native error is cast to ErrorNumber only to get a name; a number with no
                // matching member prints as digits. The ErrorCode on the first line is the
                // exception's HRESULT, not the native error number.
                sb.Append("Native Error: " + NativeErrorCode.ToString() + ", (" + ((FliPro.ErrorNumber)NativeErrorCode).ToString() + ")\n");
                sb.Append("StackTrace:\n");
                sb.Append(StackTrace + "\n");
                return sb.ToString();
            }
        } // class

		#endregion

        //*****************************
        // Native API DLL Signatures
        //*****************************
        #region Dll Signatures

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct FPROEXTTRIGINFO
		{
			/// <summary>
			/// The 4-byte trigger mode comes first, then two one-byte flags at offsets 4 and 5,
			/// padded to 8 bytes.
			/// </summary>
			[MarshalAs(UnmanagedType.I4)]
			public DrataNo.FliPro.FliTriggerMode eTriggerType;
			[MarshalAs(UnmanagedType.U1)]
			public bool bSingleFramePerTrigger;
			[MarshalAs(UnmanagedType.U1)]
			public bool bEnable;
		}


		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct FPROFIBREINFO
		{
            /// compare to FPRO_INTEFACESTATUS_MASK, _CHANNEL_UP bitmask
            [MarshalAs(UnmanagedType.U4)]
			private uint uiChannelStatus;
            /// one-time read at reset_and_init
			[MarshalAs(UnmanagedType.U8)]
			private UInt64 uiVersion;
		}

        /// ip network connection information
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FPROIPINFO
        {
            // address of the fib proxy
            [MarshalAs(UnmanagedType.U4)]
            public uint uiIPAddress;
            // speed of the connection
            [MarshalAs(UnmanagedType.U4)]
            public uint uiSpeed;
        }

        #endregion

        //=========================================================================
        #endregion

        /// <summary>
        /// 
        /// </summary>
        protected FliPro()
        {
        }

        /// <summary>
        /// 
        /// </summary>
        ~FliPro()
        {
            // Passes false so OnDispose is skipped. Other objects this one references may already
            // have been finalized at this point.
            Dispose(false);
        }

        /// <summary>
        /// Get the version of the loaded DLL.
        /// </summary>
        public string LibVersion
        {
            get
            {
                // A new builder and a new native call on every read; the version is not cached.
                StringBuilder szVersion = new StringBuilder(FliPro.MAX_STRING_LEN);
                szVersion.Append("0");
                // ThrowOnError does not throw, so after a failed call the getter still returns
                // whatever the builder holds.
                ThrowOnError(NativeMethods.FPROCam_GetAPIVersion(szVersion, (uint)szVersion.Capacity), "LibVersion");
                return szVersion.ToString();
            }
        }

        #region State

        /// <summary>
        /// enables debugging to message box
        /// </summary>
        // initial value
        private string _DebugFile;
        /// <summary>
        /// not used with message box
        /// </summary>
        public string DebugFile
        {
            get { return _DebugFile; }
            set { _DebugFile = value; }
        }


        /// <summary>
        /// enables debugging from library to this thing
        /// but attached to the running process
        /// </summary>
        // initial value
        private bool _DebugEnable = false;
        /// <summary>
        /// enables debugging to message box
        /// </summary>
        public bool DebugEnable
        {
            get { return _DebugEnable; }
            set
            {
                // The native call gets the new enable flag together with the current DebugLevel,
                // so the library always receives both settings as a pair. The backing field is
                // assigned after the call whatever status came back, because ThrowOnError does not
                // throw.
                ThrowOnError(NativeMethods.FPRODebug_EnableLevel(value, DebugLevel), "DebugEnable");
                _DebugEnable = value;
            }
        }
        /// <summary>
        /// indicate which commands are reportable to the dll debug log
        /// </summary>
        // initial value
        private uint _DebugLevel = 0;
        /// <summary>
        /// indicate which commands are reportable to the dll debug log
        /// </summary>
        public uint DebugLevel
        {
            get { return _DebugLevel; }
            set
            {
                // Mirrors DebugEnable: the new level travels with the current enable flag, and the
                // field is updated after the call whatever status it returned.
                ThrowOnError(NativeMethods.FPRODebug_EnableLevel(DebugEnable, value), "DebugLevel");
                _DebugLevel = value;
            }
        }

        /// <summary>
        /// write to debug log, generally not needed separate from debug messages
        /// </summary>
        /// <param name="level"></param>
        /// <param name="message"></param>
        public void DebugLog(uint level, string message)
        {
            try
            {
                // Any exception from the native call is discarded, including a missing DLL or
                // entry point, so writing to the log never interrupts the caller and never reports
                // a failure.
                NativeMethods.FPRODebug_Write(level, message);
            }
            catch (Exception)
            {
            }
        }
        #endregion // state properties


        #region Mandatory Helpers

        /// <summary>
        /// throw a message box if the call to a FliCam API fails.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="callerName"></param>

        protected void ThrowOnError(int status, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
        {
            // Only a negative status counts as a failure; zero and positive values pass silently.
            // A failure shows a WPF message box naming the caller and the status, then returns
            // normally, so the calling code keeps running once the box is closed. When callerName
            // is left out, the compiler fills in the calling member's name.
            if (status < 0)
                System.Windows.MessageBox.Show("Error encountered in: " + callerName + "\nStatus = " + status);
        }

        // exception message format function.
        public static String ExceptionToString(Exception ex)
        {
            // Builds a plain text report: message, source, the innermost exception's message (the
            // exception itself when there is no inner one) and the stack trace. An exception that
            // was never thrown has an empty stack trace.
            String sException = "Exception \n";
            sException += ex.Message + "\n";
            sException += "From: " + ex.Source;
            sException += "Base Exception: " + ex.GetBaseException().Message + "\n";
            sException += "StackTrace:\n";
            sException += ex.StackTrace + "\n";
            return sException;
        }

        #endregion Mandatory Helpers

        #region IDisposable Member

        protected virtual void Dispose(bool disposing)
        {
            // isDisposed turns repeated calls into no-ops, so OnDispose runs at most once.
            if (!isDisposed)
            {
                // Only the explicit Dispose path reaches OnDispose; the finalizer passes false and
                // merely marks the object disposed.
                if (disposing)
                {
                    OnDispose();
                }
                isDisposed = true;
            }
        }

        /// <summary>
        /// Safe to call more than once, because Dispose(bool) checks isDisposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        private bool isDisposed = false;

        /// <summary>
        /// Override to release subclass resources. It is called at most once, only from Dispose(),
        /// never from the finalizer; the base version does nothing.
        /// </summary>
        protected virtual void OnDispose()
        {
        }
        #endregion
    }

}
