using System;
using System.Windows.Threading;
using CalteBex.Mvvm;
using DrataNo;

namespace ZalneNia
{
    /// <summary>
    /// Runs the slide show of the Slide Show tab: while it runs, it steps one frame back through
    /// the display camera's frame list every DisplayRate milliseconds. The panel wraps an index
    /// below 1 round to the last frame.
    /// </summary>
    public class SlideShowPanelViewModel : ObservableProperties
    {
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        private DispatcherTimer slideShowTimer = new DispatcherTimer();

        /// <summary>
        /// Milliseconds between two frames; the panel's rate slider starts at 10, which it sends
        /// as 1000.
        /// </summary>
        private int _DisplayRate = 1000;

        public class SlideShowActionEventArgs : EventArgs
        {
            public int Index { get; set; }
        }

        public event EventHandler<SlideShowActionEventArgs> SlideShowAction;
        protected virtual void OnSlideShowAction(SlideShowActionEventArgs e)
        {
            EventHandler<SlideShowActionEventArgs> handler = SlideShowAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public SlideShowPanelViewModel()
        {
            slideShowTimer.Interval = TimeSpan.FromMilliseconds(_DisplayRate);
            slideShowTimer.Tick += SlideShowTimer_Tick;
        }

        public int DisplayRate
        {
            get
            {
                return _DisplayRate;
            }
            set
            {
                if (SetValue<int>(ref _DisplayRate, value, GetName(() => DisplayRate)))
                {
                    // A rate of 0 would make the timer fire without pause, so it waits at least 1 ms.
                    slideShowTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, value));
                }
            }
        }

        /// <summary>
        /// Starts the slide show, or stops it when it runs.
        /// </summary>
        public void RunSlideShowClick()
        {
            if (slideShowTimer.IsEnabled)
            {
                slideShowTimer.Stop();
            }
            else
            {
                slideShowTimer.Start();
            }
        }

        private void SlideShowTimer_Tick(object sender, EventArgs e)
        {
            OnSlideShowAction(new SlideShowActionEventArgs() { Index = fliProCameraManager.DisplayCamera.CurrentFrameIndex - 1 });
        }
    }
}
