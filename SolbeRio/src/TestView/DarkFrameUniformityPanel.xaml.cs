/*
 * Code-behind for the dark-frame uniformity settings panel, which keeps two exposure times, A and
 * B, in step across their text boxes, piecewise-scaled sliders, unit selectors and clock values
 * held in the shared TesterRoutinesViewModel. Typed text drives the slider through the camera
 * manager's UpdateExposureTimeSlider. A slider moved under the pointer maps its position back to a
 * time through the active camera's GetExposureTimeLimit. The IsInExposureTimeTextChanged flag
 * stops each direction from re-triggering the other. When the active camera changes, the anonymous
 * DataContext is rebuilt while that flag is raised. Each time the panel becomes visible, a
 * short-lived thread waits briefly and then, on the UI thread, scrolls the path boxes to their
 * ends.
 */
using SolbeRio.TestViewModel;
using CalteBex.Mvvm;
using DrataNo;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolbeRio.TestView
{
   /// <summary>
   /// Interaction logic for DarkFrameUniformityPanel.xaml
   /// </summary>
   public partial class DarkFrameUniformityPanel : ObservableUserControl
   {
      private TesterRoutinesViewModel trvm;
      /// <summary>
      /// Tool tip texts returned by the fixed-text properties below, for binding through the mw
      /// entry of the DataContext.
      /// </summary>
      private const string TOOL_TIP_ANALYSIS_OFFSET_SHIFT = "The distance that each region will be shifted when calculating subsequent Mode values throughout the image.";
      private const string TOOL_TIP_AUTO_DETECT_OMITTED_COLUMNS = "Will find the mean of the entire image and compare it to the mean of each column.\nAny column with a mean > 2 standard deviations away will be replaced with the image mean.";
      private const string TOOL_TIP_ANALYSIS_SQUARE_SIZE = "The size of the square region that will be used to calculate the Mode values throughout the image.";
      private const string TOOL_TIP_COLUMNS_OMITTED_FROM_CALCULATION = "The list of columns to be excluded from the calculation of the mean value for any analysis square. The format is '2,5,7'";
      private const string TOOL_TIP_EXPOSURE_A = "The amount of time the Exposure should last for the image that will be subtracted from Exposure B.";
      private const string TOOL_TIP_EXPOSURE_B = "The amount of time the Exposure should last for the image from which Exposure A will be subtracted.";
      private const string TOOL_TIP_USE_IMAGE_A_ONLY_FOR_DARK_FRAME_UNIFORMITY = "True means Calculate the mean of each region and post that in the spreadsheet.\n";
      private const string TOOL_TIP_USE_IMAGE_FILES_FOR_DARK_FRAME_UNIFORMITY = "True means Dark Frame Uniformity will be performed on selected files.\nFalse means the camera will be used.";
      /// <summary>
      /// Unit choices for the exposure selectors, filled by Initialize with five entries from usec
      /// to hrs, each pairing display text with the camera's units enum.
      /// </summary>
      public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }
      private FliProCameraManager fliProCameraManager;
      /// <summary>
      /// True while code, not the user, is changing exposure text, slider values or the
      /// DataContext; the slider handlers ignore value changes while it is set.
      /// </summary>
      bool IsInExposureTimeTextChanged;
      /// <summary>
      /// Set true when the pointer enters an exposure slider and false when it leaves; slider value
      /// changes are applied only while it is true.
      /// </summary>
      bool MouseIsDown = false;

      public DarkFrameUniformityPanel()
      {
         InitializeComponent();

         fliProCameraManager = FliProCameraManager.Instance;

         trvm = TesterRoutinesViewModel.Instance;

         //This is critical, normally the UI is not connected to its DataContext until after Initialize() is completed,
         //but we need these connected before we call Initialize() so we can use the bound Control values instead of the ViewModel values in some of our component and control initializations.
         this.DataContext = new
         {
            mw = this,
            trvm = trvm,
            camera = fliProCameraManager.ActiveCamera,
         };


         fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
         // Runs after DataContext is set, as the comment above requires; IsVisibleChanged is
         // hooked only once this setup is done.
         Initialize();

         IsVisibleChanged += NotifyVisibleChangedProc;
      }


      private void Initialize()
      {
         ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>()
            {
                new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "usec", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_uSecs},
                new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "msec", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_mSecs},
                new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "secs", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_secs},
                new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "mins", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_mins},
                new TesterRoutinesViewModel.ExposureUnitClass() { ValueString = "hrs", ValueEnum = DrataNo.FliProCamera.ExposureUnits_Enum.units_hours}
            };

      }


      public string AnalysisOffsetShiftSizeToolTip
      {
         get { return TOOL_TIP_ANALYSIS_OFFSET_SHIFT; }
      }

      public string AutoDetectOmittedColumnsToolTip
      {
         get { return TOOL_TIP_AUTO_DETECT_OMITTED_COLUMNS; }
      }

      public string AnalysisSquareSizeToolTip
      {
         get { return TOOL_TIP_ANALYSIS_SQUARE_SIZE; }
      }

      public string ColumnsOmittedFromCalcuationToolTip
      {
         get { return TOOL_TIP_COLUMNS_OMITTED_FROM_CALCULATION; }
      }

      public string ExposureAToolTip
      {
         get { return TOOL_TIP_EXPOSURE_A; }
      }

      /// <summary>
      /// The text depends on the view model's current A units, which is why UnitsA_SelectionChanged
      /// raises a change for this property: microsecond units get the truncation note, and every
      /// other unit gets the generic text.
      /// </summary>
      public string ExposureAUnitToolTip
      {
         get
         {
            if(trvm.ExposureAUnits == FliProCamera.ExposureUnits_Enum.units_uSecs)
            {
               return "The time will be truncated to 10 uSec units automatically..";
            }
            else
            {
               return "The units of the exposure time.";
            }
         }
      }

      public string ExposureBToolTip
      {
         get { return TOOL_TIP_EXPOSURE_B; }
      }

      /// <summary>
      /// Same choice as the A version, driven by ExposureBUnits and refreshed by
      /// UnitsB_SelectionChanged.
      /// </summary>
      public string ExposureBUnitToolTip
      {
         get
         {
            if(trvm.ExposureBUnits == FliProCamera.ExposureUnits_Enum.units_uSecs)
            {
               return "The time will be truncated to 10 uSec units automatically..";
            }
            else
            {
               return "The units of the exposure time.";
            }
         }
      }

      public string UseImageAOnlyForDarkFrameUniformityToolTip
      {
         get { return TOOL_TIP_USE_IMAGE_A_ONLY_FOR_DARK_FRAME_UNIFORMITY; }
      }

      public string UseImageFilesForDarkFrameUniformityToolTip
      {
         get { return TOOL_TIP_USE_IMAGE_FILES_FOR_DARK_FRAME_UNIFORMITY; }
      }

      private void AnalysisOffset_LostFocus(object sender, RoutedEventArgs e)
      {
         // A zero shift is replaced with the square size when the box loses focus, e.g. square 32
         // with shift 0 gives shift 32, so regions step by a whole square. Nonzero values are left
         // as typed.
         if(trvm.AnalysisOffsetShiftSize == 0)
         {
            trvm.AnalysisOffsetShiftSize = trvm.AnalysisSquareSize;
         }
      }

      private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
      {
         // After OpenTargetCSVFolder returns, focusing the box and putting the caret at the end
         // scrolls a long path so its last part is visible.
         trvm.OpenTargetCSVFolder("Target CSV Folder");
         //Move the text box view to the right end of the string.
         txtCSVFilePath.Focus();
         txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
      }

      private void BrowseImageFileA_Click(object sender, RoutedEventArgs e)
      {
         // true selects image A and false selects image B in the view model's file opener; caret
         // handling is the same as for the CSV path.
         trvm.OpenDarkFrameUniformityFile(true);
         //Move the text box view to the right end of the string.
         txtImageFileA.Focus();
         txtImageFileA.CaretIndex = txtImageFileA.Text.Length;
      }

      private void BrowseImageFileB_Click(object sender, RoutedEventArgs e)
      {
         trvm.OpenDarkFrameUniformityFile(false);
         //Move the text box view to the right end of the string.
         txtImageFileB.Focus();
         txtImageFileB.CaretIndex = txtImageFileB.Text.Length;
      }

      private void ExposureATimeTextChanged(object sender, TextChangedEventArgs e)
      {
         // Starts from the view model's time, so empty or non-numeric text (e.g. '' or '12x')
         // keeps the current value instead of failing.
         long localExposureAValue = trvm.ExposureATime;
         if (!string.IsNullOrEmpty(ExposureATimeText.Text))
         {
            long parsedValue;
            if (long.TryParse(ExposureATimeText.Text, out parsedValue))
            {
               localExposureAValue = parsedValue;
            }
         }
         // Saves the flag so that a nested call restores the outer caller's state rather than
         // clearing it early.
         bool localIsInExposureTimeTextChanged = IsInExposureTimeTextChanged;

         IsInExposureTimeTextChanged = true;
         // Setting the slider fires slrExposureA_ValueChanged, which does nothing because the flag
         // is raised, so the typed time is not recomputed from the slider position.
         trvm.ExposureATimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(localExposureAValue);
         slrExposureA.Value = trvm.ExposureATimeSliderValue;
         // The clock is derived from the typed value and the current A units, independent of the
         // slider position.
         trvm.ExposureAClock = FliProCamera.GetClockFromTime(localExposureAValue, trvm.ExposureAUnits);

         IsInExposureTimeTextChanged = localIsInExposureTimeTextChanged;
      }

      private void ExposureBTimeTextChanged(object sender, TextChangedEventArgs e)
      {
         // Mirrors the A handler, using B's time, slider, units and clock.
         long localExposureBValue = trvm.ExposureBTime;
         if (!string.IsNullOrEmpty(ExposureBTimeText.Text))
         {
            long parsedValue;
            if (long.TryParse(ExposureBTimeText.Text, out parsedValue))
            {
               localExposureBValue = parsedValue;
            }
         }
         bool localIsInExposureTimeTextChanged = IsInExposureTimeTextChanged;

         IsInExposureTimeTextChanged = true;
         trvm.ExposureBTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(localExposureBValue);
         slrExposureB.Value = trvm.ExposureBTimeSliderValue;
         trvm.ExposureBClock = FliProCamera.GetClockFromTime(localExposureBValue, trvm.ExposureBUnits);

         IsInExposureTimeTextChanged = localIsInExposureTimeTextChanged;
      }

      private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
      {
         // Raised so that slider value changes caused by rebinding to the new camera do not write
         // exposure times; it is set to false, not restored, once rebinding is done.
         IsInExposureTimeTextChanged = true;

         this.DataContext = null;
         this.DataContext = new
         {
            mw = this,
            trvm = trvm,
            camera = fliProCameraManager.ActiveCamera,
         };
         // Notifies bindings that read EngineeringModeVisibility by name so they re-evaluate
         // against the new DataContext.
         OnPropertyChanged("EngineeringModeVisibility");

         IsInExposureTimeTextChanged = false;
      }

      private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
      {
         // Acts only when the dark-frame routine is the active one. Each box is focused and its
         // caret moved to the end in turn, so all three path boxes show their last part and focus
         // ends on image B.
         if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_DarkFrameUniformity)
         {
            //Move the text box view to the right end of the string.
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
            //Move the text box view to the right end of the string.
            txtImageFileA.Focus();
            txtImageFileA.CaretIndex = txtImageFileA.Text.Length;
            //Move the text box view to the right end of the string.
            txtImageFileB.Focus();
            txtImageFileB.CaretIndex = txtImageFileB.Text.Length;
         }
      }

      private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
      {
         // Acts only when the panel becomes visible, not when it hides; a new thread is started
         // every time.
         if (IsVisible == true)
         {
            var thread = new Thread(NotifyVisibilityChanged);
            thread.Start();
         }
      }

      private void NotifyVisibilityChanged()
      {
         // The 200 ms wait runs off the UI thread, and Dispatcher.Invoke then performs the focus
         // and caret moves on the UI thread, which WPF requires for control access.
         FliProCameraManager.NameThread("NotifyVisibilityChanged");
         Thread.Sleep(200);
         Dispatcher.Invoke(() =>
         {
            NotifyVisibilityChangeActionProc(null, null);
         });
      }

      // Only allow numbers, no characters and do not allow spaces.
      private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
      {
         // Matches digits only: '5' is accepted, while '.', '-' or a space sets Handled so the
         // character never reaches the box.
         Regex regex = new Regex("^[0-9]+$"); // regex that matches allowed text (all digits)
         e.Handled = !regex.IsMatch(e.Text);
      }

      private void slrExposure_MouseEnter(object sender, MouseEventArgs e) { MouseIsDown = true; }

      private void slrExposure_MouseLeave(object sender, MouseEventArgs e) { MouseIsDown = false; }

      private void slrExposureA_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
      {
         // Acts only on user moves: it is skipped while code updates the slider (flag raised) or
         // while the pointer is outside the slider. The position maps piecewise to a time whose
         // step grows per band, e.g. 5 → 5, 20 → 10+(10×5)=60, 29 → 100, 119 → 1000, 209 → 10000,
         // 255 → 10000+(46×1000)=56000. The result goes through the camera's GetExposureTimeLimit
         // with the A units.
         if ((IsInExposureTimeTextChanged == false) && (MouseIsDown == true))
         {
            if (e.NewValue < 11)
            {
               trvm.ExposureATime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), trvm.ExposureAUnits, true);
            }
            else if (e.NewValue < 29)
            {
               //This section has 10-30, which needs multipled by 5
               trvm.ExposureATime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), trvm.ExposureAUnits, true);
            }
            else if (e.NewValue < 119)
            {
               //This section has 30-120, which needs multipled by 10
               trvm.ExposureATime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), trvm.ExposureAUnits, true);
            }
            else if (e.NewValue < 209)
            {
               //This section has 120-210, which needs multipled by 100
               trvm.ExposureATime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), trvm.ExposureAUnits, true);
            }
            else
            {
               //This section has 210-255, which needs multipled by 1,000
               trvm.ExposureATime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), trvm.ExposureAUnits, true);
            }
            // The clock uses the stored time as returned by GetExposureTimeLimit, not the raw
            // value mapped from the slider.
            trvm.ExposureAClock = FliProCamera.GetClockFromTime(trvm.ExposureATime, trvm.ExposureAUnits);
         }
      }

      private void slrExposureB_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
      {
         // Same bands and numbers as the A slider, applied to B's time and units.
         if ((IsInExposureTimeTextChanged == false) && (MouseIsDown == true))
         {
            if (e.NewValue < 11)
            {
               trvm.ExposureBTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), trvm.ExposureBUnits, true);
            }
            else if (e.NewValue < 29)
            {
               //This section has 10-30, which needs multipled by 5
               trvm.ExposureBTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), trvm.ExposureBUnits, true);
            }
            else if (e.NewValue < 119)
            {
               //This section has 30-120, which needs multipled by 10
               trvm.ExposureBTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), trvm.ExposureBUnits, true);
            }
            else if (e.NewValue < 209)
            {
               //This section has 120-210, which needs multipled by 100
               trvm.ExposureBTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), trvm.ExposureBUnits, true);
            }
            else
            {
               //This section has 210-255, which needs multipled by 1,000
               trvm.ExposureBTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), trvm.ExposureBUnits, true);
            }
            trvm.ExposureBClock = FliProCamera.GetClockFromTime(trvm.ExposureBTime, trvm.ExposureBUnits);
         }
      }

      private void UnitsA_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // Re-runs the current time through GetExposureTimeLimit with trvm.ExposureAUnits before
         // recomputing the clock. It then raises the tool tip change so the microsecond truncation
         // note appears or disappears.
         trvm.ExposureATime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(trvm.ExposureATime, trvm.ExposureAUnits, true);
         trvm.ExposureAClock = FliProCamera.GetClockFromTime(trvm.ExposureATime, trvm.ExposureAUnits);
         OnPropertyChanged("ExposureAUnitToolTip");
      }

      private void UnitsB_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // Same steps as the A handler, applied to B's time, units, clock and tool tip.
         trvm.ExposureBTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(trvm.ExposureBTime, trvm.ExposureBUnits, true);
         trvm.ExposureBClock = FliProCamera.GetClockFromTime(trvm.ExposureBTime, trvm.ExposureBUnits);
         OnPropertyChanged("ExposureBUnitToolTip");
      }
   }
}
