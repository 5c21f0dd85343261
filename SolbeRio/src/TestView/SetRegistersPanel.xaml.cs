/*
 * Code-behind for a single-register panel: reading, writing and the flash write all go through the
 * shared TesterRoutinesViewModel singleton. Three events of the hex text boxes (preview text
 * input, preview key down and text changed) are each passed to the view model with their sender
 * and args, so it can filter and react to edits. The flash write is guarded by a Yes/No warning,
 * and any exception text is shown in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{ /// <summary>
  /// Interaction logic for SetRegistersPanel.xaml
  /// </summary>
    public partial class SetRegistersPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        
        public SetRegistersPanel()
        {
            InitializeComponent();

            fliProCameraManager = FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { @this = this, trvm };
        }


        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }


        private void PreviewHexTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // The sender is passed on so the view model works on whichever text box raised the
            // event, and one handler can serve any hex field.
            trvm.PreviewKeyDownHexTextBox(sender, e);
        }


        /// <summary>
        /// Reads the register from the camera and displays result in the Results text box.
        /// </summary>
        private void ReadRegister_Click(object sender, RoutedEventArgs e)
        {
            trvm.ReadRegister();
        }


        private void TextChangedHexTextBox(object sender, TextChangedEventArgs e)
        {
            // Like the two preview handlers, this keeps all hex-field logic in the view model;
            // this class adds no logic of its own.
            trvm.TextChangedHexTextBox(sender, e);
        }


        /// <summary>
        /// Writes the user data value to the register in camera.
        /// </summary>
        private void WriteRegister_Click(object sender, RoutedEventArgs e)
        {
            trvm.WriteRegister();
        }


        private void WriteToFlashMemory_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("WARNING: Changing the factory settings is a very sensative opperation and\n" +
                "         can result in unexpected results. Do you want to proceed?", "Register change warning", MessageBoxButton.YesNo);
            // Only Yes calls WriteToFlashMemory; No returns without writing.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    trvm.WriteToFlashMemory();
                }
                catch (Exception ex)
                {
                    // The failure is reported as the exception message and is not rethrown.
                    MessageBox.Show("Problems encountered setting Register:\n\n" + ex.Message);
                }
            }
        }
    }
}
