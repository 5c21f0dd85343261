using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for FileGeneratorPanel.xaml: the folder of .rcd files that the File
    /// Generator routine converts, and the output folder it writes them to.
    /// </summary>
    public partial class FileGeneratorPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        public FileGeneratorPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { trvm, manager = fliProCameraManager };
        }
    }
}
