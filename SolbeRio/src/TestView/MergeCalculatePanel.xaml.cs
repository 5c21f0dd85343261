/*
 * Code-behind for the Merge Calculate settings: browse buttons let the shared tester view model
 * pick a folder or a file, and a filter keeps number fields to digits.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for MergeCalculatePanel.xaml: the settings the engineering Merge
    /// Calculate routine reads, and its status text.
    /// </summary>
    public partial class MergeCalculatePanel : ObservableUserControl
    {
        private TesterRoutinesViewModel trvm;

        public MergeCalculatePanel()
        {
            InitializeComponent();

            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { @this = this, trvm };
        }

        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder("Target CSV Folder");
            // Focusing the box and putting the caret at the end shows the tail of a long path
            // after the pick.
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        private void BrowseRegionDefinitionFile_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenRegionDefinitionFile();
            txtRegionDefinitionFile.Focus();
            txtRegionDefinitionFile.CaretIndex = txtRegionDefinitionFile.Text.Length;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
            // Typed text that is not all digits is marked handled and so dropped: "12" passes,
            // while "-" or "." is rejected, so no sign or decimal point can be typed.
            e.Handled = !regex.IsMatch(e.Text);
        }
    }
}
