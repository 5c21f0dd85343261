/*
 * Builds per-pixel PRNU flattening factors from a calibration CSV and passes them to
 * CorrectImageFiles to correct the image files. The routine runs only when a PRNU file and an
 * image folder are set and no other routine is active. The routineActive flag is set before the
 * work starts and cleared on both normal exits.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : CalteBex.Mvvm.ObservableProperties
    {
        public void CorrectImageFilesFromPRNUFolder()
        {
            if (string.IsNullOrEmpty(PRNUFile))
            {
                MessageBox.Show("Error: A PRNU File is require to Correct Data.", "Missing PRNU File", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            if (string.IsNullOrEmpty(CorrectedImageFilesFolder))
            {
                MessageBox.Show("Error: An Image Folder containing the Target Files to be Corrected is required.", "Missing Image Folder", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            // This guard stops routines from overlapping. The flag must be set before
            // UpdateToolSettings and the CSV read.
            if (routineActive)
            {
                MessageBox.Show("Please wait for the currect Tester Routine to complete.", "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            routineActive = true;

            UpdateToolSettings();

            CSVLibrary.CSVClass CSVprnu = new CSVLibrary.CSVClass();
            
            //Extract the PRNU Calibration Data.  Create List of Correction Factors
            if (!CSVprnu.ReadCSV(PRNUFile, false, false))
            {
                // Clearing the flag here keeps a failed CSV read from blocking later routines.
                routineActive = false;
                return;
            }
            string metaData = CSVprnu.GetData(5, 0);
            int startIndex = metaData.IndexOf(SENSOR_0_MEAN_TEXT) + SENSOR_0_MEAN_TEXT.Length;
            int endIndex = metaData.IndexOf(" ", startIndex);
            double avg0 = Convert.ToDouble(metaData.Substring(startIndex, endIndex - startIndex + 1));
            startIndex = metaData.IndexOf(SENSOR_1_MEAN_TEXT) + SENSOR_1_MEAN_TEXT.Length;
            // The sensor 1 mean runs from its label to the end of the metadata text.
            double avg1 = Convert.ToDouble(metaData.Substring(startIndex));
            // This takes the last column's pixel index as the highest. For example, 2047 gives
            // 2048 slots.
            int size = Convert.ToInt32(CSVprnu.GetData(0, CSVprnu.NumCols - 1)) + 1; // + 1 to account for 0 index
            List<double[]> PRNUFactors = new List<double[]>();
            PRNUFactors.Add(new double[size]);  //x values
            PRNUFactors.Add(new double[size]);  //Counts
            PRNUFactors.Add(new double[size]);  //Correction values
            Array.Clear(PRNUFactors[0], 0, size);
            Array.Clear(PRNUFactors[1], 0, size);
            Array.Clear(PRNUFactors[2], 0, size);
            // Column 0 is skipped. Row 0 holds the pixel index and row 6 the counts, and indices
            // that are missing keep zero.
            for (int i = 1; i < CSVprnu.NumCols; i++)
            {
                int Index = Convert.ToInt32(CSVprnu.GetData(0, i));
                double counts = Convert.ToDouble(CSVprnu.GetData(6, i));
                PRNUFactors[0][Index] = Index;          //Pixel x value
                PRNUFactors[1][Index] = counts;         //PRNU Image pixel value

                // Pixels before START_SENSOR_2_X use the sensor 0 mean. For example, a mean of
                // 1000 over counts of 800 gives 1.25, and zero counts give infinity.
                if (Index < START_SENSOR_2_X)
                {
                    PRNUFactors[2][Index] = avg0 / counts;          //Flattening PRNU Correction Factor 
                }
                else
                {
                    PRNUFactors[2][Index] = avg1 / counts;          //Flattening PRNU Correction Factor 
                }
            }

            CorrectImageFiles(PRNUFactors);

            routineActive = false;
        }
    }
}
