/*
 * Code-behind for a panel of ghosting-test settings that sends most user input to the shared
 * TesterRoutinesViewModel singleton. The constructor binds the view through an anonymous
 * DataContext that holds the panel itself (mw), the view model (trvm) and the manager's current
 * active camera. It then subscribes to the camera manager's secondary new-active-camera event, and
 * when that event fires the DataContext is rebuilt so bindings reach the new camera. The duration
 * text, units, slider and hex-validation handlers are thin pass-throughs to view model methods of
 * the same name; only plain digit validation is done locally.
 */
using SolbeRio.TestViewModel;
using DrataNo;
using CalteBex.Mvvm;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolbeRio.TestView
{
   /// <summary>
   /// Interaction logic for AntiGhostingPanel.xaml
   /// </summary>
   public partial class AntiGhostingPanel : ObservableUserControl
   {
      /// <summary>
      /// The shared view model; every handler below that is not purely local delegates to it, so
      /// the panel holds no test settings of its own.
      /// </summary>
      private TesterRoutinesViewModel trvm;
      /// <summary>
      /// Tool tip texts, exposed through the read-only properties below so XAML can bind to them
      /// through the mw entry of the DataContext.
      /// </summary>
      private const string TOOL_TIP_GHOSTING_COUNT = "The number of times the Ghosting Test will be run.";

      private const string TOOL_TIP_GHOSTING_DURATION_REGISTER = "The Register for the Duration time of the Ghosting Test.";
      private const string TOOL_TIP_GHOSTING_DURATION_VALUE = "The Value of the Duration Register for the Ghosting Test.";

      private const string TOOL_TIP_GHOSTING_OFF_PAUSE = "The time to wait after the Off Value has been set before executing the next step.";
      private const string TOOL_TIP_GHOSTING_OFF_VALUE = "The Off Value of the On/Off Register for the Ghosting Test.";

      private const string TOOL_TIP_GHOSTING_ON_REGISTER = "The Register for the On/Off value of the Ghosting Test.";
      private const string TOOL_TIP_GHOSTING_ON_PAUSE = "The time to wait after the On Value has been set before executing the next step.";
      private const string TOOL_TIP_GHOSTING_ON_VALUE = "The On Value of the On/Off Register for the Ghosting Test.";

      private const string TOOL_TIP_GHOSTING_PAUSE = "The delay after the Register is set before proceeding to the next step.";
      private const string TOOL_TIP_GHOSTING_REGISTER = "The Registers to be set for the Ghosting Test.";
      private const string TOOL_TIP_GHOSTING_VALUE = "The Value used during the Ghosting Test.";

      private FliProCameraManager fliProCameraManager;

      public AntiGhostingPanel()
      {
         InitializeComponent();

         // Both are process-wide singletons, so every panel built this way reads and writes the
         // same view model state.
         fliProCameraManager = FliProCameraManager.Instance;
         trvm = TesterRoutinesViewModel.Instance;

         // Anonymous-type properties are read-only, so camera is a snapshot of ActiveCamera at
         // this moment; the new-active-camera handler replaces the whole object to refresh it.
         this.DataContext = new
         {
            mw = this,
            trvm = trvm,
            camera = fliProCameraManager.ActiveCamera,
         };


         fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
      }


      /// <summary>
      /// Each tool tip property returns its constant unchanged and raises no change notification,
      /// since the text never varies.
      /// </summary>
      public string GhostingCountToolTip
      {
         get { return TOOL_TIP_GHOSTING_COUNT; }
      }

      public string GhostingDurationRegisterToolTip
      {
         get { return TOOL_TIP_GHOSTING_DURATION_REGISTER; }
      }

      public string GhostingDurationValueToolTip
      {
         get { return TOOL_TIP_GHOSTING_DURATION_VALUE; }
      }

      public string GhostingOffPauseToolTip
      {
         get { return TOOL_TIP_GHOSTING_OFF_PAUSE; }
      }

      public string GhostingOffValueToolTip
      {
         get { return TOOL_TIP_GHOSTING_OFF_VALUE; }
      }

      public string GhostingOnPauseToolTip
      {
         get { return TOOL_TIP_GHOSTING_ON_PAUSE; }
      }

      public string GhostingOnRegisterToolTip
      {
         get { return TOOL_TIP_GHOSTING_ON_REGISTER; }
      }

      public string GhostingOnValueToolTip
      {
         get { return TOOL_TIP_GHOSTING_ON_VALUE; }
      }

      public string GhostingPauseToolTip
      {
         get { return TOOL_TIP_GHOSTING_PAUSE; }
      }

      public string GhostingRegisterToolTip
      {
         get { return TOOL_TIP_GHOSTING_REGISTER; }
      }

      public string GhostingValueToolTip
      {
         get { return TOOL_TIP_GHOSTING_VALUE; }
      }

      private void GhostingDurationTextChanged(object sender, TextChangedEventArgs e)
      {
         // The flag brackets the update so the view model can tell that the slider change came
         // from typed text; it is set to false afterwards, not restored to any earlier value.
         trvm.IsInGhostingDurationTextChanged = true;
         trvm.UpdateGhostingDurationSlider(GhostingDurationText.Text);
         trvm.IsInGhostingDurationTextChanged = false;
      }

      private void GhostingDurationUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // Forwards the units selector event with its sender, so the view model receives the
         // ComboBox control itself.
         trvm.GhostingDurationUnits_SelectionChanged(sender, e);
      }

      /// <summary>
      /// Clearing and then reassigning DataContext makes every binding re-resolve, including those
      /// under camera, against the manager's new active camera instance.
      /// </summary>
      private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
      {
         //Remove uses of the old camera instance from DataContexts
         this.DataContext = null;

         //Create the ViewModel to Hold a Reference to the New Camera Instance before creating/preparing the UI elements
         //THIS MUST COME FIRST
         //THIS WAS CRITICAL DO NOT MOVE FROM HERE
         this.DataContext = new
         {
            mw = this,
            trvm = trvm,
            camera = fliProCameraManager.ActiveCamera,
         };
      }

      // Only allow numbers, no characters and do not allow spaces.
      // The Register boxes in particular don't allow spaces or they will mess up segmenting the text into a list.
      // This is for Hex or Decimal Registers
      private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
      {
         // Hex and decimal checking lives in the view model; this panel only forwards the event,
         // so the rules for the register boxes are defined there.
         trvm.NumberValidationHexTextBox(sender, e);
      }

      // Only allow numbers, no characters and do not allow spaces.
      private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
      {
         // Matches one or more digits only: a typed '7' passes, while 'a', '-' or a space sets
         // Handled and the character is not inserted. A new Regex is built on every keystroke.
         Regex regex = new Regex("^[0-9]+$"); // regex that matches allowed text (all digits)
         e.Handled = !regex.IsMatch(e.Text); 
      }

      private void slrGhostingDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
      {
         // Slider value and pointer enter/leave events are forwarded unchanged with their sender,
         // so the view model receives the slider control itself.
         trvm.slrGhostingDuration_ValueChanged(sender, e);
      }

      private void slrGhostingDuration_MouseEnter(object sender, MouseEventArgs e)
      {
         trvm.slrGhostingDuration_MouseEnter(sender, e);
      }

      private void slrGhostingDuration_MouseLeave(object sender, MouseEventArgs e)
      {
         trvm.slrGhostingDuration_MouseLeave(sender, e);
      }
   }
}
