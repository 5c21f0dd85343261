/*
 * Backs the tester routines view with flags that show only the panel for the active client
 * routine, lists that feed its selectors, getters that expose settings and register state, and
 * handlers wired to its text boxes and unit selectors. The handlers write into bound properties
 * rather than into controls, except NumberValidationHexTextBox, which rebuilds the hex text
 * itself. Some handlers assign a property twice so the value changes at least once and the bound
 * text is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace SolbeRio.TestViewModel {
public partial class TesterRoutinesViewModel : CalteBex.Mvvm.ObservableProperties {
    /// <summary>
    /// Each flag is true only while ActiveRoutineClients equals its own routine value.
    /// </summary>
    public bool MergeFramesClientsVisible { get { return ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_MergeFrames; } }
    public bool MultipleCameraImagingClientsVisible { get { return ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_MultipleCameraImaging; } }
    public bool NegativeFlatGeneratorClientsVisible { get { return ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_NegativeFlatGenerator; } }
    public bool SetRegistersClientsVisible { get { return ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_SetRegisters; } }
    public bool SetRegistersBlockClientsVisible { get { return ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_SetRegistersBlock; } }
    public bool StackFramesClientsVisible { get { return ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_StackFrames; } }
    public bool StackFramesDifferenceClientsVisible { get { return ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_StackFramesDifference; } }
    public bool UndoImageCorrectionClientsVisible { get { return ActiveRoutineClients == TesterRoutinesViewModel.Routine_Enum.Routine_UndoImageCorrection; } }
    public List<TesterRoutinesViewModel.DeviceIDClass> DeviceIDList { get; set; }
    public List<TesterRoutinesViewModel.FPGADeviceIDClass> FPGADeviceIDList { get; set; }
    public List<TesterRoutinesViewModel.LEDs> LEDsList { get; set; }
    public ObservableCollection<TesterRoutinesViewModel.RoutineClass> RoutineList { get; set; }
    public ObservableCollection<TesterRoutinesViewModel.RoutineClass> RoutineListClients { get; set; }
    public List<TesterRoutinesViewModel.TimeUnitClass> TimeUnitList { get; set; }
    /// <summary>
    /// Returns early if a SetRegisters entry is already in the list, so repeated calls add it at
    /// most once.
    /// </summary>
    public void AddExtraRoutines() {
      int index;
      for (index = 0; index < this.RoutineListClients.Count; ++index) {
        if (this.RoutineListClients[index].ValueEnum == TesterRoutinesViewModel.Routine_Enum.Routine_SetRegisters)
          return;
      }
      TesterRoutinesViewModel.RoutineClass routineClass = new TesterRoutinesViewModel.RoutineClass();
      routineClass.ValueString = ROUTINE_DEF_SET_REGISTERS;
      routineClass.ValueEnum = TesterRoutinesViewModel.Routine_Enum.Routine_SetRegisters;
      routineClass.TIPString = ROUTINE_TIP_SET_REGISTERS;
      this.RoutineListClients.Add(routineClass);
      this.OnPropertyChanged("RoutineListClients");
    }
    /// <summary>
    /// Clears the pending cancel on gpvm and also resets the frame queue's cancel flag.
    /// </summary>
    public void ClearCancelGrabPending() {
      this.gpvm.ClearCancelGrabPending();
      this.FrameQueue.SetCancel(false);
    }
    public bool CloseAllowed() {
      return this.CloseFactoryAllowed();
    }
    /// <summary>
    /// Gives an empty string when no routine is active, otherwise DiagSubroutine.
    /// </summary>
    public string GetActiveRoutineName() {
      string routineName = string.Empty;
      if (this.routineActive)
        routineName = this.DiagSubroutine;
      return routineName;
    }
    public bool GetIsEqualRowsAboveAndBelowMidlineSelected() {
      return this.EqualRowsAboveAndBelowMidline;
    }
    public bool GetIsExternalTriggerOnFTMEnabled() {
      return this.ExternalTriggerDataCapture;
    }
    public bool GetIsMergeCenterLineOnDC4320Selected() {
      return this.MergeCenterLineOnDC4320;
    }
    public bool GetIsReadyToImage() {
      bool isReady = false;
      try {
        // Substring(2) drops a two-character prefix such as "0x" before parsing the rest as hex; a
        // null, short or non-hex value is caught and reported as not ready.
        ushort r0Config = Convert.ToUInt16(this.R0_Config_Raw.Substring(2), 16);
        // Ready needs the 4 bit together with the 2 bit or the 1 bit; && binds tighter than ||.
        // Example: "0x0006" gives 6, so 4 and 2 are set and the result is true; "0x0004" and
        // "0x0003" give false.
        isReady = ((int) r0Config & 4) == 4 && ((int) r0Config & 2) == 2 || ((int) r0Config & 4) == 4 && ((int) r0Config & 1) == 1;
      } catch {
      }
      return isReady;
    }
    public string GetRegisterR0ConfigValue() {
      return this.R0_Config_Raw;
    }
    public void IgnoreText_LostFocus(object sender, RoutedEventArgs e) {
      if (string.IsNullOrEmpty(((TextBox) sender).Text)) {
        // Empty text leaves the value at 5; assigning 4 first makes the value change even when it
        // was already 5.
        this.IgnoreValue = 4;
        this.IgnoreValue = 5;
      }
    }
    public void LEDOnTimeHighUnits_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      // Recomputes the clock count from the unchanged time value whenever its units change, so the
      // clock matches the displayed time.
      this.LEDOnTimeHighClock = DrataNo.FliProCamera.GetClockFromTime(this.LEDOnTimeHighValue, this.LEDOnTimeHighUnits);
    }
    public void LEDOnTimeLowUnits_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      this.LEDOnTimeLowClock = DrataNo.FliProCamera.GetClockFromTime(this.LEDOnTimeLowValue, this.LEDOnTimeLowUnits);
    }
    public void LEDOnTimeUnits_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      this.LEDOnTimeClock = DrataNo.FliProCamera.GetClockFromTime(this.LEDOnTimeValue, this.LEDOnTimeUnits);
    }
    public void LEDsText_LostFocus(object sender, RoutedEventArgs e) {
      TextBox textBox = (TextBox) sender;
      // Empty text does not keep the value: it becomes Center if it was All, and All otherwise.
      // GetHashCode on these enum values gives their underlying integers.
      if (textBox.Text.Length == 0) {
        if (this.LEDsValue == TesterRoutinesViewModel.LEDs_Enum.LEDs_All.GetHashCode())
          this.LEDsValue = TesterRoutinesViewModel.LEDs_Enum.LEDs_Center.GetHashCode();
        else
          this.LEDsValue = TesterRoutinesViewModel.LEDs_Enum.LEDs_All.GetHashCode();
      } else {
        try {
          // Convert.ToInt32 with base 16 accepts an optional "0x" prefix; more than 32 bits raises
          // OverflowException.
          this.LEDsValue = Convert.ToInt32(textBox.Text, 16);
        } catch (Exception ex) when (ex is FormatException || ex is OverflowException) {
          // Text that is not hex puts the previous value back, stepping through another value so
          // the bound text is repopulated.
          int ledsValue = this.LEDsValue;
          this.LEDsValue = ledsValue == TesterRoutinesViewModel.LEDs_Enum.LEDs_All.GetHashCode() ? TesterRoutinesViewModel.LEDs_Enum.LEDs_Center.GetHashCode() : TesterRoutinesViewModel.LEDs_Enum.LEDs_All.GetHashCode();
          this.LEDsValue = ledsValue;
        }
      }
    }
    /// <summary>
    /// Rejects typed text that is not entirely hex digits; otherwise it builds the new text itself,
    /// capped at 8 digits and shown as uppercase hex with no prefix.
    /// </summary>
    public void NumberValidationHexTextBox(object sender, TextCompositionEventArgs e) {
      System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9A-Fa-f]+$");
      e.Handled = !regex.IsMatch(e.Text);
      if (e.Handled)
        return;
      TextBox textBox = (TextBox) sender;
      string hexText = textBox.Text;
      // Caret position wanted after the insert; with a "0x" prefix it is moved two places left to
      // index into hexText, but never below the typed length.
      int caretIndex = textBox.SelectionStart + e.Text.Length;
      if (textBox.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
        hexText = textBox.Text.Substring(2);
        caretIndex = Math.Max(e.Text.Length, caretIndex - 2);
      }
      // At the start, the typed text replaces the selection. Example: "1F" with no selection,
      // typing "A" gives "A1F" with the caret at 1.
      if (textBox.SelectionStart == 0) {
        string textAfterSelection = hexText.Substring(Math.Min(textBox.SelectionLength, hexText.Length));
        if (textAfterSelection.Length > 0) {
          string newText = e.Text + textAfterSelection;
          if (newText.Length > 8)
            newText = newText.Substring(0, 8);
          textBox.Text = Convert.ToInt32(newText, 16).ToString("X");
        } else
          textBox.Text = Convert.ToInt32(e.Text, 16).ToString("X");
        textBox.SelectionStart = caretIndex;
      } else {
        string textAfterSelection = textBox.Text.Substring(textBox.SelectionStart + textBox.SelectionLength);
        // Leading zeros before the caret are dropped, because the integer round-trip drops them
        // too and the caret index must match. Example: "0A" with the caret at 2, typing "B", gives
        // "AB" with the caret at 2.
        string textBeforeCaret = hexText.Substring(0, caretIndex - e.Text.Length);
        for (; textBeforeCaret.Length > 0 && textBeforeCaret.Substring(0, 1).Equals("0"); textBeforeCaret = textBeforeCaret.Substring(1)) {}
        string newText = textBeforeCaret + e.Text + textAfterSelection;
        int newCaretIndex = textBeforeCaret.Length + e.Text.Length;
        if (newText.Length > 8)
          newText = newText.Substring(0, 8);
        textBox.Text = Convert.ToInt32(newText, 16).ToString("X");
        textBox.SelectionStart = newCaretIndex;
        textBox.SelectionLength = 0;
      }
      // Marks the input handled so the box does not insert the typed text a second time.
      e.Handled = true;
    }
  }
}
