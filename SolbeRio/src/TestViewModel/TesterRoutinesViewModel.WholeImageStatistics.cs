/*
 * Derives conversion gain (kadc), full-well charge and read noise for two sensors from
 * per-exposure whole-image statistics. It then writes a CSV report with camera settings, ADC
 * register checks, sigma-bin counts, pass/fail validation rows and a per-exposure table for each
 * sensor. Everything runs in one method of a partial view-model class that reads and writes shared
 * class state: the COLUMN_INDEX_* fields, the temperature strings, S0Kadc/S1Kadc and the FR_*
 * fields. The derived numbers are computed first because both the report and the final hand-off
 * reuse them. After the report is written, or skipped when no file could be opened, FinalRun
 * decides the next step. The results either go straight to ProcessStatistics or are stored in the
 * FR_* fields with FinalRunDataValid set.
 */
using static DrataNo.FliPro;
using System;
using System.Collections.Generic;
using CalteBex.Mvvm;
using static System.Math;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// The per-sensor arrays run parallel to exposureTimes and need at least
        /// exposureTimes.Count entries each. Signal1/Signal2 and Noise1/Noise2 are printed as
        /// Mean1/Mean2 and Noise1/Noise2, and DeltaNoise feeds the shot-noise estimate. In
        /// darkMasterMeans, the six threshold-count arrays and each darkGrowthList entry, index 0
        /// is sensor 0 and index 1 is sensor 1. sigmaArray must hold 22 counts, 11 per sensor. The
        /// kadc average reads indices 1 through 8, so fewer than 9 exposures throws
        /// IndexOutOfRangeException before anything is written.
        /// </summary>
        private void ProcessWholeImageStatistics(string totalDirectoryName, string serialNumber, List<DATA_POINT> exposureTimes, int[] sigmaArray, double[] darkMasterMeans, List<double[]> darkGrowthList, int[] overRollingMeanThreshold, int[] underRollingMeanThreshold, int[] overHighRollingMeanThreshold, int[] underHighRollingMeanThreshold, int[] overWholeImageMeanThreshold, int[] underWholeImageMeanThreshold, double[] wiSensor0Signal1, double[] wiSensor0Signal2, double[] wiSensor0Noise1, double[] wiSensor0Noise2, double[] wiSensor0DeltaNoise, double[] wiSensor1Signal1, double[] wiSensor1Signal2, double[] wiSensor1Noise1, double[] wiSensor1Noise2, double[] wiSensor1DeltaNoise)
        {
            // Calculate the variance for sensor 0
            double znoise2var = wiSensor0Noise1[0] * wiSensor0Noise1[0];

            // znoise2var is the square of sensor 0's first Noise1 value, so exposure 0 acts as a
            // noise floor that is subtracted in quadrature from every exposure's delta noise
            // below. znoise, zvariance and znoise2 are sized to exposureTimes.Count, so each slot
            // lines up with one exposure and, later, one row of the sensor 0 data table.
            double[] znoise = new double[exposureTimes.Count];
            double[] zvariance = new double[exposureTimes.Count];
            double[] znoise2 = new double[exposureTimes.Count];
            // Starts as a sum of the per-exposure K values over the averaging window and is then
            // turned into their mean. The unrounded mean is what the report, the full-well and
            // read-noise figures and ProcessStatistics all use.
            double zaveragekadc = 0;

            // Calculate the variance for sensor 1
            double xnoise2var = wiSensor1Noise1[0] * wiSensor1Noise1[0];

            // Sensor 1 mirrors sensor 0 exactly: xnoise2var squares wiSensor1Noise1[0], and the x*
            // arrays follow the same per-exposure layout, so a change to one sensor's formula has
            // to be repeated for the other.
            double[] xnoise = new double[exposureTimes.Count];
            double[] xvariance = new double[exposureTimes.Count];
            double[] xnoise2 = new double[exposureTimes.Count];
            // Same role as zaveragekadc, for sensor 1.
            double xaveragekadc = 0;

            // One pass fills both sensors at once, since every input array shares the exposure
            // index.
            for (int expIndex0 = 0; expIndex0 < exposureTimes.Count; expIndex0++)
            {
                // Shot noise comes from quadrature subtraction: sqrt(|delta² − floor²|). Abs keeps
                // the square root defined when an exposure's delta noise falls below the floor,
                // yielding the magnitude of the difference instead of NaN. Example: delta 30 and
                // Noise1[0] 10 give sqrt(900 − 100) = sqrt(800) ≈ 28.284. If exposure 0's delta
                // equals its own Noise1, its shot noise is 0.
                znoise[expIndex0] = Sqrt(Abs(wiSensor0DeltaNoise[expIndex0] * wiSensor0DeltaNoise[expIndex0] - znoise2var));
                xnoise[expIndex0] = Sqrt(Abs(wiSensor1DeltaNoise[expIndex0] * wiSensor1DeltaNoise[expIndex0] - xnoise2var));

                // Squaring the root returns |delta² − floor²|, 800 in the example above. This
                // variance is printed in the COLUMN_INDEX_SN column of each data row.
                zvariance[expIndex0] = znoise[expIndex0] * znoise[expIndex0];
                xvariance[expIndex0] = xnoise[expIndex0] * xnoise[expIndex0];

                // K for each exposure is mean signal divided by shot-noise variance: a mean of
                // 1600 with variance 800 gives 2.0. Double division never throws, so a variance of
                // 0 yields Infinity, or NaN when the signal is also 0. If that exposure lies in
                // indices 1–8, the value carries straight into kadc.
                znoise2[expIndex0] = wiSensor0Signal1[expIndex0] / zvariance[expIndex0];
                xnoise2[expIndex0] = wiSensor1Signal1[expIndex0] / xvariance[expIndex0];
            }

            // Averaging window: indices 1 through 8 inclusive, eight exposures. Index 0, the
            // exposure that supplies the noise floor, is not part of it.
            int i2a = 1;
            int i2b = 8;

            // The bound is inclusive (<=), so index 8 is summed.
            for (int index2 = i2a; index2 <= i2b; index2++)
            {
                zaveragekadc += znoise2[index2];
                xaveragekadc += xnoise2[index2];
            }

            // Divides by i2b − i2a + 1 = 8. Example: K values 1.9, 2.0, 2.1, 2.0, 2.0, 1.95, 2.05
            // and 2.0 sum to 16.0, giving kadc 2.0.
            zaveragekadc = zaveragekadc / (i2b - i2a + 1);
            xaveragekadc = xaveragekadc / (i2b - i2a + 1);

            // Only these two properties get 4-decimal rounding (Math.Round, which rounds exact
            // midpoints to even). The CSV uses the full value with "0.00000" formatting, so
            // 2.123456 appears here as 2.1235 and in the report as 2.12346.
            S0Kadc = Round(zaveragekadc, 4);
            S1Kadc = Round(xaveragekadc, 4);

            // Find the max noise value and the signal associated with it to calculate the fullwell charge 
            // and establish the dynamic range.
            double mDiff = 0;
            // mMax/xMax track the largest shot noise seen so far, and mDiff/xDiff hold the Signal1
            // mean at that exposure. Both start at 0, so if every shot noise from index 1 on is 0
            // the signal stays 0 and full well comes out as 0, which then fails its check.
            double mMax = 0;
            double xDiff = 0;
            double xMax = 0;

            // The scan starts at index 1, leaving out the floor exposure. Because the comparison
            // is strict, the earliest exposure wins when two share the same peak noise.
            for (int index = 1; index < znoise.Length; index++)
            {
                if (mMax < Abs(znoise[index]))
                {
                    mMax = Abs(znoise[index]);
                    mDiff = wiSensor0Signal1[index];
                }

                if (xMax < Abs(xnoise[index]))
                {
                    xMax = Abs(xnoise[index]);
                    xDiff = wiSensor1Signal1[index];
                }
            }

            // Full-well charge is the mean signal in DN at peak shot noise multiplied by kadc in
            // e-/DN. Example: 40000 DN × 2.0 = 80000 e-, which passes the 70000 e- check later on.
            double zWell = mDiff * zaveragekadc;
            double xWell = xDiff * xaveragekadc;

            // Create the CSV Files
            CSVLibrary.CSVClass csvFileReadNoiseShot;
            // OpenCSVFileGains fills in this name through ref, and UpdateCSV uses it at the end to
            // write the file.
            string csvNameReadNoiseShot = string.Empty;
            // The row counter starts at 0 and is replaced by the return value of every AddRow, so
            // each PutData targets the most recently added row.
            int csvRowIndexReadNoiseShot = 0;

            // When this returns null the whole report is skipped, but the statistics hand-off at
            // the end still runs with the values computed above.
            csvFileReadNoiseShot = OpenCSVFileGains(totalDirectoryName,serialNumber, "-wholeImageStats", ref csvNameReadNoiseShot);

            // Everything from here to UpdateCSV builds rows in the in-memory CSV object, and the
            // file is written only once the last row is in place.
            if (csvFileReadNoiseShot != null)
            {
                // Eleven columns are created in a fixed order, and their indices go into shared
                // class fields that every later PutData relies on; any earlier values of those
                // fields are overwritten. The same eleven columns are reused with different
                // meanings in each block: header, register, sigma, validation and data rows.
                COLUMN_INDEX_INDEX = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_EXPOSE = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_MEAN_1 = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_NOISE_1 = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_MEAN_2 = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_NOISE_2 = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_DELTA_NOISE = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_SHOT_NOISE = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_SN = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_K = csvFileReadNoiseShot.AddColumn();
                COLUMN_INDEX_LAST_SIGMA = csvFileReadNoiseShot.AddColumn();

                // The serial number goes into the row at index 0 before any AddRow call, so it is
                // the first line of the report.
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, $"Serial Number = {serialNumber}");

                // The software version, ADC settings, temperatures and register checks are written
                // only for GEN2 cameras. Other cameras go straight from the serial number to the
                // region and sigma blocks.
                if (fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                {
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                    // HDL_Version_Raw has its first two characters removed before "v" is prefixed.
                    // A string shorter than two characters makes Substring throw
                    // ArgumentOutOfRangeException.
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, $"Software Version = v{HDL_Version_Raw.Substring(2)}");

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                    // Column headings for the two ADC rows below: gain under COLUMN_INDEX_EXPOSE,
                    // offset under MEAN_1, raw temperature under NOISE_2 and converted temperature
                    // under DELTA_NOISE.
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, COLUMN_HEADER_GAIN);
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "Offset");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "Value");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "   °C");

                    // Print the ADC Gain and Offset
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                    // ADC 1 row: gain, offset, a label in MEAN_2, the raw sensor 0 temperature and
                    // the converted temperature.
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "ADC 1:");

                    // For an FTM device type or a GEN2 camera, the gain text comes from
                    // GetGainString with ADC1_Gain and GainList. Otherwise it is the Name of the
                    // low-gain table entry at LowGainIndex.
                    if (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                        fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, GetGainString(ADC1_Gain, GainList));
                    }
                    else
                    {
                        // new methodology
                        string gainStr = fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.LowGainTable, fliProCameraManager.ActiveCamera.LowGainIndex).Name;
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, gainStr);
                    }

                    // The offset is always turned into text by GetGainString with OffsetList,
                    // whatever the device type.
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, GetGainString(ADC1_Offset, OffsetList));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "S0_TEMP:");

                    if (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                        fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                    {
                        // The same device test picks the temperature source: the stored raw sensor
                        // 0 string, or the camera's Temperature formatted to one decimal.
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, S0_Temperature_Raw);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, fliProCameraManager.ActiveCamera.Temperature.ToString("0.0"));
                    }

                    // These locals receive GetTemperatures' ref outputs and start at 0, so they
                    // are defined even when the call below is skipped.
                    Double SensorCelsius0 = 0;
                    Double SensorFahrenheit0 = 0;
                    Double SensorCelsius1 = 0;

                    // This check reads DisplayCamera rather than ActiveCamera. For an IMX183 it
                    // formats the first Celsius reading as, for example, "23.4C" and stores the
                    // same string in both converted-temperature fields, so both ADC rows show
                    // sensor 0's reading. For other devices the previously stored converted
                    // strings are written unchanged.
                    if (fliProCameraManager.DisplayCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_IMX183.GetHashCode())
                    {
                        fliProCameraManager.DisplayCamera.GetTemperatures(ref SensorCelsius0, ref SensorFahrenheit0, ref SensorCelsius1);
                        S0_Temperature_Converted = SensorCelsius0.ToString("0.0") + "C";
                        S1_Temperature_Converted = S0_Temperature_Converted;
                    }

                    // Writes sensor 0's converted temperature, which was either just refreshed
                    // above or left as previously stored.
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, S0_Temperature_Converted);

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                    // The ADC 2 row mirrors ADC 1, using ADC2_Gain/ADC2_Offset, the high-gain
                    // table entry at HighGainIndex and the sensor 1 temperature strings.
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "ADC 2:");

                    if (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                        fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, GetGainString(ADC2_Gain, GainList));
                    }
                    else
                    {
                        // On the table path, sensor 1's gain name comes from HighGainTable where
                        // ADC 1 used LowGainTable.
                        string gainStr = fliProCameraManager.ActiveCamera.GetGainValueFromIndex(fliProCameraManager.ActiveCamera.HighGainTable, fliProCameraManager.ActiveCamera.HighGainIndex).Name;
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, gainStr);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, GetGainString(ADC2_Offset, OffsetList));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "S1_TEMP:");

                    if (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                        fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, S1_Temperature_Raw);
                    }
                    else
                    {
                        // On the non-FTM, non-GEN2 path both ADC rows show the same camera
                        // Temperature value.
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, fliProCameraManager.ActiveCamera.Temperature.ToString("0.0"));
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, S1_Temperature_Converted);

                    // A blank row separates the ADC settings from the register block.
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // Record the ADC registers and flag those that are not nominal
                    if (
                        fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                         fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                    {
                        // Two rows are written: register addresses as labels, then the raw hex
                        // strings in the same columns directly below, so each value sits under its
                        // own address.
                        csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Adc Reg:");
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, "0x40");
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "0x41");
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "0x42");
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "0x43");
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "0x44");
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "0x45");
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0x46");
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "0x47");

                        csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, Adc_0x40_Raw);
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, Adc_0x41_Raw);
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, Adc_0x42_Raw);
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, Adc_0x43_Raw);
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, Adc_0x44_Raw);
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, Adc_0x45_Raw);
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, Adc_0x46_Raw);
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, Adc_0x47_Raw);

                        // Parsing and range checks sit inside try so that a malformed register
                        // string cannot stop the report. On any exception the remaining checks and
                        // flags for this block are skipped and writing resumes after it.
                        try
                        {
                            // Each tolerance is a percentage of the register's nominal value,
                            // rounded to a whole count. Example: 129 × 10 / 100 = 12.9 rounds to
                            // 13, so with a validation value of 10, registers 0x44, 0x46 and 0x47
                            // must lie between 116 and 142 inclusive. Exact midpoints round to
                            // even, so 12.5 becomes 12. 0x40 and 0x42 get no tolerance.
                            Int32 i0x41MinVal = (Int32)Round(ADC_REGISTER_0x41_NOMINAL_VALUE * ADCRegsValidationValue / 100.0, 0);
                            Int32 i0x43MinVal = (Int32)Round(ADC_REGISTER_0x43_NOMINAL_VALUE * ADCRegsValidationValue / 100.0, 0);
                            Int32 i0x44MinVal = (Int32)Round(129 * ADCRegsValidationValue / 100.0, 0);
                            Int32 i0x45MinVal = (Int32)Round(ADC_REGISTER_0x45_NOMINAL_VALUE * ADCRegsValidationValue / 100.0, 0);
                            Int32 i0x46MinVal = (Int32)Round(129 * ADCRegsValidationValue / 100.0, 0);
                            Int32 i0x47MinVal = (Int32)Round(129 * ADCRegsValidationValue / 100.0, 0);

                            // Convert.ToUInt16(s, 16) parses each raw string as hexadecimal. This
                            // combined test only decides whether a flag row is added at all. 0x40
                            // must equal its nominal exactly, 0x42 must be 0, and the rest must
                            // fall within nominal ± tolerance inclusive. A string that is not hex,
                            // or exceeds 16 bits, throws into the catch.
                            if (Convert.ToUInt16(Adc_0x40_Raw, 16) != ADC_REGISTER_0x40_NOMINAL_VALUE ||
                                Convert.ToUInt16(Adc_0x41_Raw, 16) < (ADC_REGISTER_0x41_NOMINAL_VALUE - i0x41MinVal) ||
                                Convert.ToUInt16(Adc_0x41_Raw, 16) > (ADC_REGISTER_0x41_NOMINAL_VALUE + i0x41MinVal) ||
                                Convert.ToUInt16(Adc_0x42_Raw, 16) != 0 ||
                                Convert.ToUInt16(Adc_0x43_Raw, 16) < (ADC_REGISTER_0x43_NOMINAL_VALUE - i0x43MinVal) ||
                                Convert.ToUInt16(Adc_0x43_Raw, 16) > (ADC_REGISTER_0x43_NOMINAL_VALUE + i0x43MinVal) ||
                                Convert.ToUInt16(Adc_0x44_Raw, 16) < (129 - i0x44MinVal) || Convert.ToUInt16(Adc_0x44_Raw, 16) > (129 + i0x44MinVal) ||
                                Convert.ToUInt16(Adc_0x45_Raw, 16) < (ADC_REGISTER_0x45_NOMINAL_VALUE - i0x45MinVal) ||
                                Convert.ToUInt16(Adc_0x45_Raw, 16) > (ADC_REGISTER_0x45_NOMINAL_VALUE + i0x45MinVal) ||
                                Convert.ToUInt16(Adc_0x46_Raw, 16) < (129 - i0x46MinVal) || Convert.ToUInt16(Adc_0x46_Raw, 16) > (129 + i0x46MinVal) ||
                                Convert.ToUInt16(Adc_0x47_Raw, 16) < (129 - i0x47MinVal) || Convert.ToUInt16(Adc_0x47_Raw, 16) > (129 + i0x47MinVal)
                                )
                            {
                                // The flag row sits under the value row and puts "ERROR" in the
                                // column of each out-of-range register. In-range cells are left
                                // blank, except 0x42, whose cell shows "0" when it passes.
                                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                                // Each register is re-parsed and re-tested on its own here, so one
                                // failing register does not mark the others.
                                if (Convert.ToUInt16(Adc_0x40_Raw, 16) != ADC_REGISTER_0x40_NOMINAL_VALUE)
                                {
                                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, "ERROR");
                                }

                                if (Convert.ToUInt16(Adc_0x41_Raw, 16) < (ADC_REGISTER_0x41_NOMINAL_VALUE - i0x41MinVal) ||
                                    Convert.ToUInt16(Adc_0x41_Raw, 16) > (ADC_REGISTER_0x41_NOMINAL_VALUE + i0x41MinVal))
                                {
                                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "ERROR");
                                }

                                // 0x42 is the only register with an explicit pass marker, because
                                // of the else branch below.
                                if (Convert.ToUInt16(Adc_0x42_Raw, 16) != 0)
                                {
                                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "ERROR");
                                }
                                else
                                {
                                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "0");
                                }

                                if (Convert.ToUInt16(Adc_0x43_Raw, 16) < (ADC_REGISTER_0x43_NOMINAL_VALUE - i0x43MinVal)
                                    || Convert.ToUInt16(Adc_0x43_Raw, 16) > (ADC_REGISTER_0x43_NOMINAL_VALUE + i0x43MinVal))
                                {
                                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "ERROR");
                                }

                                if (Convert.ToUInt16(Adc_0x44_Raw, 16) < (129 - i0x44MinVal)
                                    || Convert.ToUInt16(Adc_0x44_Raw, 16) > (129 + i0x44MinVal))
                                {
                                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "ERROR");
                                }

                                if (Convert.ToUInt16(Adc_0x45_Raw, 16) < (ADC_REGISTER_0x45_NOMINAL_VALUE - i0x45MinVal) ||
                                    Convert.ToUInt16(Adc_0x45_Raw, 16) > (ADC_REGISTER_0x45_NOMINAL_VALUE + i0x45MinVal))
                                {
                                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "ERROR");
                                }

                                if (Convert.ToUInt16(Adc_0x46_Raw, 16) < (129 - i0x46MinVal) || Convert.ToUInt16(Adc_0x46_Raw, 16) > (129 + i0x46MinVal))
                                {
                                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "ERROR");
                                }

                                if (Convert.ToUInt16(Adc_0x47_Raw, 16) < (129 - i0x47MinVal) || Convert.ToUInt16(Adc_0x47_Raw, 16) > (129 + i0x47MinVal))
                                {
                                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "ERROR");
                                }
                            }
                        }
                        catch
                        {
                            // do nothing except prevent a crash
                        }
                    }
                }

                // The region line is written only when region files are in use and exactly one
                // region is loaded. It shows the upper-left X and Y, then the inclusive width and
                // height as LR − UL + 1. Example: UL (10, 20) and LR (109, 219) give "Region Used:
                // [10: 20][100: 200]".
                if (UseRegionFile && FileRegions != null && FileRegions.Count == 1)
                {
                    // The first AddRow leaves a blank spacer, and the region text goes in the
                    // second.
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Region Used: [" + FileRegions[0].UL.X + ": " + FileRegions[0].UL.Y + "][" + (FileRegions[0].LR.X - FileRegions[0].UL.X + 1) + ": " + (FileRegions[0].LR.Y - FileRegions[0].UL.Y + 1) + "]");
                }

                // From here on the rows are written for every camera type. The double AddRow again
                // leaves one blank row before the sigma title.
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // The title wording depends on the device: FTM or GEN2 cameras get "Sensor 0 …",
                // others the low-gain wording. MiddleImageExposureIndex is appended to both.
                if (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                        fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Sensor 0 Sigma Values Counts for Image at index = " + MiddleImageExposureIndex);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Low Gain  for Image at index = " + MiddleImageExposureIndex);
                }
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                // Headings for the 11 sigma bins in order: below −5 to below −1 sigma, Median,
                // then above 1 to above 5 sigma. Only one heading row is written, so sensor 1's
                // counts further down sit under these same labels.
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "< -5 sig");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, "< -4 sig");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "< -3 sig");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "< -2 sig");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "< -1 sig");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "Median");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "> 1 sig");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "> 2 sig");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "> 3 sig");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "> 4 sig");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_LAST_SIGMA, "> 5 sig");
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                // sigmaArray[0] to [10] are sensor 0's counts in bin order. Prefixing "" turns
                // each int into text.
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "" + sigmaArray[0]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, "" + sigmaArray[1]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "" + sigmaArray[2]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "" + sigmaArray[3]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "" + sigmaArray[4]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "" + sigmaArray[5]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "" + sigmaArray[6]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "" + sigmaArray[7]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "" + sigmaArray[8]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "" + sigmaArray[9]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_LAST_SIGMA, "" + sigmaArray[10]);

                // A blank row separates the two sensors' sigma counts.
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // Same device test as the sensor 0 title, choosing between "Sensor 1 …" and the
                // high-gain wording.
                if (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                        fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Sensor 1 Sigma Values Counts for Image at index = " + MiddleImageExposureIndex);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "High Gain Sigma Values Counts for Image at index = " + MiddleImageExposureIndex);
                }
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                // sigmaArray[11] to [21] are sensor 1's counts, in the same bin order as the
                // headings above.
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "" + sigmaArray[11]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, "" + sigmaArray[12]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "" + sigmaArray[13]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "" + sigmaArray[14]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "" + sigmaArray[15]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "" + sigmaArray[16]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "" + sigmaArray[17]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "" + sigmaArray[18]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "" + sigmaArray[19]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "" + sigmaArray[20]);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_LAST_SIGMA, "" + sigmaArray[21]);

                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // This is the validation section of the data
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // Titles the validation block for sensor 0, or for the low-gain image on devices
                // that are neither FTM nor GEN2.
                if (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                        fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Data for Sensor 0");
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Data for Low Gain Image");
                }
                // Heading for the validation block: P/F in COLUMN_INDEX_NOISE_2, then Target,
                // Range and Units. Every validation row below writes FAILED_MESSAGE or
                // PASSED_MESSAGE into the P/F column, and its own label and value into
                // COLUMN_INDEX_INDEX.
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "P/F");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "Target");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "Range");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "Units");
                // The kadc row is the first validation row and shows the unrounded mean to five
                // decimals.
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is kadc
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "kadc = " + zaveragekadc.ToString("0.00000"));

                // kadc passes only inside nominal ± validation value, with both ends inclusive.
                // For example, if the nominal were 2.0 and the tolerance 0.2, values from 1.8 to
                // 2.2 would pass.
                if (zaveragekadc < (KADC_NOMINAL_VALUE - KADCValidationValue) || zaveragekadc > (KADC_NOMINAL_VALUE + KADCValidationValue))
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                // Target and Range cells come from the same two values used in the test, so the
                // printed limits always match the check.
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, KADC_NOMINAL_VALUE.ToString("0.00"));
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "+/-" + KADCValidationValue.ToString("0.00"));
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "e-/DN");
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is fullwell
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "fwce = " + zWell.ToString("0.00000"));

                // Full well fails only when strictly below 70000 e-, so exactly 70000 passes. This
                // row leaves Target empty and states the limit in Range.
                if (zWell < 70000)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">70000");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "e-");
                // Next row: read noise in electrons.
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is readnoise
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Read Noise = " + (wiSensor0Noise1[0] * zaveragekadc).ToString("0.00000"));

                // Read noise in electrons is the first exposure's sensor 0 Noise1 in DN times
                // kadc. It fails at 40 or above. Example: 10 DN × 2.0 = 20 e- passes, while 20 DN
                // × 2.0 = 40 e- fails.
                if (wiSensor0Noise1[0] * zaveragekadc >= 40)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "<40");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "e-");
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is darkmaster mean
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Dark Master mean = " + darkMasterMeans[0].ToString("0.000"));

                // The dark master mean passes within 1000 ± MeanValidationValue DN, both ends
                // inclusive. Example: with a validation value of 50, 950 and 1050 pass and
                // 1050.001 fails.
                if (darkMasterMeans[0] < 1000 - MeanValidationValue || darkMasterMeans[0] > 1000 + MeanValidationValue)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                // The target cell is the same fixed 1000 DN used in the comparison.
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, 1000.ToString());
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "+/-" + MeanValidationValue.ToString());
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                // Dark-growth rows appear only when the list is non-null and has at least two
                // entries, and only the first two entries are reported. Element [0] of each entry
                // is sensor 0's mean, checked against the same 1000 ± MeanValidationValue window
                // as the dark master.
                if (darkGrowthList != null && darkGrowthList.Count > 1)
                {
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is dark growth mean
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Dark growth image 0 mean = " + darkGrowthList[0][0].ToString("0.000"));

                    // Dark growth image 0 for sensor 0.
                    if (darkGrowthList[0][0] < 1000 - MeanValidationValue || darkGrowthList[0][0] > 1000 + MeanValidationValue)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, 1000.ToString());
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "+/-" + MeanValidationValue.ToString());
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is dark growth mean
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Dark growth image 1 mean = " + darkGrowthList[1][0].ToString("0.000"));

                    // Dark growth image 1 for sensor 0.
                    if (darkGrowthList[1][0] < 1000 - MeanValidationValue || darkGrowthList[1][0] > 1000 + MeanValidationValue)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, 1000.ToString());
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "+/-" + MeanValidationValue.ToString());
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");
                }

                // Four rolling-average rows follow. The −4, −2, +2 and +4 percent figures are only
                // label text here, and the counts come from the caller. Index 0 of each array is
                // sensor 0. Any count above zero fails.
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is Whole Image Rolling -4
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Rolling Average (150) <" + (-4.0).ToString("0.0") + "% of Mean Count = " + underHighRollingMeanThreshold[0]);

                // A single pixel (or region) counted beyond the band fails the row, and a count of
                // 0 passes.
                if (underHighRollingMeanThreshold[0] > 0)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is Whole Image Rolling -2
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Rolling Average (150) <" + (-2.0).ToString("0.0") + "% of Mean Count = " + underRollingMeanThreshold[0]);

                // The same rule applies to the −2 percent count.
                if (underRollingMeanThreshold[0] > 0)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is Whole Image Rolling 2
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Rolling Average (150) >" + (2.0).ToString("0.0") + "% of Mean Count = " + overRollingMeanThreshold[0]);

                // The same rule applies to the +2 percent count.
                if (overRollingMeanThreshold[0] > 0)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is Whole Image Rolling 4
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Rolling Average (150) >" + (4.0).ToString("0.0") + "% of Mean Count = " + overHighRollingMeanThreshold[0]);

                // The same rule applies to the +4 percent count.
                if (overHighRollingMeanThreshold[0] > 0)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                // Two whole-image rows follow. Both labels show
                // PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD, the "<" row with the same positive figure
                // as the ">" row. As with the rolling rows, any nonzero count fails.
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is Whole Image Rolling 1%
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Whole Image Average >" + PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD.ToString("0.0") + "% of Mean Count = " + overWholeImageMeanThreshold[0]);

                // Whole-image count above the band, sensor 0.
                if (overWholeImageMeanThreshold[0] > 0)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // COLUMN_INDEX_INDEX is Whole Image Rolling -1%
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Whole Image Average <" + PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD.ToString("0.0") + "% of Mean Count = " + underWholeImageMeanThreshold[0]);

                // Whole-image count below the band, sensor 0.
                if (underWholeImageMeanThreshold[0] > 0)
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                }
                else
                {
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                }

                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                // A blank row, then the heading of the per-exposure table.
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                // Sensor 0 data
                csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Index");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, "Expo");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "Mean1");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "Noise1");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "Mean2");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "Noise2");
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "Delta");
                // The last three headings label the derived columns: shot noise, the variance
                // (under the serial-number heading constant) and K.
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, COLUMN_NAME_ANALYSIS_SHOT);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, STATS_SERIAL_NUMBER_HEADER);
                csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "K");

                // Push out the data
                for (int expTimeIndex = 0; expTimeIndex < exposureTimes.Count; expTimeIndex++)
                {
                    // One row per exposure, numbered from 1, with the exposure text from its
                    // DATA_POINT. It holds both means and noises and the delta noise, followed by
                    // the derived shot noise, variance and K, all to five decimals. These derived
                    // cells are the exact values used for kadc and full well.
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "" + (expTimeIndex + 1));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, exposureTimes[expTimeIndex].ExposureTxt);
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "" + wiSensor0Signal1[expTimeIndex].ToString("0.00000"));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "" + wiSensor0Noise1[expTimeIndex].ToString("0.00000"));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "" + wiSensor0Signal2[expTimeIndex].ToString("0.00000"));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "" + wiSensor0Noise2[expTimeIndex].ToString("0.00000"));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "" + wiSensor0DeltaNoise[expTimeIndex].ToString("0.00000"));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "" + znoise[expTimeIndex].ToString("0.00000"));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "" + zvariance[expTimeIndex].ToString("0.00000"));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "" + znoise2[expTimeIndex].ToString("0.00000"));
                }

                // Sensor 1 data
                if (!UseRegionFile ||
                        !(fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                        fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM))
                {
                    // The sensor 1 section is left out only when a region file is in use on an FTM
                    // device. It is written for GEN2 cameras, for other devices, and whenever no
                    // region file is in use.
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // Titles the second validation block "Sensor 1" for FTM or GEN2 cameras, and
                    // "High Gain Image" otherwise.
                    if (fliProCameraManager.ActiveCamera.DeviceType == FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM.GetHashCode()
                        ||
                        fliProCameraManager.ActiveCamera.DeviceType == (int)FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_FTM
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2
                        || fliProCameraManager.ActiveCamera.Type == CameraType.GEN2)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Data for Sensor 1");
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Data for High Gain Image");
                    }
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "P/F");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "Target");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "Range");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "Units");
                    // Sensor 1's validation rows use the same layout, limits and messages as
                    // sensor 0's, reading the x* values and index 1 of every per-sensor input.
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is kadc
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "kadc = " + xaveragekadc.ToString("0.00000"));

                    // Same inclusive nominal ± tolerance window as sensor 0, applied to
                    // xaveragekadc.
                    if (xaveragekadc < (KADC_NOMINAL_VALUE - KADCValidationValue) || xaveragekadc > (KADC_NOMINAL_VALUE + KADCValidationValue))
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, KADC_NOMINAL_VALUE.ToString("0.00"));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "+/-" + KADCValidationValue.ToString("0.00"));
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "e-/DN");
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is fullwell
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "fwce = " + xWell.ToString("0.00000"));

                    // Sensor 1 full well, from xDiff × xaveragekadc, with the same 70000 e- floor.
                    if (xWell < 70000)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">70000");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "e-");
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is readnoise
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Read Noise = " + (wiSensor1Noise1[0] * xaveragekadc).ToString("0.00000"));

                    // Sensor 1 read noise: wiSensor1Noise1[0] × xaveragekadc, failing at 40 e- or
                    // above.
                    if (wiSensor1Noise1[0] * xaveragekadc >= 40)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "<40");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "e-");
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is darkmaster mean
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Dark Master mean = " + darkMasterMeans[1].ToString("0.000"));

                    // darkMasterMeans[1] is sensor 1's dark master mean, so that array needs at
                    // least two entries.
                    if (darkMasterMeans[1] < 1000 - MeanValidationValue || darkMasterMeans[1] > 1000 + MeanValidationValue)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, 1000.ToString());
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "+/-" + MeanValidationValue.ToString());
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                    // Element [1] of each of the first two dark-growth entries is sensor 1's mean.
                    if (darkGrowthList != null && darkGrowthList.Count > 1)
                    {
                        csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                        // COLUMN_INDEX_INDEX is dark growth mean
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Dark growth image 0 mean = " + darkGrowthList[0][1].ToString("0.000"));

                        // Dark growth image 0 for sensor 1.
                        if (darkGrowthList[0][1] < 1000 - MeanValidationValue || darkGrowthList[0][1] > 1000 + MeanValidationValue)
                        {
                            csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                        }
                        else
                        {
                            csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                        }

                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, 1000.ToString());
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "+/-" + MeanValidationValue.ToString());
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                        csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                        // COLUMN_INDEX_INDEX is dark growth mean
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Dark growth image 1 mean = " + darkGrowthList[1][1].ToString("0.000"));

                        // Dark growth image 1 for sensor 1.
                        if (darkGrowthList[1][1] < 1000 - MeanValidationValue || darkGrowthList[1][1] > 1000 + MeanValidationValue)
                        {
                            csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                        }
                        else
                        {
                            csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                        }

                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, 1000.ToString());
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "+/-" + MeanValidationValue.ToString());
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");
                    }

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is Whole Image Rolling -4
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Rolling Average (150) <" + (-4.0).ToString("0.0") + "% of Mean Count = " + underHighRollingMeanThreshold[1]);

                    // Index 1 of each threshold array is sensor 1's count, so every one of these
                    // arrays needs at least two entries. Any nonzero count fails.
                    if (underHighRollingMeanThreshold[1] > 0)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is Whole Image Rolling -2
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Rolling Average (150) <" + (-2.0).ToString("0.0") + "% of Mean Count = " + underRollingMeanThreshold[1]);

                    // Sensor 1, −2 percent rolling count.
                    if (underRollingMeanThreshold[1] > 0)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is Whole Image Rolling 2
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Rolling Average (150) >" + (2.0).ToString("0.0") + "% of Mean Count = " + overRollingMeanThreshold[1]);

                    // Sensor 1, +2 percent rolling count.
                    if (overRollingMeanThreshold[1] > 0)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is Whole Image Rolling 4
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Rolling Average (150) >" + (4.0).ToString("0.0") + "% of Mean Count = " + overHighRollingMeanThreshold[1]);

                    // Sensor 1, +4 percent rolling count.
                    if (overHighRollingMeanThreshold[1] > 0)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is Whole Image Rolling 1%
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Whole Image Average >" + PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD.ToString("0.0") + "% of Mean Count = " + overWholeImageMeanThreshold[1]);

                    // Sensor 1, whole-image count above the band.
                    if (overWholeImageMeanThreshold[1] > 0)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // COLUMN_INDEX_INDEX is Whole Image Rolling -1%
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Whole Image Average <" + PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD.ToString("0.0") + "% of Mean Count = " + underWholeImageMeanThreshold[1]);

                    // Sensor 1, whole-image count below the band.
                    if (underWholeImageMeanThreshold[1] > 0)
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, FAILED_MESSAGE);
                    }
                    else
                    {
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, PASSED_MESSAGE);
                    }

                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, ">0");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "DN");

                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();

                    // Sensor 1 data
                    csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                    // The sensor 1 table heading repeats sensor 0's, so both tables can be read
                    // with the same column meanings.
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "Index");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, "Expo");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "Mean1");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "Noise1");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "Mean2");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "Noise2");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "Delta");
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, COLUMN_NAME_ANALYSIS_SHOT);
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, STATS_SERIAL_NUMBER_HEADER);
                    csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "K");

                    // Push out the data
                    for (int expTimeIndex = 0; expTimeIndex < exposureTimes.Count; expTimeIndex++)
                    {
                        // One row per exposure for sensor 1, filled from wiSensor1* and the x*
                        // derived arrays in the same column order as sensor 0.
                        csvRowIndexReadNoiseShot = csvFileReadNoiseShot.AddRow();
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_INDEX, "" + (expTimeIndex + 1));
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_EXPOSE, exposureTimes[expTimeIndex].ExposureTxt);
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_1, "" + wiSensor1Signal1[expTimeIndex].ToString("0.00000"));
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_1, "" + wiSensor1Noise1[expTimeIndex].ToString("0.00000"));
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_MEAN_2, "" + wiSensor1Signal2[expTimeIndex].ToString("0.00000"));
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_NOISE_2, "" + wiSensor1Noise2[expTimeIndex].ToString("0.00000"));
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_DELTA_NOISE, "" + wiSensor1DeltaNoise[expTimeIndex].ToString("0.00000"));
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SHOT_NOISE, "" + xnoise[expTimeIndex].ToString("0.00000"));
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_SN, "" + xvariance[expTimeIndex].ToString("0.00000"));
                        csvFileReadNoiseShot.PutData(csvRowIndexReadNoiseShot, COLUMN_INDEX_K, "" + xnoise2[expTimeIndex].ToString("0.00000"));
                    }
                }

                // Writes all accumulated rows to the name returned by OpenCSVFileGains. This is
                // reached only when the file was opened.
                csvFileReadNoiseShot.UpdateCSV(csvNameReadNoiseShot);
            }

            // Runs whether or not the CSV was produced, so the statistics never depend on the
            // report.
            if (FinalRun)
            {
                // Passes read noise in electrons computed the same way as the report, the
                // unrounded kadc values, both dark master means, the sigma counts and the six
                // threshold arrays.
                ProcessStatistics(serialNumber, wiSensor0Noise1[0] * zaveragekadc, wiSensor1Noise1[0] * xaveragekadc,
                    zaveragekadc, xaveragekadc, darkMasterMeans[0], darkMasterMeans[1], sigmaArray,
                    overRollingMeanThreshold, underRollingMeanThreshold, overHighRollingMeanThreshold,
                    underHighRollingMeanThreshold, overWholeImageMeanThreshold, underWholeImageMeanThreshold);
            }
            else
            {
                // When FinalRun is false, the same values are stored in the FR_* fields for a
                // later step. The arrays are stored as references, so later changes made through
                // the caller's arrays show through these fields.
                FR_SerialNumber = serialNumber;
                FR_ReadNoise0 = wiSensor0Noise1[0] * zaveragekadc;
                FR_ReadNoise1 = wiSensor1Noise1[0] * xaveragekadc;
                FR_Kadc0 = zaveragekadc;
                FR_Kadc1 = xaveragekadc;
                FR_DarkMean0 = darkMasterMeans[0];
                FR_DarkMean1 = darkMasterMeans[1];
                FR_SigmaArray = sigmaArray;
                FR_OverRollingMeanThreshold = overRollingMeanThreshold;
                FR_UnderRollingMeanThreshold = underRollingMeanThreshold;
                FR_OverHighRollingMeanThreshold = overHighRollingMeanThreshold;
                FR_UnderHighRollingMeanThreshold = underHighRollingMeanThreshold;
                FR_OverWholeImageMeanThreshold = overWholeImageMeanThreshold;
                FR_UnderWholeImageMeanThreshold = underWholeImageMeanThreshold;
                // Set only after every FR_* field has been assigned, so a reader that checks this
                // flag sees a complete set.
                FinalRunDataValid = true;
            }
        }
    }
}
