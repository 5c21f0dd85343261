/*
 * A WPF panel for the ratio calculation routine lets the user pick two PRNU files and a target CSV
 * folder, and the choices are kept on the shared TesterRoutinesViewModel singleton. The
 * constructor binds the XAML to an object that exposes the panel, that view model and the camera.
 * Each time the panel becomes visible, a worker thread waits 200 ms and then hands control back to
 * the UI thread. There it walks focus through the path text boxes, so each box scrolls to the end
 * of its path.
 */
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using static SolbeRio.TestViewModel.TesterRoutinesViewModel;

namespace SolbeRio.TestView {
    /// <summary>
    /// Interaction logic for RatioCalculationPanel.xaml
    /// </summary>
    public partial class RatioCalculationPanel : ObservableUserControl {
        private const string TOOL_TIP_BOTTOM_RIGHT = "The Bottom Right pixel of the region to be saved from the Image.";
        private const string TOOL_TIP_IMAGE_PIXEL_BOTTOM_RIGHT_X = "Bottom Right X pixel value of the region to be saved from the Image.";
        private const string TOOL_TIP_IMAGE_PIXEL_BOTTOM_RIGHT_Y = "Bottom Right Y pixel value of the region to be saved from the Image.";
        private const string TOOL_TIP_IMAGE_PIXEL_TOP_LEFT_X = "Top Left X pixel value of the region to be saved from the Image.";
        private const string TOOL_TIP_IMAGE_PIXEL_TOP_LEFT_Y = "Top Left Y pixel value of the region to be saved from the Image.";
        private const string TOOL_TIP_PIXEL_BOX = "The pixel box of the region to be saved from the Image.";
        private const string TOOL_TIP_PIXEL_BOX_X = "The X pixel values of the region to be saved from the Image.";
        private const string TOOL_TIP_PIXEL_BOX_Y = "The Y pixel values of the region to be saved from the Image.";
        private const string TOOL_TIP_TOP_LEFT = "The Top Left pixel of the region to be saved from the Image.";

        /// <summary>
        /// Both fields hold process-wide singletons that are read once in the constructor.
        /// </summary>
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        public RatioCalculationPanel() {
            fliProCameraManager = FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;

            InitializeComponent();

            // XAML bindings resolve through the This, Trvm and Camera paths, so renaming a member
            // here breaks them. Camera holds whatever camera was active when the panel was built.
            DataContext = new {
                This = this,
                Trvm = trvm,
                Camera = fliProCameraManager.ActiveCamera
            }
            ;

            // The handler fires on both showing and hiding, and NotifyVisibleChangedProc filters
            // out hiding.
            IsVisibleChanged += NotifyVisibleChangedProc;
        }

        public class DSNUUnitClass {
            public string ValueString { get; set; }
            public int NumberOfBits { get; set; }
        }

        public string BottomRightToolTip { get { return TOOL_TIP_BOTTOM_RIGHT; } }
        public string ImagePixelBottomRightXToolTip { get { return TOOL_TIP_IMAGE_PIXEL_BOTTOM_RIGHT_X; } }
        public string ImagePixelBottomRightYToolTip { get { return TOOL_TIP_IMAGE_PIXEL_BOTTOM_RIGHT_Y; } }
        public string ImagePixelTopLeftXToolTip { get { return TOOL_TIP_IMAGE_PIXEL_TOP_LEFT_X; } }
        public string ImagePixelTopLeftYToolTip { get { return TOOL_TIP_IMAGE_PIXEL_TOP_LEFT_Y; } }
        public string PixelBoxToolTip { get { return TOOL_TIP_PIXEL_BOX; } }
        public string PixelBoxXToolTip { get { return TOOL_TIP_PIXEL_BOX_X; } }
        public string PixelBoxYToolTip { get { return TOOL_TIP_PIXEL_BOX_Y; } }

        public string TopLeftToolTip { get { return TOOL_TIP_TOP_LEFT; } }

        #region Number Validation For Upper Limit Textbox
        /// <summary>
        /// Typed text is rejected unless it is one or more digits. For example, "7" passes, while
        /// "-" or "." is blocked, so negative and decimal values cannot be typed.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        #endregion //Number Validation For Upper Limit Textbox

        #region Init

        /// <summary>
        /// The view model call's result is not used here. Focusing before setting CaretIndex makes
        /// the box scroll, so the end of a long path stays in view.
        /// </summary>
        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e) {
            trvm.OpenTargetCSVFolder("Target CSV Folder");
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        /// <summary>
        /// The chosen path is stored on the view model, and the bound text box shows it.
        /// </summary>
        private void BrowsePRNUFile1_Click(object sender, RoutedEventArgs e) {
            trvm.PRNUFile1 = trvm.OpenSingleFile("PRNU File 1");
            txtPRNUFile1.Focus();
            txtPRNUFile1.CaretIndex = txtPRNUFile1.Text.Length;
        }

        private void BrowsePRNUFile2_Click(object sender, RoutedEventArgs e) {
            trvm.PRNUFile2 = trvm.OpenSingleFile("PRNU File 2");
            txtPRNUFile2.Focus();
            txtPRNUFile2.CaretIndex = txtPRNUFile2.Text.Length;
        }

        /// <summary>
        /// This functions "does" something when the user selects 
        /// the ratio calculation panel.  This routine parallels the routine
        /// within the class FPNFrameCalculationTotalsPanel".
        /// </summary>
        /// <param name="sender">Standard Param</param>
        /// <param name="e">Standard Param</param>
        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e) {
            // Visibility alone is not enough, because the work runs only when ratio calculation is
            // the active routine.
            if (trvm.ActiveRoutine == Routine_Enum.Routine_RatioCalculation) {
                bool understandPS = trvm.UsePixelSumming;

                // Each box is focused in turn so that its caret move scrolls it. The last focus
                // stays on the CSV path box.
                txtPRNUFile1.Focus();
                txtPRNUFile1.CaretIndex = txtPRNUFile1.Text.Length;
                txtPRNUFile2.Focus();
                txtPRNUFile2.CaretIndex = txtPRNUFile2.Text.Length;
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
            }
        }

        /// <summary>
        /// Kick off a thread to "handle" calling the routine "NotifyVisibilityChanged".
        /// </summary>
        /// <param name="sender">Standard Param</param>
        /// <param name="e">Standard Param</param>
        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e) {
            // A new thread is started for every showing of the panel.
            if (IsVisible) {
                Thread notifyVisibleChanged = new Thread(
                    new ThreadStart(NotifyVisibilityChanged)
                )
                ;

                notifyVisibleChanged.Start();
            }
        }

        /// <summary>
        /// Ensure that the thread handle is named for debug purposes, wait a
        /// little while and then call the routine "NotifyVisibilityChangeActionProc".
        /// This seems to be enough time to ensure that the panel becomes visible
        /// BEFORE executing the routine "NotifyVisibilityChangeActionProc".  At least
        /// that is what appears to be happening during test.
        /// </summary>
        private void NotifyVisibilityChanged() {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            // The 200 ms pause lets the panel finish becoming visible before its text boxes are
            // touched.
            Thread.Sleep(200);
            // Text boxes can only be touched on the UI thread, so the call is marshalled through
            // the Dispatcher. Invoke blocks this worker until the action ends, and the null
            // arguments are ignored by the action.
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }

        #endregion Init
    }
}
