using System;
using System.Windows.Controls;

using CalteBex.Mvvm;
using DrataNo;
using SolbeRio.TestViewModel; // Type TesterRoutinesViewModel

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for FactoryAtoDPanel.xaml
    /// </summary>
    public partial class FactoryAtoDPanel : ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;

        // Tool Tip Strings
        private const String TOOL_TIP_A_TO_D_1 = "The registers and values for the Analog to Digital Converter number 1.";
        private const String TOOL_TIP_A_TO_D_2 = "The registers and values for the Analog to Digital Converter number 2.";

        public FactoryAtoDPanel()
        {
            InitializeComponent();

            this.fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            // The anonymous object lets the XAML bind the grids through
            // FliProCamera.FactoryAtoD1 and FactoryAtoD2.
            this.DataContext = new { FliProCamera = this.fliProCameraManager.ActiveCamera, FactoryAtoDPanel = this };

            this.Initialize();

            this.fliProCameraManager.ActiveCameraAction += this.NotifyNewActiveCameraActionProc;
        } //End constructor

        private void Initialize()
        {
        } // End Initialize(...)

        /*********************************************************************
		 *	
		 *	Function:	NotifyNewActiveCameraActionProc
		 * 
		 *	Purpose:	An Event Handler to enable an object to be notified when
		 *              a new camera is selected as the active camera.
		 *
		 *  Inputs:     None. An Event Handler
		 *
		 *  Outputs:    None.
		 *  
		 ********************************************************************/
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            // Clearing DataContext first forces both grids to rebind to the new camera's tables.
            this.DataContext = null;
            this.DataContext = new { FliProCamera = this.fliProCameraManager.ActiveCamera, FactoryAtoDPanel = this };

            // Need to force a Factory Refresh on Active Camera Change to make SerialNumber Field Editable
            this.fliProCameraManager.ActiveCamera.FactorySerialNumber = this.fliProCameraManager.ActiveCamera.SerialNumber;
        }

        /****************************************
        * A-to-D 1 Grid
        ****************************************/

        private void dataGridAtoD1_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var selectedDataGridIndex = dataGridAtoD1.SelectedIndex;
        }

        /// <summary>
        /// Any finished cell edit marks the factory settings as changed, whether or not the value
        /// differs.
        /// </summary>
        private void dataGridAtoD1_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            fliProCameraManager.ActiveCamera.FactoryChangesMade = true;

            var selectedDataGridIndex = dataGridAtoD1.SelectedIndex;
        }

        /****************************************
        * A-to-D 2 Grid
        ****************************************/

        private void dataGridAtoD2_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var selectedDataGridIndex = dataGridAtoD2.SelectedIndex;

            // Cancelling every edit start makes the A-to-D 2 grid read-only to the user, so its
            // CellEditEnding handler is not reached through normal editing.
            e.Cancel = true;
        }

        private void dataGridAtoD2_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            fliProCameraManager.ActiveCamera.FactoryChangesMade = true;

            var selectedDataGridIndex = dataGridAtoD2.SelectedIndex;
        }

        public string AtoD1ToolTip
        {
            get { return TOOL_TIP_A_TO_D_1; }
        }

        public string AtoD2ToolTip
        {
            get { return TOOL_TIP_A_TO_D_2; }
        }
    }
}
