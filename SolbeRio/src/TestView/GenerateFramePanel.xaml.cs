/*
 * Code-behind for a panel whose buttons forward each request to the shared
 * TesterRoutinesViewModel: four browse actions and the average, difference and sum generators.
 * After each browse, the matching text box gets focus and its caret moves to the end of the text.
 * Each time the control becomes visible, a new thread waits 200 ms and then uses the Dispatcher to
 * run the same caret step on all four boxes, but only while GenerateFrame is the active routine.
 * The DataContext is an anonymous object that exposes the control and the view model.
 */
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;
using System;
using System.Windows;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for GenerateFramePanel.xaml
    /// </summary>
    public partial class GenerateFramePanel : ObservableUserControl
    {
        #region Fields

        /// <summary>
        /// The object from TesterRoutinesViewModel.Instance, taken once in the constructor; every
        /// handler here calls into it.
        /// </summary>
        private TesterRoutinesViewModel trvm;

        #endregion

        // --------------------------------------------------------------------------------------------------
        #region Constructors
        // --------------------------------------------------------------------------------------------------

        /// <summary>
        /// Constructor.
        /// </summary>
        public GenerateFramePanel()
        {
            InitializeComponent();
            this.trvm = TesterRoutinesViewModel.Instance;
            this.DataContext = new
            {
                ThisControl = this,
                TesterRoutinesViewmodel = trvm,
            };

            // IsVisibleChanged fires on both showing and hiding, so the handler itself checks
            // IsVisible.
            this.IsVisibleChanged += NotifyVisibleChangedProc;
        }

        #endregion

        // --------------------------------------------------------------------------------------------------
        #region Methods
        // --------------------------------------------------------------------------------------------------

        private void BrowseBaseFile_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.OpenBaseFile();
            this.txtBaseFile.Focus();
            // Setting CaretIndex to Text.Length puts the caret after the last character, so the
            // end of the chosen path is in view.
            this.txtBaseFile.CaretIndex = this.txtBaseFile.Text.Length;
        }

        private void BrowseFileList_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other browse handlers, this one stores the return value of OpenFileList
            // back into FileList.
            this.trvm.FileList = this.trvm.OpenFileList();
            this.txtFileList.Focus();
            this.txtFileList.CaretIndex = this.txtFileList.Text.Length;
        }

        private void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.OpenRegionDefinitionFile();
            this.txtRegionDefinitionFile.Focus();
            this.txtRegionDefinitionFile.CaretIndex = this.txtRegionDefinitionFile.Text.Length;
        }

        private void BrowseSubtractFile_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.OpenSubtractFile();
            this.txtSubtractFile.Focus();
            this.txtSubtractFile.CaretIndex = this.txtSubtractFile.Text.Length;
        }

        private void GenerateAverage_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.GenerateAverage();
        }

        private void GenerateDifference_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.GenerateDifference();
        }

        private void GenerateSum_Click(object sender, RoutedEventArgs e)
        {
            this.trvm.GenerateSum();
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            // The boxes are focused one after another, so txtSubtractFile ends up with keyboard
            // focus; the caret in each box is still left at its end.
            if (this.trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_GenerateFrame)
            {
                this.txtBaseFile.Focus();
                this.txtBaseFile.CaretIndex = this.txtBaseFile.Text.Length;
                this.txtFileList.Focus();
                this.txtFileList.CaretIndex = this.txtFileList.Text.Length;
                this.txtRegionDefinitionFile.Focus();
                this.txtRegionDefinitionFile.CaretIndex = this.txtRegionDefinitionFile.Text.Length;
                this.txtSubtractFile.Focus();
                this.txtSubtractFile.CaretIndex = this.txtSubtractFile.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // Each time the control is shown, a new thread is started so the delay below does
                // not block the UI thread.
                System.Threading.Thread thrd = new System.Threading.Thread(NotifyVisibilityChanged);
                thrd.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            DrataNo.FliProCameraManager.NameThread("NotifyVisibilityChanged");
            // The wait and the Invoke run on the worker thread, and Dispatcher.Invoke hands the
            // text box work back to the UI thread that owns the controls.
            System.Threading.Thread.Sleep(200);
            Dispatcher.Invoke(() => NotifyVisibilityChangeActionProc(null, null));
        }

        #endregion
    }
}
