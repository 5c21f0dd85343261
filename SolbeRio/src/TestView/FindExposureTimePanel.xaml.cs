/*
 * Binds a find-exposure-time panel to the shared TesterRoutinesViewModel and gives its controls
 * fixed tooltip texts. Browse, LED and hex-input actions are passed to the view model. Status
 * changes from the view model are copied into the status box and scrolled into view, and a new
 * active camera rebuilds the DataContext. Each time the panel becomes visible, focus moves to the
 * region-definition file box after a short delay. Typed real numbers are filtered so that a
 * keystroke adds digits, a minus only at the start, and a decimal point only if none is present.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrataNo;
using SolbeRio.TestViewModel;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for FindExposureTimePanel.xaml
    /// </summary>
    public partial class FindExposureTimePanel : CalteBex.Mvvm.ObservableUserControl, System.Windows.Markup.IComponentConnector
    {
        #region Private Data Members

        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        #region ToolTips
        
        /// <summary>
        /// Fixed tooltip texts, returned unchanged by the ToolTip properties below.
        /// </summary>
        private const string TOOL_TIP_TARGET_IMAGE = "The Image to be used when calculating the new Exposure Time.";
        private const string TOOL_TIP_TARGET_MEAN_VALUE = "The Mean value to be found by adjusting the Exposure Time.";
        private const string TOOL_TIP_TOLERANCE = "The Tolerance to determine when an acceptible Exposure Time has been found.";
        private const string TOOL_TIP_USE_HIGH_IMAGE = "Use the High Gain Image to adjusting the Exposure Time.";
        private const string TOOL_TIP_USE_LOW_IMAGE = "Use the Loe Gain Image to adjusting the Exposure Time.";

        #endregion

        #endregion

        #region Constructor(s)

        public FindExposureTimePanel()
        {
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // The context holds only this panel and the view model, with no camera reference.
            DataContext = new  { Root = this, TesterRoutinesViewModel = trvm };
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(NotifyVisibleChangedProc);
            fliProCameraManager.NewActiveCameraActionSecondary += new EventHandler<FliProCameraManager.ActiveCameraEventArgs>(NotifyNewActiveCameraActionProc);
            trvm.FindExposureStatusChangeAction += new EventHandler<TesterRoutinesViewModel.FindExposureStatusEventArgs>(NotifyStatusChangeActionProc);
        }
        #endregion

        #region ToolTips
        
        public string TargetImageToolTip
        {
            get { return TOOL_TIP_TARGET_IMAGE; }
        }
        public string TargetMeanValueToolTip
        {
            get { return TOOL_TIP_TARGET_MEAN_VALUE; }
        }
        public string ToleranceToolTip
        {
            get { return TOOL_TIP_TOLERANCE; }
        }
        public string UseHighImageToolTip
        {
            get { return TOOL_TIP_USE_HIGH_IMAGE; }
        }
        public string UseLowImageToolTip
        {
            get { return TOOL_TIP_USE_LOW_IMAGE; }
        }
        #endregion
        #region Event Handler(s)

        private void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            // The view model shows the file picker and keeps the result; the caret then goes to
            // the end of the box so the end of the path is shown.
            trvm.OpenRegionDefinitionFile();
            txtRegionDefinitionFile.Focus();
            txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;
        }

        private void LEDsText_LostFocus(object sender, RoutedEventArgs e)
        {
            trvm.LEDsText_LostFocus(sender, e);
        }

        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            var testTime = DateTime.Now;
            // Setting null first makes every binding detach and then attach again to the new
            // context object.
            DataContext = null;
            DataContext = new { Root = this, TesterRoutinesViewModel = trvm };
            OnPropertyChanged("EngineeringModeVisibility");
        }

        private void NotifyStatusChangeActionProc(object sender, TesterRoutinesViewModel.FindExposureStatusEventArgs e)
        {
            // An empty or null status is ignored; otherwise the whole MeanStatusText from the view
            // model, not just e.Status, replaces the box text, and the box is scrolled to the end.
            if(!string.IsNullOrEmpty(e.Status))
            {
                txtMeanStatusText.Text = trvm.MeanStatusText;
                txtMeanStatusText.SelectionStart = txtMeanStatusText.Text.Length;
                txtMeanStatusText.CaretIndex = txtMeanStatusText.Text.Length;
                txtMeanStatusText.ScrollToEnd();                
            }
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // Focus moves only when finding the exposure time is the active routine.
            if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_FindExposureTime)
            {
                txtRegionDefinitionFile.Focus();
                txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Same delayed focus as the binning panel: a worker thread waits 200 ms and then
                // calls back onto the UI thread.
                System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(NotifyVisibilityChanged));
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            // Dispatcher.Invoke is needed because focus and caret may only be touched on the UI
            // thread.
            Dispatcher.Invoke(new Action(() => { NotifyVisibilityChangeActionProc(null, null); }));
        }

        #endregion

        #region Validation

        private void NumberRealValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Digits are accepted at once; anything else starts out rejected and gets through only
            // by the cases below.
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
            if (e.Handled)
            {
                TextBox tb = (TextBox)sender;
                // When the whole text is selected, which includes an empty box, a minus or a point
                // may replace it; for example, selecting "12" and typing "-" leaves "-".
                if ((tb.SelectionStart == 0) && (tb.SelectionLength == tb.Text.Length))
                {
                    if ((e.Text.Equals("-")) || (e.Text.Equals(".")))
                    {
                        e.Handled = false;
                    }
                }
                else
                {
                    if (e.Text.Equals("-"))
                    {
                        // A minus is allowed only at the very start and only if the text does not
                        // already begin with one; for example, a caret at 0 in "5" gives "-5",
                        // while "-5" rejects a second minus.
                        if ((string.IsNullOrEmpty(tb.Text)) || (tb.SelectionStart == 0))
                        {
                            if (!tb.Text.StartsWith("-"))
                            {
                                e.Handled = false;
                            }
                        }
                    }
                    if (e.Text.Equals("."))
                    {
                        // A point is allowed only if the text has none yet; for example, "12.5"
                        // rejects another ".".
                        if (!tb.Text.Contains("."))
                        {
                            e.Handled = false;
                        }
                    }

                }
            }
        }
        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }
        #endregion
    }
}
