/*
 * Backs a WPF panel for DSNU frame calculation, where the user picks a target CSV folder and lists
 * of high- and low-gain DSNU, PRNU and PRNU-DSNU image files through the shared
 * TesterRoutinesViewModel. Each browse button stores the view model's dialog result in the
 * matching property, then focuses the matching text box with the caret at the end. When the panel
 * becomes visible, a new thread waits 200 ms and then, on the UI thread, cycles focus through the
 * text boxes and recomputes the high-gain DSNU factor from the low-gain factor and the control
 * panel's gain ratio, but only if a DSNU routine is active.
 */
using DrataNo;
using SolbeRio.TestViewModel;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for DSNUFrameCalculationPanel.xaml
    /// </summary>
    public partial class DSNUFrameCalculationPanel : CalteBex.Mvvm.ObservableUserControl
    {
        /// <summary>
        /// Supplies GainRatio for the high-gain factor calculation.
        /// </summary>
        private ZalneNia.ControlPanelViewModel cpvm;

        private FliProCameraManager fliProCameraManager;

        private TesterRoutinesViewModel trvm;

        /// <summary>
        /// Seventeen bit-count choices, 0 through 16, filled by Initialize.
        /// </summary>
        public List<DSNUUnitClass> DSNUUnitList { get; set; }

        public DSNUFrameCalculationPanel()
        {
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            cpvm = ZalneNia.ControlPanelViewModel.Instance;
            InitializeComponent();
            this.DataContext = new
            {
                view = this,
                cpvm = cpvm,
                trvm = trvm,
                acam = fliProCameraManager.ActiveCamera,
            };
            Initialize();

            // Subscribed after Initialize, so the unit list exists before any visibility handling
            // runs.
            this.IsVisibleChanged += NotifyVisibleChangedProc;
        }

        private void Initialize()
        {
            // Each entry's ValueString is the decimal text of its NumberOfBits.
            DSNUUnitList = new List<DSNUUnitClass>
            { new DSNUUnitClass{ValueString = "0", NumberOfBits = 0},
                new DSNUUnitClass{ValueString = "1", NumberOfBits = 1},
                new DSNUUnitClass{ValueString = "2", NumberOfBits = 2},
                new DSNUUnitClass{ValueString = "3", NumberOfBits = 3},
                new DSNUUnitClass{ValueString = "4", NumberOfBits = 4},
                new DSNUUnitClass{ValueString = "5", NumberOfBits = 5},
                new DSNUUnitClass{ValueString = "6", NumberOfBits = 6},
                new DSNUUnitClass{ValueString = "7", NumberOfBits = 7},
                new DSNUUnitClass{ValueString = "8", NumberOfBits = 8},
                new DSNUUnitClass{ValueString = "9", NumberOfBits = 9},
                new DSNUUnitClass{ValueString = "10", NumberOfBits = 10},
                new DSNUUnitClass{ValueString = "11", NumberOfBits = 11},
                new DSNUUnitClass{ValueString = "12", NumberOfBits = 12},
                new DSNUUnitClass{ValueString = "13", NumberOfBits = 13},
                new DSNUUnitClass{ValueString = "14", NumberOfBits = 14},
                new DSNUUnitClass{ValueString = "15", NumberOfBits = 15},
                new DSNUUnitClass{ValueString = "16", NumberOfBits = 16},
            };
        }

        /// <summary>
        /// Accepts only compositions made entirely of digits; for example "7" passes and "." is
        /// blocked.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder("Target DSNU Image Folder");
            // Focusing and moving the caret to the end puts the end of a long path in view.
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        private void BrowseHighGainDSNUFiles_Click(object sender, RoutedEventArgs e)
        {
            trvm.HighGainDSNUFiles = trvm.OpenImageFileList("High Gain DSNU");
            txtHighGainDSNUFiles.Focus();
            txtHighGainDSNUFiles.CaretIndex = txtHighGainDSNUFiles.Text.Length;
        }

        private void BrowseHighGainPRNUFiles_Click(object sender, RoutedEventArgs e)
        {
            trvm.HighGainPRNUFiles = trvm.OpenImageFileList("High Gain PRNU");
            txtHighGainPRNUFiles.Focus();
            txtHighGainPRNUFiles.CaretIndex = txtHighGainPRNUFiles.Text.Length;
        }

        private void BrowseHighGainPRNU_DSNUFiles_Click(object sender, RoutedEventArgs e)
        {
            trvm.HighGainPRNU_DSNUFiles = trvm.OpenImageFileList("High Gain PRNU DSNU File");
            txtHighGainPRNU_DSNUFiles.Focus();
            txtHighGainPRNU_DSNUFiles.CaretIndex = txtHighGainPRNU_DSNUFiles.Text.Length;
        }

        private void BrowseLowGainDSNUFiles_Click(object sender, RoutedEventArgs e)
        {
            trvm.LowGainDSNUFiles = trvm.OpenImageFileList("Low Gain DSNU");
            txtLowGainDSNUFiles.Focus();
            txtLowGainDSNUFiles.CaretIndex = txtLowGainDSNUFiles.Text.Length;
        }

        private void BrowseLowGainPRNUFiles_Click(object sender, RoutedEventArgs e)
        {
            trvm.LowGainPRNUFiles = trvm.OpenImageFileList("Low Gain PRNU");
            txtLowGainPRNUFiles.Focus();
            txtLowGainPRNUFiles.CaretIndex = txtLowGainPRNUFiles.Text.Length;
        }

        private void BrowseLowGainPRNU_DSNUFiles_Click(object sender, RoutedEventArgs e)
        {
            trvm.LowGainPRNU_DSNUFiles = trvm.OpenImageFileList("Low Gain PRNU DSNU File");
            txtLowGainPRNU_DSNUFiles.Focus();
            txtLowGainPRNU_DSNUFiles.CaretIndex = txtLowGainPRNU_DSNUFiles.Text.Length;
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // Acts only when either the active routine or the active client routine is DSNU frame
            // calculation; otherwise the boxes and factors are left alone.
            if(trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_DSNUFrameCalculation ||
               trvm.ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_DSNUFrameCalculationClient)
            {
                bool previousValue = trvm.UsePixelSumming;
                trvm.UsePixelSumming = true; //to update the ScrollingBars
                //to make the texticon dissapear after the click; and to update the scrollingbars
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;

                // Boxes are focused one after another, so the last one, txtHighGainPRNU_DSNUFiles,
                // keeps focus afterwards.
                txtLowGainDSNUFiles.Focus();
                txtLowGainDSNUFiles.CaretIndex = txtLowGainDSNUFiles.Text.Length;
                txtHighGainDSNUFiles.Focus();
                txtHighGainDSNUFiles.CaretIndex = txtHighGainDSNUFiles.Text.Length;

                txtLowGainPRNUFiles.Focus();
                txtLowGainPRNUFiles.CaretIndex = txtLowGainPRNUFiles.Text.Length;
                txtHighGainPRNUFiles.Focus();
                txtHighGainPRNUFiles.CaretIndex = txtHighGainPRNUFiles.Text.Length;

                txtLowGainPRNU_DSNUFiles.Focus();
                txtLowGainPRNU_DSNUFiles.CaretIndex = txtLowGainPRNU_DSNUFiles.Text.Length;
                txtHighGainPRNU_DSNUFiles.Focus();
                txtHighGainPRNU_DSNUFiles.CaretIndex = txtHighGainPRNU_DSNUFiles.Text.Length;

                // For example a low-gain factor of 100 and a gain ratio of 2.5 give 250; the int
                // cast drops any fraction, so 101 × 2.5 = 252.5 gives 252.
                trvm.HighGainDiffFactorDSNU = (int)(trvm.LowGainDiffFactorDSNU * cpvm.GainRatio);
                trvm.UsePixelSumming = previousValue; //restores the previous value
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only becoming visible starts the delayed update; hiding the panel does nothing, and
            // each showing starts its own thread.
            if (IsVisible)
            {//necessary to wait for the scrollbars gets updated
                Thread waitAndNotify = new Thread(NotifyVisibilityChanged);
                waitAndNotify.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            Thread.Sleep(200); //at least 160 delay is necessary in order to update the values
            // Invoke blocks the worker until the UI thread has run the update, since the text
            // boxes may only be touched on the dispatcher thread.
            Dispatcher.Invoke(
               new Action(
                   delegate
                   {
                       NotifyVisibilityChangeActionProc(null, null);
                   }
               )
            );
        }

        /// <summary>
        /// Pairs a display string with the bit count it selects, for the DSNUUnitList entries.
        /// </summary>
        public class DSNUUnitClass
        {
            public string ValueString { get; set; }

            public int NumberOfBits { get; set; }
        }
    }
}
