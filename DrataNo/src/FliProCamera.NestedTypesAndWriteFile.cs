/*
 * Holds the data shapes a camera class shares with the rest of the program: XML-serializable
 * calibration and merge records, factory register records, histogram and file-writing options, log
 * records, event arguments and enums. It also holds a small read-only report window and the
 * routine that saves one frame to disk. WriteFileFromClass reads a WriteFileSettingsClass and
 * writes each checked format in a fixed order: FITS, JPEG, PNG, BIN, RCD, RAW, TIFF, then metadata
 * and sector files, with the per-gain formats covering each checked gain image (low, high,
 * merged). Paths are either built directly, with any existing file deleted first, or obtained from
 * GetValidFilename, and some of the generated names are collected and passed to WriteFileSectors
 * at the end. Several settings classes pair an [XmlIgnore] double with a formatted string
 * property, so XmlSerializer stores each such value with a fixed number of decimals.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using System.Xml.Serialization;


namespace DrataNo
{
    public partial class FliProCamera : FliPro
    {
        /// <summary>
        /// Pairs an index with an electrons-per-count value. Only the string proxy is serialized,
        /// so the stored value is rounded to four decimals: 1.23456 is written as "1.2346" and
        /// reads back as 1.2346.
        /// </summary>
        public class ElectronsPerCountClass
        {
            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to rebuild instances; it then
            /// fills the properties through their setters.
            /// </summary>
            public ElectronsPerCountClass() { }
            public ElectronsPerCountClass(int index, double electronsPerCount)
            {
                Index = index;
                ElectronsPerCount = electronsPerCount;
            }
            public int Index { get; set; }
            /// <summary>
            /// Kept out of the XML because ElectronsPerCountString carries the same value in a
            /// fixed format.
            /// </summary>
            [XmlIgnore]
            public double ElectronsPerCount { get; set; }
            /// <summary>
            /// Serialized under the element name ElectronsPerCount. Both ToString and double.Parse
            /// use the thread's current culture.
            /// </summary>
            [XmlElement("ElectronsPerCount")]
            public string ElectronsPerCountString
            {
                get { return ElectronsPerCount.ToString("0.0000"); }
                // Non-numeric text makes double.Parse throw, and XmlSerializer.Deserialize then
                // fails, wrapping that exception in an InvalidOperationException.
                set{ ElectronsPerCount = double.Parse (value); }
            }
        }

        /// <summary>
        /// One merge calibration record: a threshold, two black levels, two gain indices, a gain
        /// ratio and three temperature/line-offset pairs. The doubles are serialized through string
        /// proxies. GainRatio and Temperature3 keep three decimals, while Temperature1 and
        /// Temperature2 keep two.
        /// </summary>
        public class MergeLineOffsetClass
        {
            /// <summary>
            /// Parameterless constructor for XmlSerializer; every property starts at zero until the
            /// setters run.
            /// </summary>
            public MergeLineOffsetClass() { }
            /// <summary>
            /// Stores each argument in the property of the same name; no value is checked, clamped
            /// or converted.
            /// </summary>
            public MergeLineOffsetClass(int highLowThreshold, uint blackLevelHigh, uint blackLevelLow, int highGainIndex, int lowGainIndex, double gainRatio,
                double temperature1, int lineOffset1, double temperature2, int lineOffset2, double temperature3, int lineOffset3)
            {
                HighLowThreshold = highLowThreshold;
                BlackLevelHigh = blackLevelHigh;
                BlackLevelLow = blackLevelLow;
                HighGainIndex = highGainIndex;
                LowGainIndex = lowGainIndex;
                GainRatio = gainRatio;
                Temperature1 = temperature1;
                LineOffset1 = lineOffset1;
                Temperature2 = temperature2;
                LineOffset2 = lineOffset2;
                Temperature3 = temperature3;
                LineOffset3 = lineOffset3;
            }
            public int HighLowThreshold { get; set; }
            public uint BlackLevelHigh { get; set; }
            public uint BlackLevelLow { get; set; }
            public int HighGainIndex { get; set; }
            public int LowGainIndex { get; set; }
            [XmlIgnore]
            public double GainRatio { get; set; }
            /// <summary>
            /// Written with three decimals, so 1.23456 becomes "1.235" and a reloaded record
            /// differs from the in-memory one by up to 0.0005.
            /// </summary>
            [XmlElement("GainRatio")]
            public string GainRatioString
            {
                get { return GainRatio.ToString("0.000"); }
                set { GainRatio = double.Parse (value); }
            }
            [XmlIgnore]
            public double Temperature1 { get; set; }
            /// <summary>
            /// Two decimals: 25.456 is written as "25.46", so a reloaded temperature can differ by
            /// up to 0.005.
            /// </summary>
            [XmlElement("Temperature1")]
            public string Temperature1String
            {
                get { return Temperature1.ToString("0.00"); }
                set { Temperature1 = double.Parse (value); }
            }
            public int LineOffset1 { get; set; }
            [XmlIgnore]
            public double Temperature2 { get; set; }
            [XmlElement("Temperature2")]
            public string Temperature2String
            {
                get { return Temperature2.ToString("0.00"); }
                set { Temperature2 = double.Parse (value); }
            }
            public int LineOffset2 { get; set; }
            [XmlIgnore]
            public double Temperature3 { get; set; }
            /// <summary>
            /// Unlike Temperature1 and Temperature2, this temperature is written with three
            /// decimals, e.g. 25.4567 becomes "25.457".
            /// </summary>
            [XmlElement("Temperature3")]
            public string Temperature3String
            {
                get { return Temperature3.ToString("0.000"); }
                set { Temperature3 = double.Parse (value); }
            }
            public int LineOffset3 { get; set; }
        }

        /// <summary>
        /// Bundle of NV-prefixed values, counts and four record arrays. Nothing in this class ties
        /// a count property to the length of an array, and each array stays null until assigned. It
        /// has no explicit constructor, so the implicit public parameterless one serves
        /// XmlSerializer.
        /// </summary>
        public class MergeSettingsClass
        {
            public long MagicNumber { get; set; }
            public int NVLength { get; set; }
            public int NVVersion { get; set; }
            /// <summary>
            /// Unlike the gain ratios below, these doubles have no string proxy, so XmlSerializer
            /// writes them without fixed-decimal rounding.
            /// </summary>
            public double NVADUsPerElectron { get; set; }
            public double NVFactoryADUsPerElectron { get; set; }
            [XmlIgnore]
            public double NVGainRatio { get; set; }
            /// <summary>
            /// Three decimals, as in MergeLineOffsetClass.GainRatio.
            /// </summary>
            [XmlElement("NVGainRatio")]
            public string NVGainRatioString
            {
                get { return NVGainRatio.ToString("0.000"); }
                set { NVGainRatio = double.Parse (value); }
            }
            [XmlIgnore]
            public double NVFactoryGainRatio { get; set; }
            /// <summary>
            /// The factory gain ratio uses the same three-decimal rounding as NVGainRatio.
            /// </summary>
            [XmlElement("NVFactoryGainRatio")]
            public string NVFactoryGainRatioString
            {
                get { return NVFactoryGainRatio.ToString("0.000"); }
                set { NVFactoryGainRatio = double.Parse (value); }
            }
            public int NVNumberOfElectronsPerCountHighGains { get; set; }
            public int NVNumberOfElectronsPerCountLowGains { get; set; }
            public int NVNumberOfMergeLineOffsets { get; set; }
            public int NVNumberOfFactoryMergeLineOffsets { get; set; }
            /// <summary>
            /// Each array serializes as a list of nested elements; a null array is left out of the
            /// XML.
            /// </summary>
            public MergeLineOffsetClass[] MergeLineOffsetList { get; set; }
            public MergeLineOffsetClass[] FactoryMergeLineOffsetList { get; set; }
            public ElectronsPerCountClass[] FactoryElectronsPerCountHighGainList { get; set; }
            public ElectronsPerCountClass[] FactoryElectronsPerCountLowGainList { get; set; }
        }

        public enum ExposureClockType_Enum { exposure, delay, interval };

        /// <summary>
        /// A text entry stamped with the local time at the moment of construction.
        /// </summary>
        public class LogRecord
        {
            /// <summary>
            /// Leaves TimeStamp at DateTime.MinValue and Text null until they are set, for example
            /// by a serializer.
            /// </summary>
            public LogRecord() { }
            public LogRecord(string text)
            {
                // DateTime.Now is local time, so records made across a clock or time-zone change
                // do not sort strictly by elapsed time.
                TimeStamp = DateTime.Now;
                Text = text;
            }
            public DateTime TimeStamp { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Resizable, read-only text window for showing a report. Callers create it only through
        /// the static Show and ShowDialog helpers, each of which picks one of the private
        /// constructors.
        /// </summary>
        public class SimpleReportViewer : System.Windows.Forms.Form
        {
            private RichTextBox txtReportContents;

            // Required designer variable.
            private System.ComponentModel.IContainer components = null;
            public SimpleReportViewer()
            {
                // This call is required by the Windows Form Designer.
                InitializeComponent();

                // Outside design mode this throws InvalidOperationException, after
                // InitializeComponent has already built the controls, so run-time code must use
                // the static helpers.
                if (!this.DesignMode) throw new System.InvalidOperationException("Default constructor is " +
                                                                                 "for designer use only. Use " +
                                                                                 "static methods instead.");
            }

            /// <summary>
            /// Because only the text is set, the caption stays at the designer default "Report
            /// Viewer".
            /// </summary>
            private SimpleReportViewer(string reportText)
            {
                // This call is required by the Windows Form Designer.
                InitializeComponent();

                // Set the text
                txtReportContents.Text = reportText;
            }

            private SimpleReportViewer(string reportText, string reportTitle)
            {
                // This call is required by the Windows Form Designer.
                InitializeComponent();

                // Set the text and the window title
                txtReportContents.Text = reportText;
                // Replaces the designer caption "Report Viewer" with the given title.
                this.Text = reportTitle;
            }
            
            private SimpleReportViewer(string reportText, string reportTitle, int width, int height)
            {
                // This call is required by the Windows Form Designer.
                InitializeComponent();

                // Set the text, the window title, the width and the height
                txtReportContents.Text = reportText;
                this.Text = reportTitle;
                // Set after InitializeComponent, so these override the designer's 428×625 client
                // size. They are outer sizes that include the border and caption, and the text
                // box, anchored on all four sides, grows or shrinks with the window.
                this.Width = width;
                this.Height = height;
            }

            /// <summary>
            /// Non-modal and unowned: returns at once and leaves the window open on its own.
            /// </summary>
            public static void Show(string reportText, string reportTitle)
            {
                new FliProCamera.SimpleReportViewer(reportText, reportTitle).Show();
            }

            public static void Show(string reportText, string reportTitle, IntPtr owner)
            {
                // Wraps the raw window handle as an IWin32Window so the viewer is shown with that
                // window as its owner.
                System.Windows.Forms.IWin32Window win = new FliPro.WindowWrapper(owner);
                new FliProCamera.SimpleReportViewer(reportText, reportTitle).Show(win);
            }

            /// <summary>
            /// Modal: the caller is blocked until the viewer is closed.
            /// </summary>
            public static void ShowDialog(string reportText, string reportTitle, IntPtr owner)
            {
                System.Windows.Forms.IWin32Window win = new FliPro.WindowWrapper(owner);
                new FliProCamera.SimpleReportViewer(reportText, reportTitle).ShowDialog(win);
            }

            /// <summary>
            /// Modal with an explicit outer size; for example, 800 and 600 give an 800×600 window
            /// instead of the designer default.
            /// </summary>
            public static void ShowDialog(string reportText, string reportTitle, IntPtr owner, int width, int height)
            {
                System.Windows.Forms.IWin32Window win = new FliPro.WindowWrapper(owner);
                new FliProCamera.SimpleReportViewer(reportText, reportTitle, width, height).ShowDialog(win);
            }

            /// <summary>
            /// Untitled, non-modal variant: the caption stays "Report Viewer".
            /// </summary>
            public static void Show(string reportText)
            {
                new FliProCamera.SimpleReportViewer(reportText).Show();
            }

            /// <summary>
            /// Untitled, non-modal viewer owned by the window behind the given handle.
            /// </summary>
            public static void Show(string reportText, IntPtr owner)
            {
                System.Windows.Forms.IWin32Window win = new FliPro.WindowWrapper(owner);
                new FliProCamera.SimpleReportViewer(reportText).Show(win);
            }

            /// <summary>
            /// Clean up any resources being used.
            /// </summary>

            protected override void Dispose(bool disposing)
            {
                // InitializeComponent never assigns components, so here it stays null, and only
                // base.Dispose releases the form and its text box.
                if (disposing && components != null)
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }

            #region Windows Form Designer generated code

            /// <summary>
            /// Required method for Designer support - do not modify
            /// the contents of this method with the code editor.
            /// </summary>
            private void InitializeComponent()
            {
                System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FliProCamera.SimpleReportViewer));
                this.txtReportContents = new System.Windows.Forms.RichTextBox();
                this.SuspendLayout();
                // 
                // txtReportContents
                // 
                this.txtReportContents.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
                this.txtReportContents.Location = new System.Drawing.Point(13, 13);
                this.txtReportContents.Multiline = true;
                this.txtReportContents.Name = "txtReportContents";
                this.txtReportContents.ReadOnly = true;
                this.txtReportContents.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Both;
                this.txtReportContents.Size = new System.Drawing.Size(403, 600);
                this.txtReportContents.TabIndex = 0;
                // 
                // SimpleReportViewer
                // 
                this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                this.ClientSize = new System.Drawing.Size(428, 625);
                this.Controls.Add(this.txtReportContents);
                this.Icon = DrataNo.Properties.Resources.GalroLor;
                this.Name = "SimpleReportViewer";
                this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
                this.Text = "Report Viewer";
                this.ResumeLayout(false);
                this.PerformLayout();
            }
            #endregion
        }

        /// <summary>
        /// A register named by a string, paired with an unsigned value. The parameterless
        /// constructor lets a serializer create it.
        /// </summary>
        public class FactoryAtoDValuesClass
        {
            public FactoryAtoDValuesClass() { }
            public FactoryAtoDValuesClass(string register, uint value)
            {
                Register = register;
                Value = value;
            }
            public string Register { get; set; }
            public uint Value { get; set; }
        }

        /// <summary>
        /// Four unsigned values stored as given; no combination of Value and Mask happens in this
        /// class.
        /// </summary>
        public class FactoryOtherRegisterClass
        {
            public FactoryOtherRegisterClass() { }
            public FactoryOtherRegisterClass(uint device, uint register, uint value, uint mask)
            {
                Device = device;
                Register = register;
                Value = value;
                Mask = mask;
            }
            public uint Device { get; set; }
            public uint Register { get; set; }
            public uint Value { get; set; }
            public uint Mask { get; set; }
        }

        /// <summary>
        /// Plain option bag for histogram display; every number starts at 0 and every flag at false
        /// until set.
        /// </summary>
        public class HistogramSettings
        {
            public int AbsoluteBrightestThreshold { get; set; }
            public int AbsoluteDimmestThreshold { get; set; }
            public double BrightestThreshold { get; set; }
            public double ContrastCurvePower { get; set; }
            public double DimmestThreshold { get; set; }
            public int EdgeDiscardPixels { get; set; }
            public bool IsDiscardPixelsChecked { get; set; }
            public bool IsUseLogScaleChecked { get; set; }
            public bool IsUseAbsoluteThresholdsChecked { get; set; }
            public int SubtractOffset { get; set; }
        }

        /// <summary>
        /// Event data carrying one flag. The parameterless constructor sets IsInsert to false,
        /// which is also the bool default.
        /// </summary>
        public class FrameListEventArgs : EventArgs
        {
            public FrameListEventArgs()
            {
                IsInsert = false;
            }
            public FrameListEventArgs(bool isInsert)
            {
                IsInsert = isInsert;
            }
            public bool IsInsert { get; set; }
        }

        /// <summary>
        /// Value type with public fields, so assignment copies it and changes to a copy leave the
        /// original untouched. Its fields mirror the numeric merge fields of MergeLineOffsetClass,
        /// plus a stdDev.
        /// </summary>
        public struct GainOffsetPair
        {
            public double gainRatio;
            public double temperature1;
            public int lineOffset1;
            public double temperature2;
            public int lineOffset2;
            public double temperature3;
            public int lineOffset3;
            public double stdDev;
        }

        /// <summary>
        /// Each explicit value equals the number in its name, so casting exposure_60 to int gives
        /// 60.
        /// </summary>
        public enum Exposure_Enum { exposure_0 = 0, exposure_5 = 5, exposure_10 = 10, exposure_30 = 30, exposure_60 = 60, exposure_100 = 100, exposure_120 = 120, exposure_600 = 600 };

        /// <summary>
        /// Explicit values 0, 1 and 2, so the members convert to and from those integers directly.
        /// </summary>
        public enum Exposure_Triggers { Normal = 0, External_Low = 1, External_High = 2 };

        public enum ExposureUnits_Enum { units_uSecs, units_mSecs, units_secs, units_mins, units_hours };

        /// <summary>
        /// WriteFileFromClass passes Low, High and Merged to SaveBINFile for per-gain files, and
        /// RawData for the single RCD file.
        /// </summary>
        public enum File_Type { RawData, Low, High, Merged };

        public enum FrameInterval_Enum { interval_100 = 100, interval_600 = 600, interval_Other = 10000 };

        public enum PurgeActionEnum { WaitPurge, ForcePurge, FinalPurge };

        public enum Resolution_Enum { row_period, clock_period };

        /// <summary>
        /// Input to WriteFileFromClass. The format flags choose which file types are written, the
        /// three Use...Checked flags choose which gain images each per-gain format writes, and
        /// Folder, FileNameBase and NameHint build the paths. WriteFileFromClass never reads
        /// IsTiffCompressionNoneChecked; TIFF compression there depends only on the ZIP flag.
        /// </summary>
        public class WriteFileSettingsClass
        {
            public WriteFileSettingsClass() { }
            public bool IsForceFilenameUse { get; set; }
            public bool IsSaveExposureToFITFileChecked { get; set; }
            public bool IsSaveExposureToJPEGFileChecked { get; set; }
            public bool IsSaveExposureToPNGFileChecked { get; set; }
            public bool IsSaveExposureToBINFileChecked { get; set; }
            public bool IsSaveExposureToRCDFileChecked { get; set; }
            public bool IsSaveExposureToRAWFileChecked { get; set; }
            public bool IsSaveExposureToTIFFFileChecked { get; set; }
            public bool IsSaveMetaDataToFileChecked
            { get; set; }
            public bool IsTiffCompressionNoneChecked { get; set; }
            public bool IsTiffCompressionZIPChecked { get; set; }
            public bool SaveSectorsAsFiles { get; set; }
            public bool UseLowGainImageChecked { get; set; }
            public bool UseHighGainImageChecked { get; set; }
            public bool UseMergedImageChecked { get; set; }
            public string FileNameBase { get; set; }
            public string Folder { get; set; }
            public string NameHint { get; set; }
            /// <summary>
            /// Must be set: WriteFileFromClass reads it first thing, so a null Frame ends the write
            /// at once in the catch block.
            /// </summary>
            public FliFrame Frame { get; set; }
        }

        // Handles WRITING OF FILES and ENTIRE FRAME
        private void WriteFileFromClass(WriteFileSettingsClass writeFileClass)
        {
            // Holds the most recent path; every branch below overwrites it before use.
            string filename = string.Empty;
            // Bitmap sources are kept per gain and threaded through the save calls. Each call
            // receives the previous result for the same gain, starting from null, and its return
            // value replaces it, so the JPEG, PNG and TIFF saves of one gain share one variable.
            BitmapSource bmsrcL = null;
            BitmapSource bmsrcH = null;
            BitmapSource bmsrcM = null;
            // Only names returned by GetValidFilename are added, and not all of them. For FITS,
            // JPEG, PNG and BIN only the low-gain name is added, the RCD name only when RCD is
            // checked, and the metadata name never.
            List<string> filenames = new List<string>();

            // A single try covers every format, so the first exception skips all later writes;
            // files already written stay on disk.
            try
            {
                LogEvent("WriteFileFromClass write frame (SFN=" + writeFileClass.Frame.StaticFrameNumber + ")");

                if (writeFileClass.IsSaveExposureToFITFileChecked)
                {
                    // Counts the selected gain images: with low and merged checked the sum is 2,
                    // so isMultipleFitsImages is true. Only the forced FITS names use it.
                    bool isMultipleFitsImages = (writeFileClass.UseLowGainImageChecked ? 1 : 0) + (writeFileClass.UseHighGainImageChecked ? 1 : 0) + (writeFileClass.UseMergedImageChecked ? 1 : 0) > 1;
                    if (writeFileClass.UseLowGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            // With forced naming, FITS names carry a gain tag only when more than
                            // one gain image is selected, so each selected image gets its own
                            // path. A single selected image keeps the untagged name.
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + (isMultipleFitsImages ? "_Low_" : "") + writeFileClass.NameHint + FILE_EXTENSION_FIT;
                            if (File.Exists(filename))
                            {
                                // A failed delete is ignored, and the save below is still
                                // attempted on the same path.
                                try { File.Delete(filename); } catch {}
                            }
                        }
                        else
                        {
                            // NameHint is not used in this branch. The gain tag is appended to the
                            // base with no leading underscore, so base "Run" gives the prefix
                            // "RunLow_", and GetValidFilename turns the folder, prefix and
                            // extension into the path.
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Low_", FILE_EXTENSION_FIT);
                            // Only the low-gain FITS name joins the list; the high and merged FITS
                            // names do not.
                            filenames.Add(filename);
                        }
                        // FITS saves pass the whole frame with a Dummy image type. The JPEG, PNG,
                        // RAW and TIFF saves pass a pixel array instead.
                        FITSImageProcessing.SaveFitsFile(filename, writeFileClass.Frame, FliFrame.FliImageType.LowGainDummy);
                    }
                    if (writeFileClass.UseHighGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            // Tagged with the gain under forced naming when more than one gain
                            // image is selected.
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + (isMultipleFitsImages ? "_High_" : "") + writeFileClass.NameHint + FILE_EXTENSION_FIT;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "High_", FILE_EXTENSION_FIT);
                        }
                        FITSImageProcessing.SaveFitsFile(filename, writeFileClass.Frame, FliFrame.FliImageType.HighGainDummy);
                    }
                    if (writeFileClass.UseMergedImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            // Tagged with the gain under forced naming when more than one gain
                            // image is selected.
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + (isMultipleFitsImages ? "_Merge_" : "") + writeFileClass.NameHint + FILE_EXTENSION_FIT;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Merge_", FILE_EXTENSION_FIT);
                        }
                        FITSImageProcessing.SaveFitsFile(filename, writeFileClass.Frame, FliFrame.FliImageType.MergedDummy);
                    }
                }
                if (writeFileClass.IsSaveExposureToJPEGFileChecked)
                {
                    if (writeFileClass.UseLowGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            // Forced JPEG names always include a gain tag between
                            // underscores, e.g. base "Run" and hint "7" give "Run_Low_7.jpg". The
                            // three gain images therefore never collide.
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Low_" + writeFileClass.NameHint + FILE_EXTENSION_JPEG;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Low_", FILE_EXTENSION_JPEG);
                            filenames.Add(filename);
                        }
                        // JPEG and PNG take the frame's transformed pixel array and go through the
                        // 8-bit saver. TIFF below takes the untransformed array.
                        bmsrcL = SaveImageFile8Bit(writeFileClass.Frame, filename, ImageFormat.Jpeg, bmsrcL, writeFileClass.Frame.GetTransformedPixelArray(FliFrame.FliImageType.LowGain));
                    }
                    if (writeFileClass.UseHighGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_High_" + writeFileClass.NameHint + FILE_EXTENSION_JPEG;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "High_", FILE_EXTENSION_JPEG);
                        }
                        bmsrcH = SaveImageFile8Bit(writeFileClass.Frame, filename, ImageFormat.Jpeg, bmsrcH, writeFileClass.Frame.GetTransformedPixelArray(FliFrame.FliImageType.HighGain));
                    }
                    if (writeFileClass.UseMergedImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Merge_" + writeFileClass.NameHint + FILE_EXTENSION_JPEG;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Merge_", FILE_EXTENSION_JPEG);
                        }
                        bmsrcM = SaveImageFile8Bit(writeFileClass.Frame, filename, ImageFormat.Jpeg, bmsrcM, writeFileClass.Frame.GetTransformedPixelArray(FliFrame.FliImageType.Merged));
                    }
                }
                // Uses the same naming rules as JPEG. The bitmap variables may already hold a
                // result from the JPEG pass, and they are passed back in.
                if (writeFileClass.IsSaveExposureToPNGFileChecked)
                {
                    if (writeFileClass.UseLowGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Low_" + writeFileClass.NameHint + FILE_EXTENSION_PNG;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Low_", FILE_EXTENSION_PNG);
                            filenames.Add(filename);
                        }
                        bmsrcL = SaveImageFile8Bit(writeFileClass.Frame, filename, ImageFormat.Png, bmsrcL, writeFileClass.Frame.GetTransformedPixelArray(FliFrame.FliImageType.LowGain));
                    }
                    if (writeFileClass.UseHighGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_High_" + writeFileClass.NameHint + FILE_EXTENSION_PNG;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "High_", FILE_EXTENSION_PNG);
                        }
                        bmsrcH = SaveImageFile8Bit(writeFileClass.Frame, filename, ImageFormat.Png, bmsrcH, writeFileClass.Frame.GetTransformedPixelArray(FliFrame.FliImageType.HighGain));
                    }
                    if (writeFileClass.UseMergedImageChecked) 
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Merge_" + writeFileClass.NameHint + FILE_EXTENSION_PNG;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Merge_", FILE_EXTENSION_PNG);
                        }
                        bmsrcM = SaveImageFile8Bit(writeFileClass.Frame, filename, ImageFormat.Png, bmsrcM, writeFileClass.Frame.GetTransformedPixelArray(FliFrame.FliImageType.Merged));
                    }
                }
                // Per-gain binary files chosen by File_Type; no bitmap variable is involved.
                if (writeFileClass.IsSaveExposureToBINFileChecked)
                {
                    if (writeFileClass.UseLowGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Low_" + writeFileClass.NameHint + FILE_EXTENSION_BIN;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Low_", FILE_EXTENSION_BIN);
                            filenames.Add(filename);
                        }
                        SaveBINFile(writeFileClass.Frame, filename, File_Type.Low);
                    }
                    if (writeFileClass.UseHighGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_High_" + writeFileClass.NameHint + FILE_EXTENSION_BIN;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch{ }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "High_", FILE_EXTENSION_BIN);
                        }
                        SaveBINFile(writeFileClass.Frame, filename, File_Type.High);
                    }
                    if (writeFileClass.UseMergedImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Merge_" + writeFileClass.NameHint + FILE_EXTENSION_BIN;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Merge_", FILE_EXTENSION_BIN);
                        }
                        SaveBINFile(writeFileClass.Frame, filename, File_Type.Merged);
                    }
                }
                // RCD data is written when its box is checked. It is also written, even unchecked,
                // whenever a name hint is given and forced naming is off; in that case the file is
                // saved but its name is not added to the list.
                if (writeFileClass.IsSaveExposureToRCDFileChecked || (!string.IsNullOrEmpty(writeFileClass.NameHint) && !writeFileClass.IsForceFilenameUse))
                {
                    if (writeFileClass.IsForceFilenameUse)
                    {
                        // The forced RCD name has no gain tag or underscore: base "Run" and hint
                        // "7" give Folder\Run7 plus the RCD extension. Under forced naming this
                        // branch is reached only when RCD is checked.
                        filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + writeFileClass.NameHint + FILE_EXTENSION_RCD;
                        if (File.Exists(filename))
                        {
                            try { File.Delete(filename); } catch { }
                        }
                    }
                    else
                    {
                        // The prefix is the base plus "RCDData_", e.g. "RunRCDData_" for base
                        // "Run".
                        filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "RCDData_", FILE_EXTENSION_RCD);
                        if (writeFileClass.IsSaveExposureToRCDFileChecked)
                        {
                            filenames.Add(filename);
                        }
                    }
                    // One RCD file per frame, whatever the gain flags, saved as File_Type.RawData.
                    SaveBINFile(writeFileClass.Frame, filename, File_Type.RawData);
                }

                // RAW and TIFF save the untransformed pixel arrays returned by GetPixelArray.
                if (writeFileClass.IsSaveExposureToRAWFileChecked)
                {
                    if (writeFileClass.UseLowGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Low_" + writeFileClass.NameHint + FILE_EXTENSION_RAW;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Low_", FILE_EXTENSION_RAW);
                            filenames.Add(filename);
                        }
                        // SaveRAWFile receives only the pixel array and the path, not the frame.
                        SaveRAWFile(writeFileClass.Frame.GetPixelArray(FliFrame.FliImageType.LowGain), filename);
                    }
                    if (writeFileClass.UseHighGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_High_" + writeFileClass.NameHint + FILE_EXTENSION_RAW;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "High_", FILE_EXTENSION_RAW);
                            filenames.Add(filename);
                        }
                        SaveRAWFile(writeFileClass.Frame.GetPixelArray(FliFrame.FliImageType.HighGain), filename);
                    }
                    if (writeFileClass.UseMergedImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Merge_" + writeFileClass.NameHint + FILE_EXTENSION_RAW;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Merge_", FILE_EXTENSION_RAW);
                            filenames.Add(filename);
                        }
                        SaveRAWFile(writeFileClass.Frame.GetPixelArray(FliFrame.FliImageType.Merged), filename);
                    }
                }
                // Compression is Zip when IsTiffCompressionZIPChecked is set and None otherwise.
                if (writeFileClass.IsSaveExposureToTIFFFileChecked)
                {
                    if (writeFileClass.UseLowGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Low_" + writeFileClass.NameHint + FILE_EXTENSION_TIFF;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        else
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Low_", FILE_EXTENSION_TIFF);
                            filenames.Add(filename);
                        }
                        // Goes through the full-depth SaveImageFile rather than the 8-bit saver,
                        // and receives whatever bitmap the JPEG or PNG pass left for the same
                        // gain.
                        bmsrcL = SaveImageFile(writeFileClass.Frame, filename, ImageFormat.Tiff, bmsrcL, writeFileClass.Frame.GetPixelArray(FliFrame.FliImageType.LowGain), writeFileClass.IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                    }
                    if (writeFileClass.UseHighGainImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_High_" + writeFileClass.NameHint + FILE_EXTENSION_TIFF;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "High_", FILE_EXTENSION_TIFF);
                            filenames.Add(filename);
                        }
                        bmsrcH = SaveImageFile(writeFileClass.Frame, filename, ImageFormat.Tiff, bmsrcH, writeFileClass.Frame.GetPixelArray(FliFrame.FliImageType.HighGain), writeFileClass.IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                    }
                    if (writeFileClass.UseMergedImageChecked)
                    {
                        if (writeFileClass.IsForceFilenameUse)
                        {
                            filename = writeFileClass.Folder + "\\" + writeFileClass.FileNameBase + "_Merge_" + writeFileClass.NameHint + FILE_EXTENSION_TIFF;
                            if (File.Exists(filename))
                            {
                                try { File.Delete(filename); } catch { }
                            }
                        }
                        {
                            filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Merge_", FILE_EXTENSION_TIFF);
                            filenames.Add(filename);
                        }
                        bmsrcM = SaveImageFile(writeFileClass.Frame, filename, ImageFormat.Tiff, bmsrcM, writeFileClass.Frame.GetPixelArray(FliFrame.FliImageType.Merged), writeFileClass.IsTiffCompressionZIPChecked ? TiffCompressOption.Zip : TiffCompressOption.None);
                    }
                }
                // The metadata file always gets a GetValidFilename name, even under forced naming,
                // and that name is not added to the list.
                if (writeFileClass.IsSaveMetaDataToFileChecked)
                {
                    filename = GetValidFilename(writeFileClass.Folder, writeFileClass.FileNameBase + "Metadata_", FILE_EXTENSION_TXT);
                    SaveMetadataFile(writeFileClass.Frame, filename);
                }
                // Runs last, so the list it receives holds every name gathered above.
                if (writeFileClass.SaveSectorsAsFiles)
                {
                    WriteFileSectors(writeFileClass.Frame, writeFileClass.Folder, filenames);
                }

            }
            catch (Exception ex)
            {
                // The flag on the shared manager limits the message box to the first failure, and
                // this method never clears it. Either way the exception stops here, so the caller
                // cannot tell that the write failed.
                if (!fliProCameraManager.FileWriteError)
                {
                    // MessageBox.Show is modal and blocks this thread until the user dismisses it.
                    System.Windows.MessageBox.Show("Error encountered writing to folder:\n" + writeFileClass.Folder + "\n\n" + ex.Message);
                    fliProCameraManager.FileWriteError = true;
                }
            }
        }
    }
}
