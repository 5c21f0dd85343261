/*
 * Code-behind for a WPF panel that displays a histogram. It stores a view model supplied from
 * outside and makes both that view model and the panel itself available to bindings. Mouse and
 * button events are forwarded to the view model, which does the cutoff, mouse-move and
 * histogram-switching work. SetDataContext must run before any forwarded event fires, because hpvm
 * is null until then.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyroTec;
using Xceed.Wpf.Toolkit;

namespace FenvoZo.View
{
    public partial class HistogramPanel : UserControl
    {
        HistogramPanelViewModel hpvm;

        public HistogramPanel()
        {
            InitializeComponent();
        }

        public void SetDataContext(HistogramPanelViewModel vm)
        {
            hpvm = vm;
            // An anonymous object lets one DataContext expose the view model as hpvm and the
            // panel's own tooltip properties under histogramPanel, so bindings can reach both by
            // those names.
            this.DataContext = new
            {
                hpvm,
                histogramPanel = this
            };
        }

        private const string TOOL_TIP_HISTOGRAM = "The settings for the histogram can be modified on the Histogram Control Settings tab.\nSliding the red boxes underneath the histogram will change the pixel display range.";
        public string HistogramToolTip
        {
            get
            {
                return TOOL_TIP_HISTOGRAM;
            }
        }

        private const string TOOL_TIP_X_COUNT = "The number of pixels in the frame at the selected pixel value";
        public string XCountToolTip
        {
            get
            {
                return TOOL_TIP_X_COUNT;
            }
        }

        private const string TOOL_TIP_X_VALUE = "The pixel value in the histogram";
        public string XValueToolTip
        {
            get
            {
                return TOOL_TIP_X_VALUE;
            }
        }

        /// <summary>
        /// This runs when the element loses mouse capture, so cutoffs are recomputed once after a
        /// drag is released.
        /// </summary>
        private void LostMouseCapture_Click(object sender, MouseEventArgs e)
        {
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

        private void SwitchHistogramsButton_Click(object sender, RoutedEventArgs e)
        {
            hpvm.SwitchHistograms();
        }

    }
}
