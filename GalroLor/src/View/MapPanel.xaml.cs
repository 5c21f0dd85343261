/*
 * Exposes a map area's height and width, both 75 by default, as properties the control's own XAML
 * can bind to.
 */
using CalteBex.Mvvm;

namespace GalroLor.View
{
	/// <summary>
	/// Interaction logic for MapPanel.xaml
	/// </summary>
    public partial class MapPanel : ObservableUserControl
    {
        public MapPanel()
        {
			InitializeComponent();
			// Being its own DataContext lets the XAML bind to MapHeight and MapWidth directly.
			this.DataContext = this;
		}
        int _MapHeight = 75;
        public int MapHeight
        {
            get
            {
                return _MapHeight;
            }
            set
            {
                // Stored through the base class's SetValue along with the property name, as
                // MapWidth is.
                SetValue(ref _MapHeight, value, nameof(MapHeight));
            }
        }

        int _MapWidth = 75;
        public int MapWidth
        {
            get
            {
                return _MapWidth;
            }
            set
            {
                SetValue(ref _MapWidth, value, nameof(MapWidth));
            }
        }
    }
}
