using System.Windows;
using System.Windows.Input;
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{ /// <summary>
  /// Interaction logic for SetRegistersClientsPanel.xaml
  /// </summary>
    public partial class SetRegistersClientsPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;


        public SetRegistersClientsPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { @this = this, trvm };
        }

        
        /// <summary>
        /// Keeps the register field hex-only, using the same rule as the other panels.
        /// </summary>
        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }
        

        /// <summary>
        /// Reads the register from the camera and displays result in the Results text box.
        /// </summary>
        private void ReadRegister_Click(object sender, RoutedEventArgs e)
        {
            // Reads only; this panel offers no write or flash path.
            trvm.ReadRegister();
        }
    }
}
