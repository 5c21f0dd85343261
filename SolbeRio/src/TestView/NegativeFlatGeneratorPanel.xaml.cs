/*
 * Code-behind for a panel that chooses a dark file and takes band edge values. The browse handler
 * starts a WinForms dialog in the folder of the saved DarkFile setting. On OK, it writes the path
 * to TesterRoutinesViewModel.DarkFile, copies it into ToolSettings, calls UpdateToolSettings(true)
 * and refreshes the dark file tooltip. NumberValidationTextBox rejects any text input that is not
 * all digits. When the panel is shown, a delayed call on the UI thread moves the caret and
 * refreshes the tooltip, but only if NegativeFlatGenerator is the active routine or the active
 * client routine.
 */
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for NegativeFlatGeneratorPanel.xaml
    /// </summary>
    public partial class NegativeFlatGeneratorPanel : ObservableUserControl
    {
        #region Constants
        /// <summary>
        /// Each description constant below is returned unchanged by the matching ToolTip property.
        /// </summary>
        private const string TOOL_TIP_DARK_FILE = "The Dark file to be used in generating the Flat File multiplier.";
        private const string TOOL_TIP_LEFT_BAND = "The Left Band on the Dark image to be used in generating the Left Mean in the Flat File multiplier.";
        private const string TOOL_TIP_LEFT_BAND_LEFT_EDGE = "The Left Edge of the Left Band used in calculating the Left Mean.";
        private const string TOOL_TIP_LEFT_BAND_RIGHT_EDGE = "The Right Edge of the Left Band used in calculating the Left Mean.";
        private const string TOOL_TIP_LEFT_EDGE = "The Left Edges of the Bands used in calculating the Means.";
        private const string TOOL_TIP_LEFT_MEAN = "The resulting Left Mean of the Dark file.";
        private const string TOOL_TIP_REGIONS_USED_FOR_MEAN_CAL = "These fields will be used to define the vertical bands used in calculating the Means.";
        private const string TOOL_TIP_RIGHT_BAND = "The Right Band on the Dark image to be used in generating the Right Mean in the Flat File multiplier.";
        private const string TOOL_TIP_RIGHT_BAND_LEFT_EDGE = "The Left Edge of the Right Band used in calculating the Right Mean.";
        private const string TOOL_TIP_RIGHT_BAND_RIGHT_EDGE = "The Right Edge of the Right Band used in calculating the Right Mean.";
        private const string TOOL_TIP_RIGHT_EDGE = "The Right Edges of the Bands used in calculating the Means.";
        private const string TOOL_TIP_RIGHT_MEAN = "The resulting Right Mean of the Dark file.";
        #endregion

        #region Fields

        /// <summary>
        /// Used here only for ToolSettings and UpdateToolSettings; unlike in MergeCorrectionPanel,
        /// it is not placed in the DataContext.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        #endregion

        // --------------------------------------------------------------------------------------------------
        #region Constructors
        // --------------------------------------------------------------------------------------------------

        /// <summary>
        /// Constructor.
        /// </summary>
        public NegativeFlatGeneratorPanel()
        {
            InitializeComponent();

            this.fliProCameraManager = FliProCameraManager.Instance;
            this.trvm = TesterRoutinesViewModel.Instance;
            // Exposes only the control and the view model, so bindings cannot reach the camera
            // manager through this DataContext.
            this.DataContext = new
            {
                ThisControl = this,
                TesterRoutinesViewmodel = trvm,
            };

            // The handler acts only when the control becomes visible.
            this.IsVisibleChanged += NotifyVisibleChangedProc;
        }

        #endregion

        // --------------------------------------------------------------------------------------------------
        #region Properties
        // --------------------------------------------------------------------------------------------------

        public string DarkFileToolTip
        {
            get
            {
                return TOOL_TIP_DARK_FILE;
            }
        }


        public string DarkFileTextBoxToolTip
        {
            get
            {
                // A non-empty path in txtDarkFile becomes the tooltip; otherwise the description
                // is shown.
                if (!String.IsNullOrEmpty(this.txtDarkFile.Text))
                {
                    return this.txtDarkFile.Text;
                }

                return TOOL_TIP_DARK_FILE;
            }
        }

        public string LeftBandToolTip
        {
            get
            {
                return TOOL_TIP_LEFT_BAND;
            }
        }

        public string LeftBandLeftEdgeToolTip
        {
            get
            {
                return TOOL_TIP_LEFT_BAND_LEFT_EDGE;
            }
        }

        public string LeftBandRightEdgeToolTip
        {
            get
            {
                return TOOL_TIP_LEFT_BAND_RIGHT_EDGE;
            }
        }

        public string LeftEdgeToolTip
        {
            get
            {
                return TOOL_TIP_LEFT_EDGE;
            }
        }

        public string LeftMeanToolTip
        {
            get
            {
                return TOOL_TIP_LEFT_MEAN;
            }
        }

        public string RegionsUsedForMeanCalculationToolTip
        {
            get
            {
                return TOOL_TIP_REGIONS_USED_FOR_MEAN_CAL;
            }
        }

        public string RightBandLeftEdgeToolTip
        {
            get
            {
                return TOOL_TIP_RIGHT_BAND_LEFT_EDGE;
            }
        }

        public string RightBandRightEdgeToolTip
        {
            get
            {
                return TOOL_TIP_RIGHT_BAND_RIGHT_EDGE;
            }
        }

        public string RightBandToolTip
        {
            get
            {
                return TOOL_TIP_RIGHT_BAND;
            }
        }

        public string RightEdgeToolTip
        {
            get
            {
                return TOOL_TIP_RIGHT_EDGE;
            }
        }

        public string RightMeanToolTip
        {
            get
            {
                return TOOL_TIP_RIGHT_MEAN;
            }
        }
        #endregion

        // --------------------------------------------------------------------------------------------------
        #region Methods
        // --------------------------------------------------------------------------------------------------

        private void BrowseDarkFile_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Dark File";
                ofd.CheckFileExists = true;
                ofd.Filter = "All Files |*" + 
                             "|BIN (*.bin) |*.bin" + 
                             "|FITS Files (*.fit; *.fts; *.fits)|*.fit; *fts; *.fits" +
                             "|JPeg Files (*jpg; *.jpeg)|*.jpg; *.jpeg" +
                             "|PNG Files (*.png)|*.png" +
                             "|RAW (*.raw)|*.raw" +
                             "|RCD (*.rcd)|*.rcd" +
                             "|TIFF Files (*.tif; *.tiff)|*.tif; *.tiff";
                ofd.Multiselect = false;
                // Example: a saved DarkFile of D:\darks\d1.fit opens the dialog in D:\darks; an
                // empty setting leaves the folder to the dialog.
                ofd.InitialDirectory = (String.IsNullOrEmpty(fliProCameraManager.ToolSettings.DarkFile)
                                            ? String.Empty
                                            : System.IO.Path.GetDirectoryName(fliProCameraManager.ToolSettings.DarkFile));
                ofd.RestoreDirectory = true;

                // On Cancel, nothing is stored, but focus and caret still move to txtDarkFile.
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The path goes to the view model, not the camera manager, and ToolSettings
                    // then copies it from there.
                    this.trvm.DarkFile = ofd.FileName;
                    fliProCameraManager.ToolSettings.DarkFile = this.trvm.DarkFile;
                    fliProCameraManager.UpdateToolSettings(true);
                    // Needed because DarkFileTextBoxToolTip reads the text box at get time and
                    // raises no notice of its own.
                    OnPropertyChanged("DarkFileTextBoxToolTip");
                }
            }

            this.txtDarkFile.Focus();
            this.txtDarkFile.CaretIndex = this.txtDarkFile.Text.Length;
        }

        /// <summary>
        /// Keeps the tooltip in step with typing or any other change to the box text.
        /// </summary>
        private void File_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("DarkFileTextBoxToolTip");
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The anchors and + require the whole input to be one or more digits: "7" passes,
            // while "-", "." or an empty string fail.
            Regex regex = new Regex("^[0-9]+$"); //regex that matches allowed text
            // Setting Handled to true stops the rejected text from reaching the box, so only
            // unsigned whole numbers can be typed.
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // Checks both ActiveRoutine and ActiveRoutineClients, so the refresh runs when either
            // one names this routine.
            if (this.trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_NegativeFlatGenerator ||
               this.trvm.ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_NegativeFlatGenerator)
            {
                this.txtDarkFile.Focus();
                this.txtDarkFile.CaretIndex = this.txtDarkFile.Text.Length;
                // Refreshes the tooltip after the caret step so it matches the current text.
                OnPropertyChanged("DarkFileTextBoxToolTip");
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // A new thread per show keeps the 200 ms wait off the UI thread.
                System.Threading.Thread thrd = new System.Threading.Thread(NotifyVisibilityChanged);
                thrd.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            // Dispatcher.Invoke moves the text box work back onto the UI thread that owns the
            // controls.
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }

        #endregion
    }
}
