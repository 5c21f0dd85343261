using System.Windows;
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for UndoImageCorrectionPanel.xaml: the image files whose dark (DSNU) and
    /// flat-field (PRNU) corrections the Undo Image Correction routine reverses, the DSNU and PRNU
    /// files it reverses them with, and the output folder.
    /// </summary>
    public partial class UndoImageCorrectionPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        public UndoImageCorrectionPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { trvm, manager = fliProCameraManager };
        }

        /// <summary>
        /// A cancelled dialog returns an empty string and leaves the current list in place.
        /// </summary>
        private void BrowseImageFrameFiles_Click(object sender, RoutedEventArgs e)
        {
            string files = trvm.OpenImageFileList("Image");
            if (!string.IsNullOrEmpty(files))
            {
                trvm.ImageFrameFiles = files;
            }
            txtImageFrameFiles.Focus();
            txtImageFrameFiles.CaretIndex = txtImageFrameFiles.Text.Length;
        }

        private void BrowseDSNUFiles_Click(object sender, RoutedEventArgs e)
        {
            string file = trvm.OpenSingleFile("DSNU File");
            if (!string.IsNullOrEmpty(file))
            {
                trvm.DSNUFiles = file;
            }
            txtDSNUFiles.Focus();
            txtDSNUFiles.CaretIndex = txtDSNUFiles.Text.Length;
        }

        private void BrowsePRNUFiles_Click(object sender, RoutedEventArgs e)
        {
            string file = trvm.OpenSingleFile("PRNU File");
            if (!string.IsNullOrEmpty(file))
            {
                trvm.PRNUFiles = file;
            }
            txtPRNUFiles.Focus();
            txtPRNUFiles.CaretIndex = txtPRNUFiles.Text.Length;
        }
    }
}
