/*
 * Builds the choice lists the tester screen offers: I2C device IDs, FPGA IDs, exposure time units,
 * LED selections, and two routine catalogs (a full list and a smaller client list). Initialize
 * also sets the starting routine tip, subscribes to the shared serial-port driver's closed,
 * attached and receive events, and selects the first available port. The class is reached through
 * a lazily created singleton. When ActiveRoutine or ActiveRoutineClients changes, the new enum
 * value is looked up in its catalog to refresh the tip text and the parameter display. The
 * routineActive setter copies its value to the camera manager whenever one exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DrataNo;
using DalnoVel;
using CalteBex.Mvvm;


namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {      
      /// <summary>
      /// Fills every list, then reads _ActiveRoutine, which must already be set, and wires the
      /// serial driver. It adds event handlers with +=, so each extra call to Initialize would
      /// subscribe the same handlers again and they would then run more than once per event.
      /// </summary>
      private void Initialize()
      {       
          // Each label is the device name followed by the enum's GetHashCode() written with "X2",
          // meaning uppercase hex padded to at least two digits. For an int-backed enum the hash
          // code equals its numeric value, so the label shows the raw ID beside the name, and
          // ValueEnum holds the enum itself for use when the entry is chosen.
          DeviceIDList = new List<DeviceIDClass>() { 
                                      new DeviceIDClass { ValueString=String.Format ("8051 (0x{0})",DeviceID_Enum.I2C_DEVICE_ID_8051.GetHashCode ().ToString ("X2")), ValueEnum=DeviceID_Enum.I2C_DEVICE_ID_8051 },
                                      new DeviceIDClass { ValueString=String.Format ("FPGA (0x{0})",DeviceID_Enum.I2C_DEVICE_ID_FPGA.GetHashCode ().ToString ("X2")), ValueEnum=DeviceID_Enum.I2C_DEVICE_ID_FPGA },
                                      new DeviceIDClass { ValueString=String.Format ("FX3EEPROM (0x{0})",DeviceID_Enum.I2C_DEVICE_ID_FX3EEPROM.GetHashCode ().ToString ("X2")), ValueEnum=DeviceID_Enum.I2C_DEVICE_ID_FX3EEPROM },
                                      new DeviceIDClass { ValueString=String.Format ("FPGAEEPROM (0x{0})",DeviceID_Enum.I2C_DEVICE_ID_FPGAEEPROM.GetHashCode ().ToString ("X2")), ValueEnum=DeviceID_Enum.I2C_DEVICE_ID_FPGAEEPROM },
                                      new DeviceIDClass { ValueString=String.Format ("DAC 1 (0x{0})",DeviceID_Enum.I2C_DEVICE_ID_DAC_1.GetHashCode ().ToString ("X2")), ValueEnum=DeviceID_Enum.I2C_DEVICE_ID_DAC_1 },
                                      new DeviceIDClass { ValueString=String.Format ("DAC 2 (0x{0})",DeviceID_Enum.I2C_DEVICE_ID_DAC_2.GetHashCode ().ToString ("X2")), ValueEnum=DeviceID_Enum.I2C_DEVICE_ID_DAC_2 },
                                      new DeviceIDClass { ValueString=String.Format ("PL420 (0x{0})",DeviceID_Enum.I2C_DEVICE_ID_PL_420.GetHashCode ().ToString ("X2")), ValueEnum=DeviceID_Enum.I2C_DEVICE_ID_PL_420 }, 
                                      new DeviceIDClass { ValueString=String.Format ("420 HMax (0x{0})",DeviceID_Enum.I2C_DEVICE_ID_420_HMAX.GetHashCode ().ToString ("X2")), ValueEnum=DeviceID_Enum.I2C_DEVICE_ID_420_HMAX }
                                                          };
          // Unlike the I2C list, these labels are plain names with no hex suffix. Each pairs a
          // display string with the FPGADeviceID_Enum member it selects.
          FPGADeviceIDList = new List<FPGADeviceIDClass>() {
                                        new FPGADeviceIDClass { ValueString="AD9826E", ValueEnum=FPGADeviceID_Enum.FPGA_AD9826E },
                                        new FPGADeviceIDClass { ValueString="AD9826F", ValueEnum=FPGADeviceID_Enum.FPGA_AD9826F },
                                        new FPGADeviceIDClass { ValueString="AD9826G", ValueEnum=FPGADeviceID_Enum.FPGA_AD9826G },
                                        new FPGADeviceIDClass { ValueString="AD9826H", ValueEnum=FPGADeviceID_Enum.FPGA_AD9826H }
                  };
          
          // Maps short unit labels to FliProCamera.ExposureUnits_Enum members. The list runs from
          // the smallest unit to the largest (microseconds to hours), which is the order the
          // choices appear in.
          TimeUnitList = new List<TimeUnitClass>() {
                                new TimeUnitClass { ValueString = "usec", ValueEnum=FliProCamera.ExposureUnits_Enum.units_uSecs },
                                new TimeUnitClass { ValueString = "msec", ValueEnum=FliProCamera.ExposureUnits_Enum.units_mSecs },
                                new TimeUnitClass { ValueString = "secs", ValueEnum=FliProCamera.ExposureUnits_Enum.units_secs },
                                new TimeUnitClass { ValueString = "mins", ValueEnum=FliProCamera.ExposureUnits_Enum.units_mins },
                                new TimeUnitClass { ValueString = "hrs", ValueEnum=FliProCamera.ExposureUnits_Enum.units_hours }
                                                   };
          
          // Uses the same name-plus-hex label format as the device list for All, Center and None.
          // "Other" has no hex suffix because it names no fixed LED value.
          LEDsList = new List<LEDs>() {
                                      new LEDs { ValueString=String.Format ("All (0x{0})",LEDs_Enum.LEDs_All.GetHashCode ().ToString ("X2")), ValueEnum=LEDs_Enum.LEDs_All },
                                      new LEDs { ValueString=String.Format ("Center (0x{0})",LEDs_Enum.LEDs_Center.GetHashCode ().ToString ("X2")), ValueEnum=LEDs_Enum.LEDs_Center },
                                      new LEDs { ValueString=String.Format ("None (0x{0})",LEDs_Enum.LEDs_None.GetHashCode ().ToString ("X2")), ValueEnum=LEDs_Enum.LEDs_None },
                                      new LEDs { ValueString=String.Format ("Other"), ValueEnum=LEDs_Enum.LEDs_Other }
                                                 };

          // This is the catalog that ActiveRoutine and Initialize search with First(). Any value
          // given to ActiveRoutine, other than Routine_MergeCalculateClient, must have an entry
          // here, or First throws InvalidOperationException. If an enum value appeared twice, the
          // first entry would win. Each entry's ValueString becomes the camera manager's
          // TestRoutineActiveName, so a label written as a literal (such as "Flash Sequence")
          // reaches the camera manager exactly as written.
          RoutineList = new ObservableCollection<RoutineClass> ()
          {
                                     new RoutineClass { ValueString=ROUTINE_DEF_ANALYZE_PIXEL_VALUES, ValueEnum=Routine_Enum.Routine_AnalyzePixelValues, TIPString=ROUTINE_TIP_ANALYZE_PIXEL_VALUES },
                                     new RoutineClass { ValueString=ROUTINE_DEF_ANTI_GHOSTING, ValueEnum=Routine_Enum.Routine_AntiGhosting, TIPString=ROUTINE_TIP_ANTI_GHOSTING },
                                     new RoutineClass { ValueString=ROUTINE_DEF_AUXILIARY_PORTS, ValueEnum=Routine_Enum.Routine_AuxiliaryPorts, TIPString=ROUTINE_TIP_AUXILIARY_PORTS },
                                     new RoutineClass { ValueString=ROUTINE_DEF_BINNING_TEST, ValueEnum=Routine_Enum.Routine_BinningTest, TIPString=ROUTINE_TIP_BINNING_TEST },
                                     new RoutineClass { ValueString=ROUTINE_DEF_BLACK_LEVEL_ADJUST, ValueEnum=Routine_Enum.Routine_BlackLevelAdjust, TIPString=ROUTINE_TIP_BLACK_LEVEL_ADJUST },
                                     new RoutineClass { ValueString=ROUTINE_DEF_COLBALT_230X_ADC_CALIBRATION, ValueEnum=Routine_Enum.Routine_Colbalt230xADCCalibration , TIPString=ROUTINE_TIP_COLBALT_230x_ADC_CALIBRATION},
                                     new RoutineClass { ValueString=ROUTINE_DEF_COLBALT_230X_ROI, ValueEnum=Routine_Enum.Routine_Colbalt230xROI , TIPString=ROUTINE_TIP_COLBALT_230x_ROI},
                                     new RoutineClass { ValueString=ROUTINE_DEF_COMPARE_FILES, ValueEnum=Routine_Enum.Routine_CompareFiles, TIPString=ROUTINE_TIP_COMPARE_FILES },
                                     new RoutineClass { ValueString=ROUTINE_DEF_CONVERT_FRAME, ValueEnum=Routine_Enum.Routine_ConvertFrame, TIPString=ROUTINE_TIP_CONVERT_FRAME },
                                     new RoutineClass { ValueString=ROUTINE_DEF_DARK_FRAME_UNIFORMITY, ValueEnum=Routine_Enum.Routine_DarkFrameUniformity, TIPString=ROUTINE_TIP_DARK_FRAME_UNIFORMITY },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FACTORY_CONFIGURATION, ValueEnum=Routine_Enum.Routine_FactoryConfiguration , TIPString=ROUTINE_TIP_FACTORY_CONFIGURATION},
                                     new RoutineClass { ValueString=ROUTINE_DEF_FILE_GENERATOR, ValueEnum=Routine_Enum.Routine_FileGenerator, TIPString=ROUTINE_TIP_FILE_GENERATOR },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FILTER_WHEEL_SEQUENCE, ValueEnum=Routine_Enum.Routine_FilterWheelSequence, TIPString=ROUTINE_TIP_FILTER_WHEEL_SEQUENCE },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FIND_EXPOSURE_TIME, ValueEnum=Routine_Enum.Routine_FindExposureTime, TIPString=ROUTINE_TIP_FIND_EXPOSURE_TIME },
                                     new RoutineClass { ValueString="Flash Sequence", ValueEnum=Routine_Enum.Routine_FlashSequence, TIPString=ROUTINE_TIP_FLASH_SEQUENCE },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FLAT_FIELD_CORRECTION, ValueEnum=Routine_Enum.Routine_FlatFieldCorrection, TIPString=ROUTINE_TIP_FLAT_FIELD_CORRECTION },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FORCE_TRAINING, ValueEnum=Routine_Enum.Routine_ForceTraining, TIPString=ROUTINE_TIP_FORCE_TRAINING },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FPN_FRAME_CALCULATION, ValueEnum=Routine_Enum.Routine_DSNUFrameCalculation , TIPString=ROUTINE_TIP_DSNU_FRAME_CALCULATION},
                                     new RoutineClass { ValueString=ROUTINE_DEF_FPN_FRAME_CALCULATION_TOTALS, ValueEnum=Routine_Enum.Routine_FPNFrameCalculationTotals , TIPString=ROUTINE_TIP_FPN_FRAME_CALCULATION_TOTALS},
                                     new RoutineClass { ValueString=ROUTINE_DEF_FTM_DIAGNOSTICS, ValueEnum=Routine_Enum.Routine_FTMDiagnostics, TIPString=ROUTINE_TIP_FTM_DIAGNOSTICS },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FTM_EXPOSURE_SEQUENCE, ValueEnum=Routine_Enum.Routine_FTMExposureSequence, TIPString="Runs a Sequence of Exposures listed in the CSV file running\nthe given number of Grabs at each Exposure Time." },
                                     new RoutineClass { ValueString=ROUTINE_DEF_GENERATE_FRAME, ValueEnum=Routine_Enum.Routine_GenerateFrame, TIPString=ROUTINE_TIP_GENERATE_FRAME },
                                     new RoutineClass { ValueString=ROUTINE_DEF_IMX_TEST, ValueEnum=Routine_Enum.Routine_IMXTest, TIPString=ROUTINE_TIP_IMX_TEST },
                                     new RoutineClass { ValueString=ROUTINE_DEF_ISB_EXPOSURE_SEQUENCE, ValueEnum=Routine_Enum.Routine_ISBExposureSequence, TIPString="Runs a Sequence of Exposures listed in the CSV file running\nthe given number of Grabs at each Exposure Time." },
                                     new RoutineClass { ValueString=ROUTINE_DEF_LED_CONTROL, ValueEnum=Routine_Enum.Routine_LEDControl, TIPString=ROUTINE_TIP_LED_CONTROL },
                                     new RoutineClass { ValueString=ROUTINE_DEF_LED_SEQUENCE, ValueEnum=Routine_Enum.Routine_LEDSequence, TIPString=ROUTINE_TIP_LED_SEQUENCE },
                                     new RoutineClass { ValueString="Linear Exposure", ValueEnum=Routine_Enum.Routine_LinearExposure, TIPString=ROUTINE_TIP_LINEAR_EXPOSURE },
                                     new RoutineClass { ValueString=ROUTINE_DEF_LINEARITY_TEST, ValueEnum=Routine_Enum.Routine_LinearityTest, TIPString=ROUTINE_TIP_LINEARITY_TEST },
                                     new RoutineClass { ValueString="Merge Calculate", ValueEnum=Routine_Enum.Routine_MergeCalculate, TIPString=ROUTINE_TIP_MERGE_CALCULATE},
                                     new RoutineClass { ValueString=ROUTINE_DEF_MERGE_CORRECTION, ValueEnum=Routine_Enum.Routine_MergeCorrection, TIPString=ROUTINE_TIP_MERGE_CORRECTION },
                                     new RoutineClass { ValueString=ROUTINE_DEF_MERGE_FRAMES, ValueEnum=Routine_Enum.Routine_MergeFrames, TIPString=ROUTINE_TIP_MERGE_FRAMES },
                                     new RoutineClass { ValueString=ROUTINE_DEF_MULTIPLE_CAMERA_IMAGING, ValueEnum=Routine_Enum.Routine_MultipleCameraImaging, TIPString=ROUTINE_TIP_MULTIPLE_CAMERA_IMAGING },
                                     new RoutineClass { ValueString=ROUTINE_DEF_NEGATIVE_FLAT_GENERATOR, ValueEnum=Routine_Enum.Routine_NegativeFlatGenerator , TIPString=ROUTINE_TIP_NEGATIVE_FLAT_GENERATOR},
                                     new RoutineClass { ValueString=ROUTINE_DEF_NO_SENSOR_TEST, ValueEnum=Routine_Enum.Routine_NoSensorTest, TIPString=ROUTINE_TIP_NO_SENSOR_TEST },
                                     new RoutineClass { ValueString=ROUTINE_DEF_PHASE_SHIFT_TESTING, ValueEnum=Routine_Enum.Routine_PhaseShiftTesting , TIPString=ROUTINE_TIP_PHASE_SHIFT_TESTING},
                                     new RoutineClass { ValueString=ROUTINE_DEF_QUARTER_IMAGE_MODIFY, ValueEnum=Routine_Enum.Routine_QuarterImageModify , TIPString=ROUTINE_TIP_QUARTER_IMAGE_MODIFY},
                                     new RoutineClass { ValueString="Quicker Gain", ValueEnum=Routine_Enum.Routine_QuickerGain , TIPString=ROUTINE_TIP_QUICKER_GAIN},
                                     new RoutineClass { ValueString=ROUTINE_DEF_CONSTRUCTED_GAIN, ValueEnum=Routine_Enum.Routine_ConstructedGain , TIPString=ROUTINE_TIP_CONSTRUCTED_GAIN},
                                     new RoutineClass { ValueString=ROUTINE_DEF_QUICK_PTC, ValueEnum=Routine_Enum.Routine_QuickPTC , TIPString=ROUTINE_TIP_QUICK_PTC},
                                     new RoutineClass { ValueString=ROUTINE_DEF_QUICKER_PTC, ValueEnum=Routine_Enum.Routine_QuickerPTC, TIPString=ROUTINE_TIP_QUICKER_PTC },
                                     new RoutineClass { ValueString=ROUTINE_DEF_RATIO_CALCULATION, ValueEnum=Routine_Enum.Routine_RatioCalculation, TIPString=ROUTINE_TIP_RATIO_CALCULATION },
                                     new RoutineClass { ValueString=ROUTINE_DEF_ROW_CAPTURE, ValueEnum=Routine_Enum.Routine_RowCapture, TIPString=ROUTINE_TIP_ROW_CAPTURE },
                                     new RoutineClass { ValueString=ROUTINE_DEF_SERIAL_PORT, ValueEnum=Routine_Enum.Routine_SerialPort, TIPString=ROUTINE_TIP_SERIAL_PORT },
                                     new RoutineClass { ValueString=ROUTINE_DEF_SERIES_TEST_LINEARITY, ValueEnum=Routine_Enum.Routine_SeriesTestLinearity, TIPString=ROUTINE_TIP_SERIES_TEST_LINEARITY },
                                     new RoutineClass { ValueString=ROUTINE_DEF_SERIES_TEST_QUICKER_GAIN, ValueEnum=Routine_Enum.Routine_SeriesTestQuickerGain, TIPString=ROUTINE_TIP_SERIES_TEST_QUICKER_GAIN },
                                     new RoutineClass { ValueString=ROUTINE_DEF_SET_REGISTERS, ValueEnum=Routine_Enum.Routine_SetRegisters, TIPString=ROUTINE_TIP_SET_REGISTERS },
                                     new RoutineClass { ValueString=ROUTINE_DEF_SET_REGISTERS_BLOCK, ValueEnum=Routine_Enum.Routine_SetRegistersBlock, TIPString=ROUTINE_TIP_SET_REGISTERS_BLOCK },
                                     new RoutineClass { ValueString=ROUTINE_DEF_STACK_FRAMES, ValueEnum=Routine_Enum.Routine_StackFrames, TIPString=ROUTINE_TIP_STACK_FRAMES },
                                     new RoutineClass { ValueString=ROUTINE_DEF_STACK_FRAMES_DIFFERENCE, ValueEnum=Routine_Enum.Routine_StackFramesDifference, TIPString=ROUTINE_TIP_STACK_FRAMES_DIFFERENCE },
                                     new RoutineClass { ValueString=ROUTINE_DEF_TEST_EXPOSURE, ValueEnum=Routine_Enum.Routine_TestExposure, TIPString=ROUTINE_TIP_TEST_EXPOSURE },
                                     new RoutineClass { ValueString=ROUTINE_DEF_UNDO_IMAGE_CORRECTION, ValueEnum=Routine_Enum.Routine_UndoImageCorrection, TIPString=ROUTINE_TIP_UNDO_IMAGE_CORRECTION },
                                     new RoutineClass { ValueString=ROUTINE_DEF_UNSCRAMBLE_FRAME, ValueEnum=Routine_Enum.Routine_ScrambleFrame, TIPString=ROUTINE_TIP_SCRAMBLE_FRAME }
                  };
          // Client catalog searched by ActiveRoutineClients. Some labels here match RoutineList
          // but carry a different enum value: the FPN frame calculation, Linear Exposure and Merge
          // Calculate entries use the *Client variants. Set Registers also uses a client-specific
          // tip. A given label can therefore select different routines depending on which list it
          // comes from. Any value assigned to ActiveRoutineClients must appear in this list.
          RoutineListClients = new ObservableCollection<RoutineClass>()
          {
                                     new RoutineClass { ValueString=ROUTINE_DEF_FILE_GENERATOR, ValueEnum=Routine_Enum.Routine_FileGenerator, TIPString=ROUTINE_TIP_FILE_GENERATOR },
                                     new RoutineClass { ValueString="Flash Sequence", ValueEnum=Routine_Enum.Routine_FlashSequence, TIPString=ROUTINE_TIP_FLASH_SEQUENCE },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FLAT_FIELD_CORRECTION, ValueEnum=Routine_Enum.Routine_FlatFieldCorrection, TIPString=ROUTINE_TIP_FLAT_FIELD_CORRECTION },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FORCE_TRAINING, ValueEnum=Routine_Enum.Routine_ForceTraining, TIPString=ROUTINE_TIP_FORCE_TRAINING },
                                     new RoutineClass { ValueString=ROUTINE_DEF_FPN_FRAME_CALCULATION, ValueEnum=Routine_Enum.Routine_DSNUFrameCalculationClient , TIPString=ROUTINE_TIP_DSNU_FRAME_CALCULATION},
                                     new RoutineClass { ValueString=ROUTINE_DEF_LED_CONTROL, ValueEnum=Routine_Enum.Routine_LEDControl, TIPString=ROUTINE_TIP_LED_CONTROL },
                                     new RoutineClass { ValueString=ROUTINE_DEF_LED_SEQUENCE, ValueEnum=Routine_Enum.Routine_LEDSequence, TIPString=ROUTINE_TIP_LED_SEQUENCE },
                                     new RoutineClass { ValueString="Linear Exposure", ValueEnum=Routine_Enum.Routine_LinearExposureClient, TIPString=ROUTINE_TIP_LINEAR_EXPOSURE },
                                     new RoutineClass { ValueString="Merge Calculate", ValueEnum=Routine_Enum.Routine_MergeCalculateClient, TIPString=ROUTINE_TIP_MERGE_CALCULATE_CLIENT},
                                     new RoutineClass { ValueString=ROUTINE_DEF_MERGE_FRAMES, ValueEnum=Routine_Enum.Routine_MergeFrames, TIPString=ROUTINE_TIP_MERGE_FRAMES },
                                     new RoutineClass { ValueString=ROUTINE_DEF_MULTIPLE_CAMERA_IMAGING, ValueEnum=Routine_Enum.Routine_MultipleCameraImaging, TIPString=ROUTINE_TIP_MULTIPLE_CAMERA_IMAGING },
                                     new RoutineClass { ValueString=ROUTINE_DEF_NEGATIVE_FLAT_GENERATOR, ValueEnum=Routine_Enum.Routine_NegativeFlatGenerator , TIPString=ROUTINE_TIP_NEGATIVE_FLAT_GENERATOR},
                                     new RoutineClass { ValueString=ROUTINE_DEF_SET_REGISTERS, ValueEnum=Routine_Enum.Routine_SetRegisters, TIPString=ROUTINE_TIP_SET_REGISTERS_CLIENTS },
                                     new RoutineClass { ValueString=ROUTINE_DEF_SET_REGISTERS_BLOCK, ValueEnum=Routine_Enum.Routine_SetRegistersBlock, TIPString=ROUTINE_TIP_SET_REGISTERS_BLOCK },
                                     new RoutineClass { ValueString=ROUTINE_DEF_STACK_FRAMES_DIFFERENCE, ValueEnum=Routine_Enum.Routine_StackFramesDifference, TIPString=ROUTINE_TIP_STACK_FRAMES_DIFFERENCE },
                                     new RoutineClass { ValueString=ROUTINE_DEF_STACK_FRAMES, ValueEnum=Routine_Enum.Routine_StackFrames, TIPString=ROUTINE_TIP_STACK_FRAMES },
                                     new RoutineClass { ValueString=ROUTINE_DEF_UNDO_IMAGE_CORRECTION, ValueEnum=Routine_Enum.Routine_UndoImageCorrection, TIPString=ROUTINE_TIP_UNDO_IMAGE_CORRECTION }
                  };


          // Seeds the tip for whatever routine _ActiveRoutine holds before any setter runs.
          // Because this is a direct field read and not the ActiveRoutine setter,
          // ChangeParameterDisplay is not called here, and the field's value must have a
          // RoutineList entry.
          ActiveRoutineTip = RoutineList.Where(item => item.ValueEnum == _ActiveRoutine).First().TIPString;

          // The driver is a shared singleton, so the handlers added below stay attached to an
          // object that outlives any one caller.
          SerialPortDriver = SerialPortDriverClass.Instance;
          // NotifyPortsClosedAction is called when the driver raises PortsClosedAction.
          SerialPortDriver.PortsClosedAction += NotifyPortsClosedAction;
          // Going through the property setter raises the change notification. It also pushes false
          // to the camera manager when that manager is already set, and the setter's null check
          // lets this line run before it exists.
          routineActive = false;
          cancelRoutine = false;
          // PortsAttachedAction and PortsReceiveDataAction are handled by methods of the same
          // names on this class.
          SerialPortDriver.PortsAttachedAction += PortsAttachedAction;
          SerialPortDriver.PortsReceiveDataAction += PortsReceiveDataAction;
          // Both checks are needed: a null Ports list or an empty one leaves ActivePortName
          // unchanged instead of failing on index 0.
          if (SerialPortDriver.Ports != null && SerialPortDriver.Ports.Count > 0)
          {
              // Selects the first port the driver reports. For example, if Ports held two names,
              // the first one would be picked and later selection would be up to the user.
              ActivePortName = SerialPortDriver.Ports[0];
          }
      }

      /// <summary>
      /// Private flag recording that a routine is running. The setter copies the value to
      /// fliProCameraManager.TestRoutineActive so the camera manager knows too.
      /// </summary>
      private bool routineActive
      {
          get
          {
              return _routineActive;
          }
          set
          {
              // SetValue updates the backing field. Its return value is ignored here, so the line
              // below runs on every assignment, including when the value does not change.
              SetValue(ref _routineActive, value);
              // The camera manager is updated only when it has been assigned. Until then the flag
              // lives only in _routineActive and is not re-sent later, so the manager learns the
              // state only at the next assignment.
              if (fliProCameraManager != null) { fliProCameraManager.TestRoutineActive = value; }
          }
      }


      /// <summary>
      /// Set to false by Initialize. Unlike routineActive, it is an auto-property and raises no
      /// change notification.
      /// </summary>
      private bool cancelRoutine { get; set; }
      private bool usingFileRegions { get; set; }

      /// <summary>
      /// Double-checked lazy singleton. The outer null test skips the lock once the instance
      /// exists. The inner test, run while holding syncRoot, stops two threads that both saw null
      /// from each building an instance.
      /// </summary>
      public static TesterRoutinesViewModel Instance
     {
         get
         {
             // This fast path reads _instance without the lock, so after the first creation no
             // lock is taken again.
             if (_instance == null)
             {
                 lock (syncRoot)
                 {
                     // Rechecked inside the lock because another thread may have finished creating
                     // the instance while this one waited.
                     if (_instance == null)
                         _instance = new TesterRoutinesViewModel();
                 }
             }
             return _instance;
         }
     }

      /// <summary>
      /// Name of the selected serial port. Initialize sets it to the driver's first port when one
      /// exists; otherwise it keeps its previous value.
      /// </summary>
      public string ActivePortName
      {
          get
          {
              return _ActivePortName;
          }
          set
          {
              SetValue(ref _ActivePortName, value);
          }
      }

      /// <summary>
      /// Selected routine from the full catalog. Assigning a new value updates the tip, the camera
      /// manager's routine name and the parameter display, in that order.
      /// </summary>
      public Routine_Enum ActiveRoutine
      {
          get
          {
              return _ActiveRoutine;
          }
          set
          {

              // SetValue returns true only when the value actually changed. Re-selecting the
              // current routine therefore leaves the tip, the camera manager name and the
              // parameter display untouched.
              if (SetValue(ref _ActiveRoutine, value))
              {
                  // Routine_MergeCalculateClient has no entry in RoutineList (the catalog holds
                  // only Routine_MergeCalculate), so it is handled by hand here and never reaches
                  // the First() lookups below.
                  if (_ActiveRoutine == Routine_Enum.Routine_MergeCalculateClient)
                  { 
                     // Uses the client tip constant, the same one the client catalog attaches to
                     // this routine.
                     ActiveRoutineTip = ROUTINE_TIP_MERGE_CALCULATE_CLIENT;
                     // fliProCameraManager is not null-checked on this path, unlike the
                     // routineActive setter, so it must exist before ActiveRoutine is changed.
                     fliProCameraManager.TestRoutineActiveName = "Merge Calculate";
                  }
                  else
                  {
                      // Looks up the tip for the new value. First throws if the value is not in
                      // RoutineList, which also applies to the other *Client enum values found
                      // only in RoutineListClients.
                      ActiveRoutineTip = RoutineList.Where(item => item.ValueEnum == _ActiveRoutine).First().TIPString;
                      // Performs a second lookup for the same entry, this time to pass its
                      // ValueString to the camera manager as the active routine name.
                      fliProCameraManager.TestRoutineActiveName = RoutineList.Where(item => item.ValueEnum == _ActiveRoutine).First().ValueString;
                  }
                  // Runs after the tip and name have been updated, so the parameter display is
                  // rebuilt with the new routine already recorded.
                  ChangeParameterDisplay();
              }
          }
      }

      /// <summary>
      /// Selected routine from the client catalog. This runs alongside ActiveRoutine: it updates
      /// only the client tip and client parameter display, and never touches the camera manager
      /// name.
      /// </summary>
      public Routine_Enum ActiveRoutineClients
      {
          get
          {
              return _ActiveRoutineClients;
          }
          set
          {

              // As with ActiveRoutine, the tip and display are refreshed only when SetValue
              // reports a change.
              if (SetValue(ref _ActiveRoutineClients, value))
              {
                  // The lookup searches RoutineListClients, so a value that exists only in
                  // RoutineList makes First throw.
                  ActiveRoutineClientsTip = RoutineListClients.Where(item => item.ValueEnum == _ActiveRoutineClients).First().TIPString;
                  // Called after the tip has been updated so the client display rebuilds with the
                  // new selection.
                  ChangeParameterClientsDisplay();
              }
          }
      }

      /// <summary>
      /// Tip text for the selected client routine, kept up to date by the ActiveRoutineClients
      /// setter.
      /// </summary>
      public string ActiveRoutineClientsTip
      {
          get
          {
              return _ActiveRoutineClientsTip;
          }
          // The setter is protected, so only this class or a subclass can change the tip. Outside
          // code sees it only as a result of choosing a client routine.
          protected set
          {
              SetValue(ref _ActiveRoutineClientsTip, value);
          }
      }
    }
}
