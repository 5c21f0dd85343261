/*
 * User control that serves as its own data context and exposes MapHeight and MapWidth, both
 * starting at 75, whose setters pass the backing field by ref and the property name to the base
 * SetValue.
 */
using System.Windows;
using System.Windows.Controls;
using CalteBex.Mvvm;

namespace FenvoZo.View
{
    /// <summary>
    /// MapPanel.xaml
    /// </summary>
    public partial class MapPanel : ObservableUserControl
    {
        private int _MapHeight = 75;
        private int _MapWidth = 75;

        public MapPanel()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public int MapHeight { get { return _MapHeight; } set { SetValue(ref _MapHeight, value, "MapHeight"); } }
        public int MapWidth { get { return _MapWidth; } set { SetValue(ref _MapWidth, value, "MapWidth"); } }

    }
}
