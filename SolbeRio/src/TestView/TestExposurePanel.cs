using DrataNo;
using SolbeRio.TestViewModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolbeRio.TestView
{
    /// <summary>
    /// Interaction logic for TestExposurePanel.xaml
    /// </summary>
    public partial class TestExposurePanel : CalteBex.Mvvm.ObservableUserControl
    {
        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;
        private bool IsInExposureTimeTextChanged;
        private bool MouseIsDown;
        public TestExposurePanel()
        {
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { panel = this, tr = trvm, paramEditor = fliProCameraManager.ActiveCamera };
            fliProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
            Initialize();
        }

        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }
        private void Initialize()
        {
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>
            {
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "usec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_uSecs },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "msec", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mSecs },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "secs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_secs },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "mins", ValueEnum = FliProCamera.ExposureUnits_Enum.units_mins },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "hrs", ValueEnum = FliProCamera.ExposureUnits_Enum.units_hours }
            };
        }

        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox ExposureTimeTextBox = (TextBox)sender;
            if (string.IsNullOrEmpty(ExposureTimeTextBox.Text))
            {
                ExposureTimeTextBox.Text = "0";
            }
            long UserEnteredValue;
            if (!long.TryParse(ExposureTimeTextBox.Text, out UserEnteredValue))
            {
                UserEnteredValue = long.MaxValue;
            }
            long LimitValue = UserEnteredValue;
            long ExposureDelayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;
            FliProCamera.ExposureUnits_Enum ExposureUnits = fliProCameraManager.ActiveCamera.ExposureUnits;
            FliProCamera.ExposureUnits_Enum ExposureDelayUnits = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            LimitValue = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(LimitValue, ref ExposureUnits, ref ExposureDelayTime, ref ExposureDelayUnits, true);
            fliProCameraManager.ActiveCamera.ExposureUnits = ExposureUnits;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = ExposureDelayTime;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = ExposureDelayUnits;
            if (LimitValue != UserEnteredValue)
            {
                ExposureTimeTextBox.Text = LimitValue.ToString();
                ExposureTimeTextChanged(null, null);
            }
        }

        private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            long SliderValue = fliProCameraManager.ActiveCamera.ExposureTime;
            if (!string.IsNullOrEmpty(ExposureTimeText.Text))
            {
                long ParsedValue;
                if (long.TryParse(ExposureTimeText.Text, out ParsedValue))
                {
                    SliderValue = ParsedValue;
                }
            }
            bool IsInExposureTimeTextChangedSave = IsInExposureTimeTextChanged;
            IsInExposureTimeTextChanged = true;
            trvm.ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(SliderValue);
            slrExposure.Value = trvm.ExposureTimeSliderValue;
#if !NO_CLOCK
            trvm.ExposureClock = FliProCamera.GetClockFromTime(SliderValue, fliProCameraManager.ActiveCamera.ExposureUnits);
#endif
            IsInExposureTimeTextChanged = IsInExposureTimeTextChangedSave;
        }
        private void LEDOnTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.UpdateLEDOnTimeSlider(LEDOnTimeText.Text);
            trvm.IsInLEDOnTimeTextChanged = false;
        }

        private void LEDOnTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.LEDOnTimeUnits_SelectionChanged(sender, e);
            trvm.IsInLEDOnTimeTextChanged = false;
        }

        private void LEDsText_LostFocus(object sender, RoutedEventArgs e)
        {
            trvm.LEDsText_LostFocus(sender, e);
        }

        private void NotifyNewActiveCameraActionProc(Object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            DateTime dt = DateTime.Now;
            IsInExposureTimeTextChanged = true;
            DataContext = null;
            DataContext = new { panel = this, tr = trvm, paramEditor = fliProCameraManager.ActiveCamera };
            OnPropertyChanged("EngineeringModeVisibility");
            IsInExposureTimeTextChanged = false;
        }
        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void slrLEDOnTime_MouseEnter(object sender, MouseEventArgs e)
        {
            trvm.slrLEDOnTime_MouseEnter(sender, e);
        }

        private void slrLEDOnTime_MouseLeave(object sender, MouseEventArgs e)
        {
            trvm.slrLEDOnTime_MouseLeave(sender, e);
        }

        private void slrLEDOnTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            trvm.slrLEDOnTime_ValueChanged(sender, e);
        }
        private void slrExposure_MouseEnter(object sender, MouseEventArgs e)
        {
            MouseIsDown = true;
        }

        private void slrExposure_MouseLeave(object sender, MouseEventArgs e)
        {
            MouseIsDown = false;
        }

        private void slrExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsInExposureTimeTextChanged && MouseIsDown)
            {
                if (e.NewValue < 11)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else
                {
                    fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                }
#if !NO_CLOCK
                trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
#endif
            }
        }

        private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits, true);
#if !NO_CLOCK
            trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
#endif
        }
    }
}
