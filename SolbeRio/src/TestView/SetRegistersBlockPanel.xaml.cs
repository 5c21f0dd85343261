/*
 * Code-behind for a panel that reads, edits and writes a block of camera registers. Every button
 * and the hex-input filter pass their work to the shared TesterRoutinesViewModel singleton, which
 * holds the register data the bindings show. Writing to flash memory first asks for Yes/No
 * confirmation, and any exception from the view model is reported in a message box instead of
 * escaping. EngineeringModeVisibility returns Collapsed unless the camera manager reports an
 * engineering build.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DrataNo;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{ /// <summary>
  /// Interaction logic for SetRegistersBlockPanel.xaml
  /// </summary>
    public partial class SetRegistersBlockPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        
        public SetRegistersBlockPanel()
        {
            InitializeComponent();

            // Within this class, the manager is read only by EngineeringModeVisibility; all
            // register work goes through the view model.
            fliProCameraManager = FliProCameraManager.Instance;

            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { @this = this, trvm };
        }


        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            trvm.ClearRegistersBlock();
        }
        

        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            // The view model decides whether the typed text is accepted, by setting e.Handled.
            trvm.NumberValidationHexTextBox(sender, e);
        }
        

        /// <summary>
        /// Reads the registers block from the camera, and updates the text in the
        /// windows text edit box.
        /// </summary>
        private void ReadRegister_Click(object sender, RoutedEventArgs e)
        {
            trvm.ReadRegistersBlock();
        }


        /// <summary>
        /// Reads the registers block from the text in the
        /// windows text edit box, and updates the camera register.
        /// </summary>
        private void WriteRegister_Click(object sender, RoutedEventArgs e)
        {
            trvm.WriteRegistersBlock();
        }
        

        private void WriteToFlashMemory_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("WARNING: Changing the factory settings is a very sensative opperation and\n" +
                "         can result in unexpected results. Do you want to proceed?", "Register change warning", MessageBoxButton.YesNo);
            // Only Yes goes on to the flash write; No returns without calling the view model.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    trvm.WriteToFlashMemory();
                }
                catch (Exception ex)
                {
                    // Only the exception message is shown, and the error goes no further than this
                    // handler.
                    MessageBox.Show("Problems encountered setting Register:\n\n" + ex.Message);
                }
            }
        }


        public Visibility EngineeringModeVisibility
        {
            get
            {
                // A null manager and a non-engineering build both give Collapsed; Visible is
                // returned only when EngineeringBuild is true.
                if (fliProCameraManager != null)
                {
                    if (!fliProCameraManager.EngineeringBuild)
                    {
                        return Visibility.Collapsed;
                    }
                    else
                    {
                        return Visibility.Visible;
                    }
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
    }
}
