/*
 * Exposes the window's Closing as the public CloseFactoryConfigWindowAction event, so other code
 * can react when the factory configuration window is about to close.
 */
using System;
using System.Windows;


namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for FactoryConfigWindow.xaml
    /// </summary>
    public partial class FactoryConfigWindow : Window
    {
        // Public event than can be raised when the window is to be closed.
        public event EventHandler<EventArgs> CloseFactoryConfigWindowAction;
            
        public FactoryConfigWindow()
        {
          InitializeComponent();
        }

        protected virtual void OnCloseFactoryConfigWindowAction(EventArgs e)
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call cannot leave a null delegate to invoke.
            EventHandler<EventArgs> handler = CloseFactoryConfigWindowAction;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        public void RefreshFields()
        {
        }

        private void FactoryConfigWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This is raised while the window is closing, and Cancel is left alone, so the close
            // always goes ahead after subscribers run.
            this.OnCloseFactoryConfigWindowAction(new EventArgs());
        }

        private void FactorySetupUserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

    }
}
