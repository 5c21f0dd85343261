using CSVLibrary;
using DrataNo;
using static DrataNo.FliPro;
using CalteBex.Mvvm;
using System;
using System.Collections.Generic;

namespace SolbeRio.TestViewModel
{
  public partial class TesterRoutinesViewModel : ObservableProperties
  {
    #region Local methods

    // swap an element quickly
    private void SwapArraysIndices(List<double>[] array, int quad, int index1, int index2)
    {
      // Swaps index index1 with index2.
      array[quad].Insert(index1, array[quad][index2]);
      // Inserting at index1 shifts everything after it up by one, so the original element at
      // index2 now sits at index2 + 1; this assumes index1 <= index2. Example: [a,b,c,d] with
      // index1=1, index2=3 becomes [a,d,b,c,d], then removing index 4 gives [a,d,b,c], which is a
      // move rather than a two-way swap.
      array[quad].RemoveAt(index2 + 1);
    }

    /// <summary>
    /// Write the fullwell, flatness and input flux measurement exposures to files for follow-up analysis.
    /// </summary>
    private void WriteFullwellResults(int[] fullwell, int worstsig, List<double>[] sig, List<double> dur, FliRectangle exposureArea, FliRectangle imageArea, TestArea[] rgn, TestArea[] ovs, FliFrame.FliImageType fileType)
    {
      long durationMicroseconds;

      string mode = String.Empty;
      string mytime = " " + TestTemperature.ToString("0.0") + "C,";

      if (fullwell[worstsig] > 0)
      {
        // find the value needed for 2/3 of the full well based on the worst signal data found
        double worstsig2thirds = Math.Pow(PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD, (double)sig[worstsig][fullwell[worstsig]]) * 0.666667;

        double minimum = 1e99;
        int minimumIndex = -1;

        // find the closest datapoint to that value
        for (int x = 1; x < dur.Count; x++)
        {
          // Each signal value goes through the same Math.Pow as the target, so both sides of the
          // comparison are on one scale; index 0 of dur is never considered.
          double value2thirds = Math.Pow(PRNU_WHOLE_IMAGE_MAX_RATIO_THRESHOLD, (double)sig[worstsig][x]);

          if (Math.Abs(value2thirds - worstsig2thirds) < minimum)
          {
            minimum = Math.Abs(value2thirds - worstsig2thirds);
            minimumIndex = x;
          }
        }

        // if we found some data and we have a CSV File path then do the exposures, name them appropriately and leave them for someone else to process.
        if (minimumIndex > 0 && !String.IsNullOrEmpty(CSVFilePath))
        {
          // flatness exposures:

          durationMicroseconds = (long)(1E6 * dur[minimumIndex]);

          fliProCameraManager.ActiveCamera.HBin = 1;
          fliProCameraManager.ActiveCamera.VBin = 1;
          fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;
          // Binning and area are set before the bias exposure, and the later dark and flats reuse
          // them until the bright flats switch to imageArea.
          fliProCameraManager.ActiveCamera.ImageArea = exposureArea;         // use full exposure window for illumination of the array effect.

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          // Zero duration with Frame type gives the bias frame, saved with the " B," tag.
          Exposure(0, false);

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          mode = fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name + " B,";
          string filename = GetValidFilename(CSVFilePath, mode, FILE_EXTENSION_FIT);    // calls out a filename that is easy to sort in explorer as well.
          FliFrame frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
          FITSImageProcessing.SaveFitsFile(filename, frame, fileType);

          fliProCameraManager.ActiveCamera.FrameType = FliFrameType.DARK;

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          // Zero-length dark follows the bias so both share binning and area; saved as " D,".
          Exposure(0, false);

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          mode = fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name + " D,";
          filename = GetValidFilename(CSVFilePath, mode, FILE_EXTENSION_FIT);    // calls out a filename that is easy to sort in explorer as well.
          frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
          FITSImageProcessing.SaveFitsFile(filename, frame, fileType);

          // Both F1 and F2 use this frame type and the 2/3-well duration, so they form a matched
          // pair.
          fliProCameraManager.ActiveCamera.FrameType = FliFrameType.NORMAL;    // NOTE the second light frame will use normal frame type as well.

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          Exposure(durationMicroseconds, false);

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          mode = fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name + " F1,";
          filename = GetValidFilename(CSVFilePath, mode, FILE_EXTENSION_FIT);    // calls out a filename that is easy to sort in explorer as well.
          frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
          FITSImageProcessing.SaveFitsFile(filename, frame, fileType);

          // second light frame:

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          Exposure(durationMicroseconds, false);

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          mode = fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name + " F2,";
          filename = GetValidFilename(CSVFilePath, mode, FILE_EXTENSION_FIT);    // calls out a filename that is easy to sort in explorer as well.
          frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
          FITSImageProcessing.SaveFitsFile(filename, frame, fileType);

          // high input flux exposures:
          //    Take two consecutive exposures near the full well charge level in the video data,
          //    with names containing "flat 1" and "flat 2" respectively.

          durationMicroseconds = (long)(1E6 * dur[fullwell[worstsig] - 2]);       // sometimes it doesn't get to it's max fullwell, so back off a little.

          fliProCameraManager.ActiveCamera.ImageArea = imageArea;

          // high input flux frames:

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          // The two bright flats are taken back to back at the same duration so they can be
          // compared as a pair.
          Exposure(durationMicroseconds, false);

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          mode = "bright flat 1 " + fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name + mytime;
          filename = GetValidFilename(CSVFilePath, mode, FILE_EXTENSION_FIT);    // calls out a filename that is easy to sort in explorer as well.
          frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
          FITSImageProcessing.SaveFitsFile(filename, frame, fileType);

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          Exposure(durationMicroseconds, false);

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          mode = "bright flat 2 " + fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name + mytime;
          filename = GetValidFilename(CSVFilePath, mode, FILE_EXTENSION_FIT);    // calls out a filename that is easy to sort in explorer as well.
          frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
          FITSImageProcessing.SaveFitsFile(filename, frame, fileType);

          // flatness in overscan: take a frame that is bias only, and give it to the software that tests some flat regions.

          fliProCameraManager.ActiveCamera.FrameType = FliFrameType.DARK;
          // Reverts to the full exposure window that the flatness exposures used, after the bright
          // flats ran on imageArea.
          fliProCameraManager.ActiveCamera.ImageArea = exposureArea;    // look at the whole overscan area, but only bias current, not CTE.

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          Exposure(0, false);

          if (fliProCameraManager.ActiveCamera.IsAborted)
            return;

          mode = "bias overscan " + fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name + mytime;
          filename = GetValidFilename(CSVFilePath, mode, FILE_EXTENSION_FIT);    // calls out a filename that is easy to sort in explorer as well.
          frame = fliProCameraManager.ActiveCamera.GetLatestFrame();
          // The same bias-overscan frame is analysed once per quad below; frame must not be
          // re-fetched between the save and the loop.
          FITSImageProcessing.SaveFitsFile(filename, frame, fileType);

          // rgn and ovs are indexed by quad, so they need at least as many entries as fullwell.
          for (int q = 0; q < fullwell.Length; q++)
          {
            mode = "bias overscan flatness quad " + q.ToString() + " " + fliProCameraManager.ActiveCamera.SupportedModes[fliProCameraManager.ActiveCamera.Mode].Name + mytime;
            filename = GetValidFilename(CSVFilePath, mode, FILE_EXTENSION_CSV);    // calls out a filename that is easy to sort in explorer as well.

            if (!AnalyzeFlatness(frame, filename, rgn[q].region, ovs[q].region))    // prints a result to the log for others to post-process.
              break;                                                               // if there was a problem with any quad, stop testing because the file might not have been
                                                                                   // written and the log won't make any sense for test engineers.
          }
        }
      }
    }

    /// <summary>
    /// Subtracts 3 reference arrays from current array and checks for overflows.
    /// </summary>
    private bool SubtractArrays(FliFrame image, double[] HighReferenceArray, double[] LowReferenceArray, double[] MergedReferenceArray)
    {
      int res = 0;
      ushort[] lc = image.GetPixelArray(FliFrame.FliImageType.LowGain);
      ushort[] hc = image.GetPixelArray(FliFrame.FliImageType.HighGain);
      ushort[] mc = image.GetPixelArray(FliFrame.FliImageType.Merged);

      // Only the low-gain length is checked; the high and merged references are assumed to match
      // it too.
      if (lc != null && LowReferenceArray.Length != lc.Length)
      {
        return false;
      }

      for (int i = 0; i < LowReferenceArray.Length; i++)
      {
        // A missing gain plane is skipped and passed through as null to the dummy arrays below.
        if (lc != null)
        {
          // The reference is truncated to int before subtracting, so 100.9 counts as 100; e.g. 120
          // - (int)100.9 = 20.
          res = lc[i] - (int)LowReferenceArray[i];

          if (res > 65535)
          {
            // A ushort minus a non-negative int can't exceed 65535; this bound only matters for a
            // negative reference.
            res = 65535;
          }

          if (res < 0)
          {
            // Pixels darker than the reference clamp to zero instead of wrapping to large ushort
            // values.
            res = 0;
          }

          lc[i] = (ushort)(res);
        }

        if (hc != null)
        {
          res = hc[i] - (int)HighReferenceArray[i];

          if (res > 65535)
          {
            res = 65535;
          }

          if (res < 0)
          {
            res = 0;
          }

          hc[i] = (ushort)(res);
        }

        if (mc != null)
        {
          res = mc[i] - (int)MergedReferenceArray[i];

          if (res > 65535)
          {
            res = 65535;
          }

          if (res < 0)
          {
            res = 0;
          }

          mc[i] = (ushort)(res);
        }
      }

      // The corrected arrays are stored in the dummy pixel slots; whether they were changed in
      // place depends on GetPixelArray.
      image.HighGainDummyPixelArray = hc;
      image.LowGainDummyPixelArray = lc;
      image.MergedDummyPixelArray = mc;

      return true;
    }

    // function used to write data into CSV file.
    private void WriteLogGraphFileData(int numQuads, int q, List<double>[] sig, List<double>[] sdev)
    {
      string filename = String.Empty;
      CSVClass csv = new CSVClass();

      if (!String.IsNullOrEmpty(CSVFilePath))
      {
        filename = GetValidFilename(CSVFilePath, "loggraph", FILE_EXTENSION_CSV);    // calls out a filename that is easy to sort in explorer as well.
        // Opens any existing loggraph file, so each call appends new columns and rows after the
        // earlier ones.
        csv.ReadCSV(filename, false, true); // create it or open it if exists and won't do anything if it doesn't.

        // for each quad, write the data and the sigma to the file:
        int scol = csv.AddColumn();                           // first column for signal data
        int dcol = csv.AddColumn();                           // and an extra column for sigma
        int _new;
        int skip = 0;

        _new = csv.AddRow();
        // The header row holds the point count q; rows 0 to q-1 of every quad's sig and sdev lists
        // are written, so each needs at least q entries.
        csv.PutData(_new, scol, q.ToString());
        csv.PutData(_new, dcol, "Data Points:");

        _new = csv.AddRow();

        // If there is more than one Quad, loop afterwards.
        csv.PutData(_new, scol, "Quad 1");

        // Each extra quad adds three columns: a blank spacer, a header column, and one more, so
        // quad x's signal lands at scol + 3x.
        for (int x = 1; x < numQuads; x++)
        {
          csv.AddColumn();
          int nocol = csv.AddColumn(); // column holding this quad's header.
          csv.AddColumn();
          csv.PutData(_new, nocol, "Quad " + (x + 1).ToString());
        }

        for (int x = 0; x < q; x++)
        {
          _new = csv.AddRow();
          skip = 0;

          for (int y = 0; y < numQuads; y++)
          {
            csv.PutData(_new, scol + skip, sig[y][x].ToString());
            csv.PutData(_new, dcol + skip, sdev[y][x].ToString());
            // Three-column stride matches the three AddColumn calls per quad above, leaving a
            // spacer between quads.
            skip += 3;       // each quad occupies three columns.
          }
        }

        csv.UpdateCSV(filename);
      }
    }
    #endregion

}
}
