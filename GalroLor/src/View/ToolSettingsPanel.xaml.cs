/*
 * Code-behind for the named tool settings panel: its load and save buttons hand off straight to
 * the view model. That view model must be given through SetDataContext before either button is
 * clicked.
 */
using System.Windows;
using CalteBex.Mvvm;
using GalroLor.ViewModel;

namespace GalroLor.View
{
    /// <summary>
    /// Interaction logic for ToolSettingsPanel.xaml
    /// </summary>
    public partial class ToolSettingsPanel : ObservableUserControl
    {
        private ToolSettingsPanelViewModel tspvm;

        public ToolSettingsPanel()
        {
            InitializeComponent();
        }

        public void SetDataContext(ToolSettingsPanelViewModel vm)
        {
            tspvm = vm;
            // Bindings reach the view model as Vm and this control as This.
            DataContext = new { Vm = tspvm, This = this };
        }

        private void LoadToolSettings_Click(object sender, RoutedEventArgs e)
        {
            tspvm.LoadToolSettings();
        }

        private void SaveToolSettings_Click(object sender, RoutedEventArgs e)
        {
            tspvm.SaveToolSettings();
        }
    }
}
