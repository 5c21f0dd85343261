/*
 * Code-behind for a WPF user control that shows a histogram and forwards mouse and button events
 * to a HistogramPanelViewModel. SetDataContext stores that view model, and every forwarding
 * handler calls through it, so SetDataContext must run before these events arrive. Bindings then
 * reach both the view model and this control's tooltip properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalneNia;

namespace GalroLor.View
{
    public partial class HistogramPanel : UserControl
    {
        private HistogramPanelViewModel hpvm;

        private const string TOOL_TIP_HISTOGRAM = "The settings for the histogram can be modified on the Histogram Control Settings tab.\nSliding the red boxes underneath the histogram will change the pixel display range.";
        private const string TOOL_TIP_X_COUNT = "The number of pixels in the frame at the selected pixel value";
        private const string TOOL_TIP_X_VALUE = "The pixel value in the histogram";

        public HistogramPanel()
        {
            InitializeComponent();
        }

        public void SetDataContext(HistogramPanelViewModel vm)
        {
            hpvm = vm;
            // The anonymous object lets XAML bindings address the view model as HistogramPanelVM
            // and this control as HistogramPanel.
            this.DataContext = new
            {
                HistogramPanelVM = hpvm,
                HistogramPanel = this
            };
        }

        /// <summary>
        /// Tooltip texts are exposed as properties so bindings can reach them through the
        /// HistogramPanel entry of the data context.
        /// </summary>
        public string HistogramToolTip { get { return TOOL_TIP_HISTOGRAM; } }

        public string XCountToolTip { get { return TOOL_TIP_X_COUNT; } }

        public string XValueToolTip { get { return TOOL_TIP_X_VALUE; } }

        private void LostMouseCapture_Click(object sender, MouseEventArgs e)
        {
            // Cutoffs are recalculated when mouse capture is lost, for example when a drag is
            // released.
            hpvm.AdjustCutoffs();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            hpvm.OnMouseMove(sender, e);
        }

        private void RangeSlider_TouchEnter(object sender, TouchEventArgs e)
        {
        }

        private void RangeSlider_TouchLeave(object sender, TouchEventArgs e)
        {
        }

        private void SaveDataToCSVFile_Click(object sender, RoutedEventArgs e)
        {
            hpvm.SaveDataToCSVFile();
        }

        private void SwitchHistogramsButton_Click(object sender, RoutedEventArgs e)
        {
            hpvm.SwitchHistograms();
        }
    }
}
