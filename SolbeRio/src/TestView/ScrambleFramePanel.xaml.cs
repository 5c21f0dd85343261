/*
 * Code-behind for the scramble-frame panel: it binds to the shared TesterRoutinesViewModel and
 * blocks typed text that is not made of digits.
 */
using System.Text.RegularExpressions;
using System.Windows.Input;

using SolbeRio.TestViewModel;
using CalteBex.Mvvm;

namespace SolbeRio.TestView
{ /// <summary>
  /// Interaction logic for ScrambleFramePanel.xaml
  /// </summary>
    public partial class ScrambleFramePanel : ObservableUserControl
    {
        private TesterRoutinesViewModel trvm;


        public ScrambleFramePanel()
        {
            InitializeComponent();

            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { @this = this, trvm };
        }


        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The text of each input event must be one or more digits 0 to 9. For example, "7"
            // passes, while "-" or "." sets Handled and is dropped.
            Regex regex = new Regex("^[0-9]+$"); //regex that matches allowed text
            e.Handled = !regex.IsMatch(e.Text);
        }
    }
}
