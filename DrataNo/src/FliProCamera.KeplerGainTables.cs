/*
 * Builds the gain tables and the low/high gain pairing settings for two sensor variants of the
 * camera, with one method per variant. When initialize is true, each method recreates the
 * observable gain tables and the black-level (DNE) tables, calling
 * RestoreMergeSettingsFromFactoryDefaults first. When it is false, the method reuses the tables
 * the class already holds. Both methods then rebuild GainOffsetPairArray over every low/high DNE
 * index pair. Each cell takes its values from a matching MergeLineOffsetList entry, or else from
 * the class-level GainRatio, temperature and line offset properties, and is mirrored into
 * ManufacturersDefaultGainOffsetPairArray. Each method ends by setting LowGainValue and
 * HighGainValue from its gain tables.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CalteBex.Mvvm;

namespace DrataNo
{
  public partial class FliProCamera : FliPro
  {

    /// <summary>
    /// Fills the 64-step gain tables for the 4040 variant. Pass initialize false only after an
    /// earlier true call. The pair arrays are sized from DNETableLG and DNETableHG, and this method
    /// reads those tables without creating them on that path.
    /// </summary>
    public void SetDefaultGainTablesKepler4040(bool initialize)
    {
      if (initialize)
      {
        // Fresh collections drop every earlier entry. Anything still holding a reference to the
        // old instances keeps the old contents.
        DNETableLG = new ObservableCollection<SensorGain>();
        DNETableHG = new ObservableCollection<SensorGain>();
        LowGainTable = new ObservableCollection<SensorGain>();
        HighGainTable = new ObservableCollection<SensorGain>();

        //Setup gain/offset table
        // restore merge defaults -- if they don't exist, it will write them
        RestoreMergeSettingsFromFactoryDefaults();

        // gain index, actual gain, the set high voltage
        List<SensorGain> tempList = new List<SensorGain>();
        double gainCounter = 0;
        // Even indices step by 0.5 from 1.0, and odd indices step by 0.2 from 0.4. For example, i
        // = 0 gives 1.0, i = 62 gives 1 + 31 * 0.5 = 16.5, i = 1 gives 0.2 + 1 * 0.2 = 0.4, i = 25
        // gives 0.2 + 13 * 0.2 = 2.8, and i = 63 gives 6.6. The two ladders overlap: i = 0 and i =
        // 7 both give 1.0.
        for (int i = 0; i < 64; i++)
        {
          gainCounter = 0;
          if (i % 2 == 0)
            gainCounter = 1 + (double)i / 2.0 * 0.5;
          else
            gainCounter = 0.2 + ((double)i + 1) / 2.0 * 0.2;

          // Rounding to four places removes floating-point residue, since a product like 3 * 0.2
          // evaluates slightly above 0.6 in double arithmetic.
          gainCounter = Math.Round(gainCounter, 4);
          // Index and the last argument both carry i, so each entry keeps its generation index
          // after the sort below reorders the list.
          tempList.Add(new SensorGain(i, gainCounter, i));
        }


        // OrderBy is stable, so equal gains keep their index order: the 1.0 from i = 0 precedes
        // the 1.0 from i = 7. After sorting, list position no longer equals Index. For example,
        // position 0 holds the 0.4 entry, whose Index is 1.
        List<SensorGain> orderedList = tempList.OrderBy(o => o.Gain).ToList();
        for (int i = 0; i < 64; i++)
        {
          // Both gain tables receive the same SensorGain object at each position. A change to an
          // entry's Gain through one table is therefore visible through the other.
          MvvmUtils.Invoke(() =>
          {
            LowGainTable.Add(orderedList[i]);
            HighGainTable.Add(orderedList[i]);
          });

          #region Black levels table

          // Entries whose scaled gain matches none of the cases below take the current active
          // electrons-per-count values. On a first run, these are read before the defaults block
          // further down assigns them.
          double lowGain = ActiveElectronsPerCountLow;
          double highGain = ActiveElectronsPerCountHigh;
          // The gain is multiplied by GAIN_SCALE_FACTOR and truncated to an int, so a case label
          // only matches a table gain that scales and truncates to exactly that number. Any other
          // gain keeps the values set just above.
          switch ((int)(orderedList[i].Gain * GAIN_SCALE_FACTOR))
          {
            case 2800:
              lowGain = 18.6916;
              highGain = 18.6916;
              break; //1
            case 5200:
              lowGain = 10;
              highGain = 10;
              break;//2
            case 6600:
              lowGain = 8;
              highGain = 8;
              break; //3
            case 13500:
              lowGain = 1;
              highGain = 1;
              break;// 4
            case 14000:
              lowGain = 4;
              highGain = 4;
              break;//5
            case 16500:
              lowGain = 0.8194;
              highGain = 0.8194;
              break;//6
          }
          // The black-level tables are indexed by sorted position i, not by the Index of the gain
          // entry at that position, and the pair arrays below are addressed with these position
          // indices. The working and factory tables get separate SensorGain objects, so later
          // overrides of DNETableLG and DNETableHG gains leave the factory copies as built here.
          DNETableLG.Add(new SensorGain(i, lowGain, i));
          DNETableHG.Add(new SensorGain(i, highGain, i));
          DNETableLGFactory.Add(new SensorGain(i, lowGain, i));
          DNETableHGFactory.Add(new SensorGain(i, highGain, i));
          #endregion Black levels table
        }
      }
      // A zero low electrons-per-count value triggers the built-in defaults, which are then saved
      // through SaveMergeSettingsAsFactorDefaults. This check runs whether or not initialize was
      // true.
      if (ActiveElectronsPerCountLow == 0)
      {
        MergeOverride = false;
        CorrectHistogram = true;
        // Index 62 is the even step 1 + 31 * 0.5 = 16.5 and index 25 is the odd step 0.2 + 13 *
        // 0.2 = 2.8, the same indices used below when the camera is not connected. The
        // electrons-per-count defaults set next equal the values in the 16500 and 2800 cases
        // above.
        HighGainIndex = 62;
        LowGainIndex = 25;
        ActiveElectronsPerCountHigh = 0.8194;
        ActiveElectronsPerCountLow = 18.6916;
        Temperature1 = -10;
        Temperature2 = +5;
        Temperature3 = +20;
        LineOffset1 = 1700; // suggested value by modelling
        LineOffset2 = 1750; // suggested value by modelling
        LineOffset3 = 1800; // suggested value by modelling
        GainRatio = 20.1;
        ADUsPerElectron = 1;
        BlackLevelHigh = 15750;
        BlackLevelLow = 15580;

        SaveMergeSettingsAsFactorDefaults();
      }


      // Both arrays are allocated fresh on every call, with one cell per low/high pair. Cells are
      // addressed by DNE Index, which runs from 0 to Count - 1 because the DNE tables were filled
      // with their positions as indices. With 64 entries per table, that is 4096 cells, each
      // filled below.
      GainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
      ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];

      for (int l = 0; l < DNETableLG.Count; l++)
      {
        // A non-negative lookup result means a factory electrons-per-count entry exists for this
        // low index, and it replaces the built-in Gain. A negative result leaves the value from
        // the table build.
        int ii = GetFactoryElectronsPerCountLowIndex(DNETableLG[l].Index);
        if (ii >= 0)
          DNETableLG[l].Gain = FactoryElectronsPerCountLowGainList[ii].ElectronsPerCount;
        for (int h = 0; h < DNETableHG.Count; h++)
        {
          // The high table is patched only on the first outer pass. Each high entry is therefore
          // looked up once, not once per low index.
          if (l == 0)
          {
            int dd = GetFactoryElectronsPerCountHighIndex(DNETableHG[h].Index);
            if (dd >= 0)
            {
              DNETableHG[h].Gain = FactoryElectronsPerCountHighGainList[dd].ElectronsPerCount;
            }
          }
          // A stored merge entry must match both the high and the low index. FindIndex scans the
          // whole list for each of the pair cells and returns the first match, or -1 if there is
          // none.
          int mergeIndex = MergeLineOffsetList.FindIndex(p => p.HighGainIndex == DNETableHG[h].Index && p.LowGainIndex == DNETableLG[l].Index);
          // With no stored entry, the pair takes the class-level GainRatio, temperatures and line
          // offsets, which the defaults block above may have just set.
          if (mergeIndex < 0)
          {
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].gainRatio = GainRatio;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature1 = Temperature1;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset1 = LineOffset1;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature2 = Temperature2;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset2 = LineOffset2;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature3 = Temperature3;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3 = LineOffset3;
          }
          else
          {
            // A stored entry supplies its own gain ratio and all three temperature and line offset
            // points for this pair.
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].gainRatio = MergeLineOffsetList[mergeIndex].GainRatio;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature1 = MergeLineOffsetList[mergeIndex].Temperature1;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset1 = MergeLineOffsetList[mergeIndex].LineOffset1;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature2 = MergeLineOffsetList[mergeIndex].Temperature2;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset2 = MergeLineOffsetList[mergeIndex].LineOffset2;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature3 = MergeLineOffsetList[mergeIndex].Temperature3;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3 = MergeLineOffsetList[mergeIndex].LineOffset3;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3 = MergeLineOffsetList[mergeIndex].LineOffset3;
          }
          // stdDev is cleared on every rebuild, regardless of where the other values came from.
          GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].stdDev = 0;
          // The manufacturer-default array receives a field-by-field copy of the finished cell.
          // Later edits to GainOffsetPairArray cells do not show up in it.
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].gainRatio = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].gainRatio;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature1 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature1;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset1 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset1;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature2 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature2;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset2 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset2;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature3 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature3;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].stdDev = 0;
        }
      }


      // When connected, the indices set by the defaults block or by stored settings are used.
      // Otherwise the fixed 25 and 62 apply, which are the defaults block's indices for the gains
      // 2.8 and 16.5.
      LowGainValue = GetGainValueFromIndex(LowGainTable, IsConnected ? LowGainIndex : 25);
      HighGainValue = GetGainValueFromIndex(HighGainTable, IsConnected ? HighGainIndex : 62);
    }

    /// <summary>
    /// Fills the 58-step gain tables for the 6060 variant. Unlike the 4040 method, this one has no
    /// defaults block keyed on the active electrons-per-count. It also picks the current gain
    /// values from fixed indices regardless of connection state.
    /// </summary>
    public void SetDefaultGainTablesKepler6060(bool initialize)
    {
      if (initialize)
      {
        DNETableLG = new ObservableCollection<SensorGain>();
        DNETableHG = new ObservableCollection<SensorGain>();
        // This variant also recreates the factory black-level tables, so each initialize call
        // starts them empty before the loop below adds one entry per gain.
        DNETableLGFactory = new ObservableCollection<SensorGain>();
        DNETableHGFactory = new ObservableCollection<SensorGain>();
        LowGainTable = new ObservableCollection<SensorGain>();
        HighGainTable = new ObservableCollection<SensorGain>();
        // restore merge defaults
        RestoreMergeSettingsFromFactoryDefaults();

        // The low and high tables get identical values but separate SensorGain objects, so
        // patching an entry in one table does not touch the other. The gains rise monotonically
        // from 400 to 16500, so no sort is needed.
        MvvmUtils.Invoke(() =>
        {
          LowGainTable.Add(new SensorGain(0, 400, 0));
          LowGainTable.Add(new SensorGain(1, 600, 1));
          LowGainTable.Add(new SensorGain(2, 800, 2));
          LowGainTable.Add(new SensorGain(3, 1000, 3));
          LowGainTable.Add(new SensorGain(4, 1200, 4));
          LowGainTable.Add(new SensorGain(5, 1400, 5));
          LowGainTable.Add(new SensorGain(6, 1500, 6));
          LowGainTable.Add(new SensorGain(7, 1600, 7));
          LowGainTable.Add(new SensorGain(8, 1800, 8));
          LowGainTable.Add(new SensorGain(9, 2000, 9));
          LowGainTable.Add(new SensorGain(10, 2200, 10));
          LowGainTable.Add(new SensorGain(11, 2400, 11));
          LowGainTable.Add(new SensorGain(12, 2500, 12));
          LowGainTable.Add(new SensorGain(13, 2600, 13));
          LowGainTable.Add(new SensorGain(14, 2800, 14));
          LowGainTable.Add(new SensorGain(15, 3000, 15));
          LowGainTable.Add(new SensorGain(16, 3200, 16));
          LowGainTable.Add(new SensorGain(17, 3400, 17));
          LowGainTable.Add(new SensorGain(18, 3500, 18));
          LowGainTable.Add(new SensorGain(19, 3600, 19));
          LowGainTable.Add(new SensorGain(20, 3800, 20));
          LowGainTable.Add(new SensorGain(21, 4000, 21));
          LowGainTable.Add(new SensorGain(22, 4200, 22));
          LowGainTable.Add(new SensorGain(23, 4400, 23));
          LowGainTable.Add(new SensorGain(24, 4500, 24));
          LowGainTable.Add(new SensorGain(25, 4600, 25));
          LowGainTable.Add(new SensorGain(26, 4800, 26));
          LowGainTable.Add(new SensorGain(27, 5000, 27));
          LowGainTable.Add(new SensorGain(28, 5200, 28));
          LowGainTable.Add(new SensorGain(29, 5400, 29));
          LowGainTable.Add(new SensorGain(30, 5500, 30));
          LowGainTable.Add(new SensorGain(31, 5600, 31));
          LowGainTable.Add(new SensorGain(32, 5800, 32));
          LowGainTable.Add(new SensorGain(33, 6000, 33));
          LowGainTable.Add(new SensorGain(34, 6200, 34));
          LowGainTable.Add(new SensorGain(35, 6400, 35));
          LowGainTable.Add(new SensorGain(36, 6500, 36));
          LowGainTable.Add(new SensorGain(37, 6600, 37));
          LowGainTable.Add(new SensorGain(FPGA_MIN_VERSION_FOR_EXPOSURE_DELAY_4040, 7000, FPGA_MIN_VERSION_FOR_EXPOSURE_DELAY_4040));
          LowGainTable.Add(new SensorGain(39, 7500, 39));
          LowGainTable.Add(new SensorGain(40, 8000, 40));
          LowGainTable.Add(new SensorGain(41, 8500, 41));
          LowGainTable.Add(new SensorGain(42, 9000, 42));
          LowGainTable.Add(new SensorGain(43, 9500, 43));
          LowGainTable.Add(new SensorGain(44, 10000, 44));
          LowGainTable.Add(new SensorGain(45, 10500, 45));
          LowGainTable.Add(new SensorGain(46, 11000, 46));
          LowGainTable.Add(new SensorGain(47, 11500, 47));
          LowGainTable.Add(new SensorGain(48, 12000, 48));
          LowGainTable.Add(new SensorGain(I2C_DEVICE_ID_FPGA, 12500, I2C_DEVICE_ID_FPGA));
          LowGainTable.Add(new SensorGain(DEFAULT_SHUTTER_OPEN_DELAY, 13000, DEFAULT_SHUTTER_OPEN_DELAY));
          LowGainTable.Add(new SensorGain(51, 13500, 51));
          LowGainTable.Add(new SensorGain(52, 14000, 52));
          LowGainTable.Add(new SensorGain(53, 14500, 53));
          LowGainTable.Add(new SensorGain(54, 15000, 54));
          LowGainTable.Add(new SensorGain(55, 15500, 55));
          LowGainTable.Add(new SensorGain(56, 16000, 56));
          LowGainTable.Add(new SensorGain(57, 16500, 57));

          HighGainTable.Add(new SensorGain(0, 400, 0));
          HighGainTable.Add(new SensorGain(1, 600, 1));
          HighGainTable.Add(new SensorGain(2, 800, 2));
          HighGainTable.Add(new SensorGain(3, 1000, 3));
          HighGainTable.Add(new SensorGain(4, 1200, 4));
          HighGainTable.Add(new SensorGain(5, 1400, 5));
          HighGainTable.Add(new SensorGain(6, 1500, 6));
          HighGainTable.Add(new SensorGain(7, 1600, 7));
          HighGainTable.Add(new SensorGain(8, 1800, 8));
          HighGainTable.Add(new SensorGain(9, 2000, 9));
          HighGainTable.Add(new SensorGain(10, 2200, 10));
          HighGainTable.Add(new SensorGain(11, 2400, 11));
          HighGainTable.Add(new SensorGain(12, 2500, 12));
          HighGainTable.Add(new SensorGain(13, 2600, 13));
          HighGainTable.Add(new SensorGain(14, 2800, 14));
          HighGainTable.Add(new SensorGain(15, 3000, 15));
          HighGainTable.Add(new SensorGain(16, 3200, 16));
          HighGainTable.Add(new SensorGain(17, 3400, 17));
          HighGainTable.Add(new SensorGain(18, 3500, 18));
          HighGainTable.Add(new SensorGain(19, 3600, 19));
          HighGainTable.Add(new SensorGain(20, 3800, 20));
          HighGainTable.Add(new SensorGain(21, 4000, 21));
          HighGainTable.Add(new SensorGain(22, 4200, 22));
          HighGainTable.Add(new SensorGain(23, 4400, 23));
          HighGainTable.Add(new SensorGain(24, 4500, 24));
          HighGainTable.Add(new SensorGain(25, 4600, 25));
          HighGainTable.Add(new SensorGain(26, 4800, 26));
          HighGainTable.Add(new SensorGain(27, 5000, 27));
          HighGainTable.Add(new SensorGain(28, 5200, 28));
          HighGainTable.Add(new SensorGain(29, 5400, 29));
          HighGainTable.Add(new SensorGain(30, 5500, 30));
          HighGainTable.Add(new SensorGain(31, 5600, 31));
          HighGainTable.Add(new SensorGain(32, 5800, 32));
          HighGainTable.Add(new SensorGain(33, 6000, 33));
          HighGainTable.Add(new SensorGain(34, 6200, 34));
          HighGainTable.Add(new SensorGain(35, 6400, 35));
          HighGainTable.Add(new SensorGain(36, 6500, 36));
          HighGainTable.Add(new SensorGain(37, 6600, 37));
          HighGainTable.Add(new SensorGain(FPGA_MIN_VERSION_FOR_EXPOSURE_DELAY_4040, 7000, FPGA_MIN_VERSION_FOR_EXPOSURE_DELAY_4040));
          HighGainTable.Add(new SensorGain(39, 7500, 39));
          HighGainTable.Add(new SensorGain(40, 8000, 40));
          HighGainTable.Add(new SensorGain(41, 8500, 41));
          HighGainTable.Add(new SensorGain(42, 9000, 42));
          HighGainTable.Add(new SensorGain(43, 9500, 43));
          HighGainTable.Add(new SensorGain(44, 10000, 44));
          HighGainTable.Add(new SensorGain(45, 10500, 45));
          HighGainTable.Add(new SensorGain(46, 11000, 46));
          HighGainTable.Add(new SensorGain(47, 11500, 47));
          HighGainTable.Add(new SensorGain(48, 12000, 48));
          HighGainTable.Add(new SensorGain(I2C_DEVICE_ID_FPGA, 12500, I2C_DEVICE_ID_FPGA));
          HighGainTable.Add(new SensorGain(DEFAULT_SHUTTER_OPEN_DELAY, 13000, DEFAULT_SHUTTER_OPEN_DELAY));
          HighGainTable.Add(new SensorGain(51, 13500, 51));
          HighGainTable.Add(new SensorGain(52, 14000, 52));
          HighGainTable.Add(new SensorGain(53, 14500, 53));
          HighGainTable.Add(new SensorGain(54, 15000, 54));
          HighGainTable.Add(new SensorGain(55, 15500, 55));
          HighGainTable.Add(new SensorGain(56, 16000, 56));
          HighGainTable.Add(new SensorGain(57, 16500, 57));
        });

        // One black-level entry is made per low-gain entry, and the high black-level table is
        // filled in the same loop. Both DNE tables end up with LowGainTable.Count entries, so the
        // pair arrays below are square.
        for (int i = 0; i < LowGainTable.Count; i++)
        {
          // Every gain without its own case keeps these values, which are the same as the 6600
          // case.
          double blackLow = 35.714;
          double blackHigh = 2.494;
          double blackInstalledLow = LowGainTable[i].Gain;
          // The gain is truncated to an int and compared directly, with no scale factor as in the
          // 4040 method. The gains 1000, 4000 and 6000 give equal low and high values; for
          // example, 4000 gives 3.226 for both.
          switch ((int)blackInstalledLow)
          {
            case 1000:
              blackLow = 12.5;
              blackHigh = 12.5;
              break;
            case 4000:
              blackLow = 3.226;
              blackHigh = 3.226;
              break;
            case 6000:
              blackLow = 2.174;
              blackHigh = 2.174;
              break;
            case 6600:
              blackLow = 35.714;
              blackHigh = 2.494;
              break;
          }
          // As in the 4040 method, DNE entries are indexed by loop position i. The working and
          // factory copies are distinct objects, so factory overrides applied below change only
          // the working tables.
          DNETableLG.Add(new SensorGain(i, blackLow, i));
          DNETableHG.Add(new SensorGain(i, blackHigh, i));
          DNETableLGFactory.Add(new SensorGain(i, blackLow, i));
          DNETableHGFactory.Add(new SensorGain(i, blackHigh, i));
        }
      }

      GainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
      ManufacturersDefaultGainOffsetPairArray = new GainOffsetPair[DNETableLG.Count, DNETableHG.Count];
      // The gain ratio is reset on every call before the pair loop, so every pair without a stored
      // merge entry gets 14.32. The temperatures and line offsets still come from whatever the
      // class currently holds.
      GainRatio = 14.32;
      // This is the same pair build as in the 4040 method. Factory electrons-per-count overrides
      // are applied first, then a stored merge entry is used if both indices match, else the
      // class-level values. The result is then copied into the manufacturer-default array.
      for (int l = 0; l < DNETableLG.Count; l++)
      {
        int ii = GetFactoryElectronsPerCountLowIndex(DNETableLG[l].Index);
        if (ii >= 0)
          DNETableLG[l].Gain = FactoryElectronsPerCountLowGainList[ii].ElectronsPerCount;
        for (int h = 0; h < DNETableHG.Count; h++)
        {
          if (l == 0)
          {
            int dd = GetFactoryElectronsPerCountHighIndex(DNETableHG[h].Index);
            if (dd >= 0)
            {
              DNETableHG[h].Gain = FactoryElectronsPerCountHighGainList[dd].ElectronsPerCount;
            }
          }
          int mergeIndex = MergeLineOffsetList.FindIndex(p => p.HighGainIndex == DNETableHG[h].Index && p.LowGainIndex == DNETableLG[l].Index);
          if (mergeIndex < 0)
          {
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].gainRatio = GainRatio;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature1 = Temperature1;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset1 = LineOffset1;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature2 = Temperature2;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset2 = LineOffset2;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature3 = Temperature3;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3 = LineOffset3;
          }
          else
          {
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].gainRatio = MergeLineOffsetList[mergeIndex].GainRatio;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature1 = MergeLineOffsetList[mergeIndex].Temperature1;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset1 = MergeLineOffsetList[mergeIndex].LineOffset1;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature2 = MergeLineOffsetList[mergeIndex].Temperature2;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset2 = MergeLineOffsetList[mergeIndex].LineOffset2;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature3 = MergeLineOffsetList[mergeIndex].Temperature3;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3 = MergeLineOffsetList[mergeIndex].LineOffset3;
            GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3 = MergeLineOffsetList[mergeIndex].LineOffset3;
          }
          // Clears stdDev and copies the finished cell into the manufacturer-default array, as in
          // the 4040 method.
          GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].stdDev = 0;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].gainRatio = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].gainRatio;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature1 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature1;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset1 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset1;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature2 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature2;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset2 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset2;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature3 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].temperature3;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3 = GainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].lineOffset3;
          ManufacturersDefaultGainOffsetPairArray[DNETableLG[l].Index, DNETableHG[h].Index].stdDev = 0;
        }
      }


      // Default gain settings: low gain index 0x05, high gain index 0x25

      LowGainValue = GetGainValueFromIndex(LowGainTable, 0x05);
      // Indices 0x05 and 0x25 (37) are the table entries with gains 1400 and 6600. LowGainIndex,
      // HighGainIndex and IsConnected play no part here.
      HighGainValue = GetGainValueFromIndex(HighGainTable, 0x25);
    }
  }
}
