using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;
using DrataNo;
using SolbeRio.TestViewModel;
using System.Diagnostics;

namespace SolbeRio.TestView
{
    public class BinningTestPanel : CalteBex.Mvvm.ObservableUserControl, System.Windows.Markup.IComponentConnector
    {
        #region Private Delcares

        private FliProCameraManager fliProCameraManager;
        private TesterRoutinesViewModel trvm;
        private bool IsInExposureTimeTextChanged;
        private bool MouseIsDown = false;

        internal System.Windows.Controls.CheckBox ckbSaveExposureToRawFile;
        internal System.Windows.Controls.TextBox ExposureTimeText;
        internal System.Windows.Controls.StackPanel ExposureParentPanel;
        internal System.Windows.Controls.Slider slrExposure;
        internal System.Windows.Controls.TextBox LEDOnTimeText;
        internal System.Windows.Controls.StackPanel LEDOnTimeParentPanel;
        internal System.Windows.Controls.Slider slrLEDOnTime;
        internal System.Windows.Controls.TextBox LEDsText;
        internal System.Windows.Controls.TextBox txtCSVFilePath;
        private bool _contentLoaded;

        #endregion

        #region Constructors

        public BinningTestPanel()
        {
            InitializeComponent();
            fliProCameraManager = FliProCameraManager.Instance;
            trvm = TesterRoutinesViewModel.Instance;
            DataContext = new { Root = this, TesterRoutinesViewModel = trvm, ActiveCamera = fliProCameraManager.ActiveCamera };
            fliProCameraManager.NewActiveCameraActionSecondary += new EventHandler<FliProCameraManager.ActiveCameraEventArgs>(NotifyNewActiveCameraActionProc);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(NotifyVisibleChangedProc);
            Initialize();
        }
        private void Initialize()
        {
            #region Exposure Units Class
            ExposureUnitList = new List<TesterRoutinesViewModel.ExposureUnitClass>
            {
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "usec",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.Unit_usec
                },
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "msec",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.Unit_msec
                },
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "secs",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.Unit_sec
                },
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "mins",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.Unit_min
                },
                new TesterRoutinesViewModel.ExposureUnitClass()
                {
                    ValueString = "hrs",
                    ValueEnum = FliProCamera.ExposureUnits_Enum.Unit_hours
                }
            };
            #endregion
        }

        public List<TesterRoutinesViewModel.ExposureUnitClass> ExposureUnitList { get; set; }
        #endregion

        #region Event Handlers
        private void BrowseCSVFilePath_Click(object sender, RoutedEventArgs e)
        {
            trvm.OpenTargetCSVFolder("Target CSV Folder");
            txtCSVFilePath.Focus();
            txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
        }

        private void ExposureTimeText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (string.IsNullOrEmpty(textBox.Text))
            {
                textBox.Text = "0";
            }
            long exposureTime = System.Convert.ToInt32(textBox.Text);
            long Time = exposureTime;
            FliProCamera.ExposureUnits_Enum triggerUnit = fliProCameraManager.ActiveCamera.ExposureUnits;
            FliProCamera.ExposureUnits_Enum delayUnit = fliProCameraManager.ActiveCamera.ExposureDelayUnits;
            long delayTime = fliProCameraManager.ActiveCamera.ExposureDelayTime;
            exposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(exposureTime, ref triggerUnit, ref delayTime, ref delayUnit, true);
            fliProCameraManager.ActiveCamera.ExposureUnits = triggerUnit;
            fliProCameraManager.ActiveCamera.ExposureDelayTime = delayTime;
            fliProCameraManager.ActiveCamera.ExposureDelayUnits = delayUnit;
            if (exposureTime != Time)
            {
                textBox.Text = exposureTime.ToString();
                ExposureTimeTextChanged(null, null);
            }
        }

        private void ExposureTimeTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            long exposureTime = fliProCameraManager.ActiveCamera.ExposureTime;
            if (!string.IsNullOrEmpty(ExposureTimeText.Text))
            {
                exposureTime = System.Convert.ToInt32(ExposureTimeText.Text);
            }
            bool temp = IsInExposureTimeTextChanged;
            IsInExposureTimeTextChanged = true;
            trvm.ExposureTimeSliderValue = fliProCameraManager.UpdateExposureTimeSlider(exposureTime);
            slrExposure.Value = trvm.ExposureTimeSliderValue;
            trvm.ExposureClock = FliProCamera.GetClockFromTime(exposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
            IsInExposureTimeTextChanged = temp;
        }
        private void LEDOnTimeTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.UpdateLEDOnTimeSlider(LEDOnTimeText.Text);
            trvm.IsInLEDOnTimeTextChanged = false;
        }

        private void LEDOnTimeUnits_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            trvm.IsInLEDOnTimeTextChanged = true;
            trvm.LEDOnTimeUnits_SelectionChanged(sender, e);
            trvm.IsInLEDOnTimeTextChanged = false;
        }
        private void LEDsText_LostFocus(object sender, RoutedEventArgs e)
        {
            trvm.LEDsText_LostFocus(sender, e);
        }
        private void NotifyNewActiveCameraActionProc(object sender, FliProCameraManager.ActiveCameraEventArgs e)
        {
            var testTime = DateTime.Now;
            IsInExposureTimeTextChanged = true;
            DataContext = null;
            DataContext = new { Root = this, TesterRoutinesViewModel = trvm, ActiveCamera = fliProCameraManager.ActiveCamera };
            OnPropertyChanged("EngineeringModeVisibility");
            IsInExposureTimeTextChanged = false;
        }

        private void NotifyVisibilityChangeActionProc(object sender, EventArgs e)
        {
            if (trvm.ActiveRoutine == TesterRoutinesViewModel.Routine_Enum.Routine_BinningTest)
            {
                txtCSVFilePath.Focus();
                txtCSVFilePath.CaretIndex = txtCSVFilePath.Text.Length;
            }
        }

        private void NotifyVisibleChangedProc(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(NotifyVisibilityChanged));
                thread.Start();
            }
        }

        private void NotifyVisibilityChanged()
        {
            FliProCameraManager.NameThread("NotifyVisibilityChanged");
            System.Threading.Thread.Sleep(200);
            Dispatcher.Invoke(new Action(() => { NotifyVisibilityChangeActionProc(null, null); }));
        }
        #endregion

        #region Validation

        private void NumberValidationForBinning(object sender, TextCompositionEventArgs e)
        {
            IntegerUpDown tb = (IntegerUpDown)sender;
            Regex regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);

        }

        private void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e)
        {
            trvm.NumberValidationHexTextBox(sender, e);
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[0-9]+$");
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
            if (!IsInExposureTimeTextChanged)
            {
                if(MouseIsDown)
                {
                    if (e.NewValue < 11)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)Convert.ToInt32(e.NewValue), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else if (e.NewValue < 29)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)(10 + Convert.ToInt32((e.NewValue - 10) * 5)), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else if (e.NewValue < 119)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)(100 + Convert.ToInt32((e.NewValue - 29) * 10)), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else if (e.NewValue < 209)
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)(1000 + Convert.ToInt32((e.NewValue - 119) * 100)), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit((Int64)(10000 + Convert.ToInt32((e.NewValue - 209) * 1000)), fliProCameraManager.ActiveCamera.ExposureUnits, true);
                    }
                    trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
                }
            }
        }
        private void Units_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            fliProCameraManager.ActiveCamera.ExposureTime = fliProCameraManager.ActiveCamera.GetExposureTimeLimit(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits, true);
            trvm.ExposureClock = FliProCamera.GetClockFromTime(fliProCameraManager.ActiveCamera.ExposureTime, fliProCameraManager.ActiveCamera.ExposureUnits);
        }
        #endregion

        #region InitializeComponent
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;

            System.Uri resourceLocater = new System.Uri("/SolbeRio;component/testview/binningtestpanel.xaml", System.UriKind.Relative);

            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.ckbSaveExposureToRawFile = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 2:
                    this.ExposureTimeText = ((System.Windows.Controls.TextBox)(target));
                    this.ExposureTimeText.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.NumberValidationTextBox);
                    this.ExposureTimeText.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.ExposureTimeTextChanged);
                    this.ExposureTimeText.LostFocus += new System.Windows.RoutedEventHandler(this.ExposureTimeText_LostFocus);
                    return;
                case 3:
                    ((System.Windows.Controls.ComboBox)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Units_SelectionChanged);
                    return;
                case 4:
                    this.ExposureParentPanel = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 5:
                    this.slrExposure = ((System.Windows.Controls.Slider)(target));
                    this.slrExposure.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.slrExposure_ValueChanged);
                    this.slrExposure.MouseEnter += new System.Windows.Input.MouseEventHandler(this.slrExposure_MouseEnter);
                    this.slrExposure.MouseLeave += new System.Windows.Input.MouseEventHandler(this.slrExposure_MouseLeave);
                    return;
                case 6:
                    this.LEDOnTimeText = ((System.Windows.Controls.TextBox)(target));
                    this.LEDOnTimeText.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.NumberValidationTextBox);
                    this.LEDOnTimeText.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.LEDOnTimeTextChanged);
                    return;
                case 7:
                    ((System.Windows.Controls.ComboBox)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.LEDOnTimeUnits_SelectionChanged);
                    return;
                case 8:
                    this.LEDOnTimeParentPanel = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 9:
                    this.slrLEDOnTime = ((System.Windows.Controls.Slider)(target));
                    this.slrLEDOnTime.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.slrLEDOnTime_ValueChanged);
                    this.slrLEDOnTime.MouseEnter += new System.Windows.Input.MouseEventHandler(this.slrLEDOnTime_MouseEnter);
                    this.slrLEDOnTime.MouseLeave += new System.Windows.Input.MouseEventHandler(this.slrLEDOnTime_MouseLeave);
                    return;
                case 10:
                    this.LEDsText = ((System.Windows.Controls.TextBox)(target));
                    this.LEDsText.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.NumberValidationHexTextBox);
                    this.LEDsText.LostFocus += new System.Windows.RoutedEventHandler(this.LEDsText_LostFocus);
                    return;
                case 11:
                    ((Xceed.Wpf.Toolkit.IntegerUpDown)(target)).PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.NumberValidationForBinning);
                    return;
                case 12:
                    ((Xceed.Wpf.Toolkit.IntegerUpDown)(target)).PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.NumberValidationForBinning);
                    return;
                case 13:
                    ((Xceed.Wpf.Toolkit.IntegerUpDown)(target)).PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.NumberValidationForBinning);
                    return;
                case 14:
                    ((Xceed.Wpf.Toolkit.IntegerUpDown)(target)).PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.NumberValidationForBinning);
                    return;
                case 15:
                    this.txtCSVFilePath = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 16:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BrowseCSVFilePath_Click);
                    return;
            }
            this._contentLoaded = true;
        }
        #endregion
    }
}
