/*
 * Code-behind for a Colbalt230x ADC calibration panel. Its buttons read one FPGA register, write
 * one, or write them all. Each click, like the hex-input filter, is passed straight to the shared
 * TesterRoutinesViewModel singleton, which holds the values the view binds to through trvm.
 */
using System.Windows;
using System.Windows.Input;
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{ /// <summary>
  /// Interaction logic for Colbalt230xADCCalibrationPanel.xaml
  /// </summary>
    public partial class Colbalt230xADCCalibrationPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        
        public Colbalt230xADCCalibrationPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { @this = this, trvm };
        }


        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            // The view model decides for each text input whether to mark it handled and so reject
            // it.
            trvm.NumberValidationHexTextBox(sender, e);
        }
        

        private void ReadFPGARegister_Click(object sender, RoutedEventArgs e)
        {
            trvm.ReadFPGARegister();
        }

        
        private void WriteAllFPGARegister_Click(object sender, RoutedEventArgs e)
        {
            // The all-register write is a separate view-model call from the single-register
            // WriteFPGARegister below.
            trvm.WriteAllFPGARegister();
        }
        

        private void WriteFPGARegister_Click(object sender, RoutedEventArgs e)
        {
            trvm.WriteFPGARegister();
        }
    }
}
