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
        private LanvenoProCameraManager lanvenoProCameraManager;
        private TesterRoutinesViewModel trvm;
        private bool IsInExposureTimeTextChanged;
        private bool MouseIsDown;
        public TestExposurePanel()
        {
            InitializeComponent();
            lanvenoProCameraManager = LanvenoProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { panel = this, tr = trvm, paramEditor = lanvenoProCameraManager.ActiveCamera };
            lanvenoProCameraManager.NewActiveCameraActionSecondary += NotifyNewActiveCameraActionProc;
            Initialize();
        }

        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }
        private void Initialize()
        {
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>
            {
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "usec", ValueEnum = LanvenoProCamera.ExposureUnits_Enum.Microseconds },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "msec", ValueEnum = LanvenoProCamera.ExposureUnits_Enum.Milliseconds },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "secs", ValueEnum = LanvenoProCamera.ExposureUnits_Enum.Seconds },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "mins", ValueEnum = LanvenoProCamera.ExposureUnits_Enum.Minutes },
                new TesterRoutinesViewModel.ExposureUnitClass { ValueString = "hrs", ValueEnum = LanvenoProCamera.ExposureUnits_Enum.Hours }
            };
        }

        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox ExposureTimeTextBox = (TextBox)sender;
            if (string.IsNullOrEmpty(ExposureTimeTextBox.Text))
            {
                ExposureTimeTextBox.Text = "0";
            }
            long UserEnteredValue = Convert.ToInt32(ExposureTimeTextBox.Text);
            long LimitValue = UserEnteredValue;
            long ExposureDelayTime = lanvenoProCameraManager.ActiveCamera.ExposureDelayTime;
            LanvenoProCamera.ExposureUnits_Enum ExposureUnits = lanvenoProCameraManager.ActiveCamera.ExposureUnits;
            LanvenoProCamera.ExposureUnits_Enum ExposureDelayUnits = lanvenoProCameraManager.ActiveCamera.ExposureDelayUnits;
            LimitValue = lanvenoProCameraManager.ActiveCamera.GetExposureTimeLimit(LimitValue, ref ExposureUnits, ref ExposureDelayTime, ref ExposureDelayUnits, true);
            lanvenoProCameraManager.ActiveCamera.ExposureUnits = ExposureUnits;
            lanvenoProCameraManager.ActiveCamera.ExposureDelayTime = ExposureDelayTime;
            lanvenoProCameraManager.ActiveCamera.ExposureDelayUnits = ExposureDelayUnits;
            if (LimitValue != UserEnteredValue)
            {
                ExposureTimeTextBox.Text = LimitValue.ToString();
                ExposureTimeTextChanged(null, null);
            }
        }

        private void ExposureTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            long SliderValue = lanvenoProCameraManager.ActiveCamera.ExposureTime;
            if (!string.IsNullOrEmpty(ExposureTimeText.Text))
            {
                SliderValue = Convert.ToInt32(ExposureTimeText.Text);
            }
            bool IsInExposureTimeTextChangedSave = IsInExposureTimeTextChanged;
            IsInExposureTimeTextChanged = true;
            trvm.ExposureTimeSliderValue = lanvenoProCameraManager.UpdateExposureTimeSlider(SliderValue);
            slrExposure.Value = trvm.ExposureTimeSliderValue;
#if !NO_CLOCK
            trvm.ExposureClock = LanvenoProCamera.GetClockFromTime(SliderValue, lanvenoProCameraManager.ActiveCamera.ExposureUnits);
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

        private void NotifyNewActiveCameraActionProc(Object sender, LanvenoProCameraManager.ActiveCameraEventArgs e)
        {
            DateTime dt = DateTime.Now;
            IsInExposureTimeTextChanged = true;
            DataContext = null;
            DataContext = new { panel = this, tr = trvm, paramEditor = lanvenoProCameraManager.ActiveCamera };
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
            trvm.slrLEDOnTime_MouseEnter(sender, e);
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
                    lanvenoProCameraManager.ActiveCamera.ExposureTime = lanvenoProCameraManager.ActiveCamera.GetExposureTimeLimit(Convert.ToInt32(e.NewValue), lanvenoProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 29)
                {
                    lanvenoProCameraManager.ActiveCamera.ExposureTime = lanvenoProCameraManager.ActiveCamera.GetExposureTimeLimit(10 + Convert.ToInt32((e.NewValue - 10) * 5), lanvenoProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 119)
                {
                    lanvenoProCameraManager.ActiveCamera.ExposureTime = lanvenoProCameraManager.ActiveCamera.GetExposureTimeLimit(100 + Convert.ToInt32((e.NewValue - 29) * 10), lanvenoProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else if (e.NewValue < 209)
                {
                    lanvenoProCameraManager.ActiveCamera.ExposureTime = lanvenoProCameraManager.ActiveCamera.GetExposureTimeLimit(1000 + Convert.ToInt32((e.NewValue - 119) * 100), lanvenoProCameraManager.ActiveCamera.ExposureUnits, true);
                }
                else
                {
                    lanvenoProCameraManager.ActiveCamera.ExposureTime = lanvenoProCameraManager.ActiveCamera.GetExposureTimeLimit(10000 + Convert.ToInt32((e.NewValue - 209) * 1000), lanvenoProCameraManager.ActiveCamera.ExposureUnits, true);
                }
#if !NO_CLOCK
                trvm.ExposureClock = LanvenoProCamera.GetClockFromTime(lanvenoProCameraManager.ActiveCamera.ExposureTime, lanvenoProCameraManager.ActiveCamera.ExposureUnits);
#endif
            }
        }

        private void Units_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            lanvenoProCameraManager.ActiveCamera.ExposureTime = lanvenoProCameraManager.ActiveCamera.GetExposureTimeLimit(lanvenoProCameraManager.ActiveCamera.ExposureTime, lanvenoProCameraManager.ActiveCamera.ExposureUnits, true);
#if !NO_CLOCK
            trvm.ExposureClock = LanvenoProCamera.GetClockFromTime(lanvenoProCameraManager.ActiveCamera.ExposureTime, lanvenoProCameraManager.ActiveCamera.ExposureUnits);
#endif
        }
    }
}
