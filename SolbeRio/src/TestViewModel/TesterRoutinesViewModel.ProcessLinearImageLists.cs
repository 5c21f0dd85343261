/*
 * Calibrates a camera's gain ratio and line offset by fitting two straight lines to the first
 * merged-signal series and comparing them. One line covers indices from 2 up to where the first
 * high-signal series crosses the camera's high/low threshold, the other runs from that crossing to
 * the end. The slope gap between the fits adjusts GainRatio, and the gap between their values at a
 * common point adjusts the LineOffset slot picked by the Temperature1/2/3 flags. The best pass so
 * far is kept in the BestFit* properties, and the lock and found flags choose each branch, so
 * results depend on earlier calls. Both methods end with a drift check against CalculatedGainRatio
 * and CalculatedLineOffset; the second uses tunable targets, bounds its low-side loop and treats
 * the GSENSE6060 device type specially.
 */
using System;
using CalteBex.Mvvm;


namespace SolbeRio.TestViewModel
{
    public partial class TesterRoutinesViewModel : ObservableProperties
    {
        /// <summary>
        /// Returns false when the crossing is too close to either end for two fits, and true
        /// otherwise unless the final drift check flags a runaway. straightLineFound is cleared
        /// here and set only when stored best values are written back as final.
        /// </summary>
        private bool ProcessLinearImageLists(double[] times, double[][] highSig, double[][] mergedSig, ref bool straightLineFound)
        {
            bool retVal = false;
            int startIndex = 0;
            straightLineFound = false;

            // Finds the first sample above the threshold. If none exceeds it, startIndex stays 0
            // and the guard below returns false.
            for (int index = 0; index < highSig[0].Length; index++)
            {
                if (highSig[0][index] > fliProCameraManager.ActiveCamera.HighLowThreshold)
                {
                    startIndex = index;
                    break;
                }
            }

            // Needs at least 3 samples before the crossing and 5 from it onward. With 20 samples,
            // a crossing at 16 gives 16 + 5 = 21 > 20 and returns false, while 15 gives 20 and
            // passes.
            if (startIndex < 3 || startIndex + (5) > highSig[0].Length)
            {
                return retVal;
            }

            retVal = true;

            double vara1;
            double vara0;
            double varr2high;

            double varb1;
            double varb0;
            double varr2low;

            vara1 = 0;
            vara0 = 0;
            varr2high = 0;

            varb1 = 0;
            varb0 = 0;
            varr2low = 0;

            // Both fit ranges start at the crossing; the status lines print them as [2-shrinker)
            // and [grower-end).
            int shrinker = startIndex;
            int grower = startIndex;

            int end = mergedSig[0].Length;

            // Lowers the high-side fit's upper index one step per pass and stops only when R²
            // reaches 0.99975.
            while (varr2high < 0.99975)
            {

                // The three ref outputs are read back below as this fit's slope, intercept and R².
                lmsfitR2(times, mergedSig[0], 2, shrinker, ref vara1, ref vara0, ref varr2high);

                if (varr2high < 0.99975)
                {
                    shrinker--;
                }

            }

            // Same for the low side, except that its start index moves up while end stays fixed.
            while (varr2low < 0.99975)
            {
                lmsfitR2(times, mergedSig[0], grower, end, ref varb1, ref varb0, ref varr2low);

                if (varr2low < 0.99975)
                {
                    grower++;
                }
            }

            // Relative slope gap measured against the high-side slope: vara1 = 2.0 and varb1 = 1.9
            // give 0.05, a 5% gap. Its sign sets the direction of the gain ratio step at the end.
            double sloperatio;
            sloperatio = (vara1 - varb1) / vara1;

            // Determine new lineoffset
            double val = fliProCameraManager.ActiveCamera.HighLowThreshold * fliProCameraManager.ActiveCamera.ActiveElectronsPerCountHigh;

            double highline;
            double lowline;
            // Both lines are evaluated at the same point val. For example, val = 1000 with slopes
            // 2 and intercepts 50 (high) and 60 (low) gives highline 2050 and lowline 2060.
            lowline = val * varb1 + varb0;
            highline = val * vara1 + vara0;
            double interceptDiff;
            // The raw gap (10 in that example) drives the offset step at the end, while the branch
            // tests use the relative gap (lowline - highline) / highline, here about 0.49%.
            interceptDiff = (lowline - highline);
            // Any of the three locks selects this branch, which tunes only the offset.
            // InternalLockGainRatio is set further down once the slope search gives up, so later
            // calls land here.
            if (LockGainRatio || InternalLockGainRatio || CalculatedLockGainRatio)
            {

                // percent deviation
                if (Math.Abs((lowline - highline) / highline * 100) <= LineOffsetDiff)
                {

                    // percent deviation
                    if (Math.Abs(sloperatio * 100) <= (GainRatioTargetPercent) || LockGainRatio)
                    {
                        // Within both tolerances (LockGainRatio waives the slope one), the offset
                        // counts as found even if this pass does not beat the stored best.
                        BestFitLineOffsetFound = true;

                        // A pass whose relative gap beats the stored one, with a slope gap no
                        // worse or a user-locked ratio, becomes the new best. The jump then
                        // arrives with straightLineFound false, so the corrections at the end
                        // still run.
                        if (Math.Abs((lowline - highline) / highline) < Math.Abs(BestFitInterceptDiff))
                        {
                            if (Math.Abs(sloperatio) <= Math.Abs(BestFitSlopeDiffPercent) || LockGainRatio)
                            {
                                BestFitGainRatio = fliProCameraManager.ActiveCamera.GainRatio;
                                BestFitSlopeDiffPercent = sloperatio;
                                // Slot choice checks Temperature1Checked first, then
                                // Temperature2Checked, and otherwise uses slot 3; every slot
                                // choice in both methods uses this order.
                                BestFitLineOffset = Temperature1Checked ? cpvm.LineOffset1 : Temperature2Checked ? cpvm.LineOffset2 : cpvm.LineOffset3;
                                BestFitInterceptDiff = (lowline - highline) / highline;
                                // Stored as a fraction but tested as a percent: a fraction of
                                // 0.004 is 0.4% and passes when LineOffsetDiff is 0.5.
                                BestFitLineOffsetFound = Math.Abs(BestFitInterceptDiff * 100) <= LineOffsetDiff;
                                goto SKIP_SLOPE_CHECK;
                            }
                        }

                        // With no improvement, the stored best offset goes to cpvm, to the
                        // camera's per-temperature slot and to its active LineOffset. The current
                        // temperature, rounded to one decimal, is saved alongside, and the search
                        // ends.
                        if (Temperature1Checked)
                        {
                            cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                            cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = (int)BestFitLineOffset;
                            fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                        }

                        else if (Temperature2Checked)
                        {
                            cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                            cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = (int)BestFitLineOffset;
                            fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                        }

                        else
                        {
                            cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                            cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = (int)BestFitLineOffset;
                            fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                        }

                        
                        straightLineFound = true;
                        goto SKIP_SLOPE_CHECK;
                    }
                }

                // This pass is out of tolerance, but an earlier one was within it. The best offset
                // is restored, plus the best ratio unless the user locked it, and the search ends.
                if (BestFitLineOffsetFound)
                {
                    if (Temperature1Checked)
                    {
                        cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else if (Temperature2Checked)
                    {
                        cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else
                    {
                        cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    if (!LockGainRatio)
                    {
                        fliProCameraManager.ActiveCamera.GainRatio = BestFitGainRatio;
                    }
                   

                    straightLineFound = true;
                    goto SKIP_SLOPE_CHECK;
                }

                // Otherwise, an improvement that also meets the slope target is stored, and the
                // end-of-method corrections still run.
                if (Math.Abs((lowline - highline) / highline) < Math.Abs(BestFitInterceptDiff))
                {
                    if (Math.Abs(sloperatio * 100) <= (GainRatioTargetPercent) || LockGainRatio)
                    {
                        BestFitGainRatio = fliProCameraManager.ActiveCamera.GainRatio;
                        BestFitSlopeDiffPercent = sloperatio;
                        BestFitLineOffset = Temperature1Checked ? cpvm.LineOffset1 : Temperature2Checked ? cpvm.LineOffset2 : cpvm.LineOffset3;                        
                        BestFitInterceptDiff = (lowline - highline) / highline;
                        BestFitLineOffsetFound = Math.Abs(BestFitInterceptDiff*100) <= LineOffsetDiff;
                        goto SKIP_SLOPE_CHECK;
                    }
                }

                // As a last test, a raw gap under one unit counts as straight and the stored best
                // is applied. If this fails too, control reaches the label with straightLineFound
                // false.
                if (Math.Abs(interceptDiff)<1)
                {
                    if (Temperature1Checked)
                    {
                        cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else if (Temperature2Checked)
                    {
                        cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else
                    {
                        cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    if (!LockGainRatio)
                    {
                        fliProCameraManager.ActiveCamera.GainRatio = BestFitGainRatio;
                    }
                    

                    straightLineFound = true;
                }
            }

            else if (Math.Abs(sloperatio * 100) <= (GainRatioTargetPercent))
            {
                // With no lock, a slope gap within GainRatioTargetPercent percent marks that a
                // usable ratio was seen; a 5% gap passes when the target is 5.
                BestFitGainRatioFound = true;
                // A pass is stored if its slope gap is strictly smaller, or if both round to the
                // same hundredth of a percent and its relative line gap is smaller. A new 0.01234
                // against a stored 0.0123 both give 1.23%, so the line gap decides.
                if (Math.Abs(sloperatio) < Math.Abs(BestFitSlopeDiffPercent) ||
                    (Math.Abs(Math.Round(sloperatio * 100,2)) <= Math.Abs(Math.Round(BestFitSlopeDiffPercent * 100,2)) && Math.Abs((lowline - highline)/highline) < Math.Abs(BestFitInterceptDiff)))
                {
                    // There is a bug with slope diff percent of 0.0000 != -0.0000
                    BestFitGainRatio = fliProCameraManager.ActiveCamera.GainRatio;
                    BestFitSlopeDiffPercent = sloperatio;
                    BestFitLineOffset = Temperature1Checked ? cpvm.LineOffset1 : Temperature2Checked ? cpvm.LineOffset2 : cpvm.LineOffset3;
                    BestFitInterceptDiff = (lowline - highline) / highline;
                    BestFitLineOffsetFound = Math.Abs(BestFitInterceptDiff*100) <= LineOffsetDiff;
                }
                else
                {
                    // Zeroing sloperatio makes the step at the end leave the restored ratio
                    // unchanged, and cpvm shows it rounded to two decimals. InternalLockGainRatio
                    // then routes later calls into the locked branch.
                    sloperatio = 0;
                    fliProCameraManager.ActiveCamera.GainRatio = BestFitGainRatio;
                    cpvm.GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio,2);

                    InternalLockGainRatio = true;

                    // The offset step becomes half the distance to the best offset: best 120 and
                    // current 100 give 10, which the end of the method adds to the slot when no
                    // straight line is declared.
                    interceptDiff = (BestFitLineOffset - fliProCameraManager.ActiveCamera.LineOffset ) / 2;
                    // BestFitInterceptDiff is a fraction and LineOffsetDiff a percent.
                    if (Math.Abs(BestFitInterceptDiff * 100) <= LineOffsetDiff)
                    {
                        // Only a best offset within tolerance is applied as final; otherwise the
                        // half step above is used.
                        if (Temperature1Checked)
                        {
                            cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                            cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = (int)BestFitLineOffset;
                            fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                        }

                        else if (Temperature2Checked)
                        {
                            cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                            cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = (int)BestFitLineOffset;
                            fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                        }

                        else
                        {
                            cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                            cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = (int)BestFitLineOffset;
                            fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                        }

                        fliProCameraManager.ActiveCamera.GainRatio = BestFitGainRatio;

                        straightLineFound = true;
                    }
                    

                }

               
            }

            else if (BestFitGainRatioFound)
            {
                // The slope gap is now outside the target, but an earlier pass met it. The same
                // fallback runs without the improvement test: best ratio restored, internal lock
                // set, half step toward the best offset.
                sloperatio = 0;
                fliProCameraManager.ActiveCamera.GainRatio = BestFitGainRatio;
                cpvm.GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio,2);

                InternalLockGainRatio = true;
                interceptDiff = (BestFitLineOffset - fliProCameraManager.ActiveCamera.LineOffset) / 2;
                if (Math.Abs(BestFitInterceptDiff * 100) <= LineOffsetDiff)
                {
                    if (Temperature1Checked)
                    {
                        cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else if (Temperature2Checked)
                    {
                        cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else
                    {
                        cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    fliProCameraManager.ActiveCamera.GainRatio = BestFitGainRatio;

                    straightLineFound = true;
                }
            }





        // All branches meet here; each goto only skips the remaining branch tests.
        SKIP_SLOPE_CHECK:

            if (straightLineFound) 
            {
                PostStatus("Straight line found.");
                PostStatus("Final GainRatio: " + fliProCameraManager.ActiveCamera.GainRatio.ToString("0.00") +" Final Offset: "+BestFitLineOffset.ToString()); 
            }
            else
            {
                
                // Diagnostics print each fit's slope, value at val, R² and index range, then both
                // gaps as percentages.
                PostStatus("High s:" + vara1.ToString("0.0000") + " i:" + highline.ToString("0.0") + " r2:" + varr2high.ToString("0.0000") + " ind:[2-" + shrinker.ToString() + ")");
                PostStatus("Low  s:" + varb1.ToString("0.0000") + " i:" + lowline.ToString("0.0") + " r2:" + varr2low.ToString("0.0000") + " ind:[" + grower.ToString() + "-" + end.ToString() + ")");
                PostStatus("sdiff:" + ((vara1 - varb1) / vara1).ToString("0.00%") + " idiff:" + ((lowline - highline) / highline).ToString("0.00%"));

                if (!LockGainRatio)
                {
                    // Scales the ratio by the slope gap: 1.50 with sloperatio 0.02 becomes 1.53.
                    fliProCameraManager.ActiveCamera.GainRatio = fliProCameraManager.ActiveCamera.GainRatio + fliProCameraManager.ActiveCamera.GainRatio * sloperatio;
                    cpvm.GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio, 2);
                }

                if (Temperature1Checked)
                {
                    // The chained assignment adds the rounded interceptDiff to the camera's slot,
                    // then copies the sum to cpvm and the active LineOffset. Math.Round uses
                    // round-half-to-even here, so 2.5 gives 2 and 3.5 gives 4.
                    fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset1 = (fliProCameraManager.ActiveCamera.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 + (int)Math.Round(interceptDiff, 0));
                }
                else if (Temperature2Checked)
                {
                    fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset2 = (fliProCameraManager.ActiveCamera.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 + (int)Math.Round(interceptDiff, 0));
                }
                else
                {
                    fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset3 = (fliProCameraManager.ActiveCamera.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 + (int)Math.Round(interceptDiff, 0));
                }
                
                PostStatus("New GainRatio: " + fliProCameraManager.ActiveCamera.GainRatio.ToString("0.000") + " New Offset:" + fliProCameraManager.ActiveCamera.LineOffset);
          
            }

            // Drift check against the calculated reference. A ratio more than 80% away (reference
            // 10, now 19, gives 0.9), or an offset term above 1, sets runawayCalculation and
            // returns false whatever the search found.
            if (Math.Abs(CalculatedGainRatio - fliProCameraManager.ActiveCamera.GainRatio) / CalculatedGainRatio > 0.8 || Math.Abs(CalculatedLineOffset - fliProCameraManager.ActiveCamera.LineOffset) / CalculatedLineOffset > 1)
            {
                retVal = false;
                runawayCalculation = true;
            }

            return retVal;
        }

        /// <summary>
        /// Same search with tunable targets: R2TargetPercent for the fits and
        /// MINIMUM_GAIN_RATIO_TARGET_PERCENT for the slope test. Its locked branch keeps any
        /// non-worse pass with no tolerance test and ends once a pass fails to improve.
        /// </summary>
        private bool ProcessLinearImageLists2(double[] times, double[][] highSig, double[][] mergedSig, ref bool straightLineFound)
        {
            bool retVal = false;
            int startIndex = 0;
            straightLineFound = false;

            for (int index = 0; index < highSig[0].Length; index++)
            {
                if (highSig[0][index] > fliProCameraManager.ActiveCamera.HighLowThreshold)
                {
                    startIndex = index;
                    break;
                }
            }

            if (startIndex < 3 || startIndex + (5) > highSig[0].Length)
            {
                return retVal;
            }

            retVal = true;

            double vara1;
            double vara0;
            double varr2high;

            double varb1;
            double varb0;
            double varr2low;

            vara1 = 0;
            vara0 = 0;
            varr2high = 0;

            varb1 = 0;
            varb0 = 0;
            varr2low = 0;

            int shrinker = startIndex;
            int grower = startIndex;

            int end = mergedSig[0].Length;

            // R2TargetPercent is compared directly with R², so a value such as 0.99975 gives the
            // same stopping rule as the first method.
            while (varr2high < R2TargetPercent)
            {

                lmsfitR2(times, mergedSig[0], 2, shrinker, ref vara1, ref vara0, ref varr2high);

                if (varr2high < R2TargetPercent)
                {
                    shrinker--;
                }

            }

            // For GSENSE6060 the low-side fit keeps its start and trims end instead. Both loops
            // also stop when the range shrinks to two indices: grower 10 and end 12 fail once, end
            // becomes 11 and the loop exits with the two-point fit's values.
            if (fliProCameraManager.ActiveCamera.DeviceType == DrataNo.FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode())     // Lower signal side has only 6 values. It uses a separate algorithm.
            {
                while (varr2low < R2TargetPercent && grower + 1 < end)
                {
                    lmsfitR2(times, mergedSig[0], grower, end, ref varb1, ref varb0, ref varr2low);

                    if (varr2low < R2TargetPercent)
                    {
                        end--;
                    }
                }
            }
            else
            {                    
                while (varr2low < R2TargetPercent && grower + 1 < end)
                {
                    lmsfitR2(times, mergedSig[0], grower, end, ref varb1, ref varb0, ref varr2low);

                    if (varr2low < R2TargetPercent)
                    {
                        grower++;
                    }
                }
            }
            
    
            double sloperatio;
            // Same relative slope gap and line values as the first method.
            sloperatio = (vara1 - varb1) / vara1;

            // Determine new lineoffset
            double val = fliProCameraManager.ActiveCamera.HighLowThreshold * fliProCameraManager.ActiveCamera.ActiveElectronsPerCountHigh;

            double highline;
            double lowline;
            lowline = val * varb1 + varb0;
            highline = val * vara1 + vara0;
            double interceptDiff;            
            interceptDiff = (lowline - highline);
            // Locked here means no gain step at the end, since that step needs all three locks
            // clear.
            if (LockGainRatio || InternalLockGainRatio || CalculatedLockGainRatio)
            {
                // percent deviation
                if (Math.Abs((lowline - highline) / highline * 100) <= Math.Abs(BestFitInterceptDiff * 100))
                {
                    // A relative gap no larger than the stored one, ties included, replaces the
                    // best and marks the offset found. The offset step at the end is then skipped
                    // while that flag stays set.
                    BestFitLineOffsetFound = true;
                    BestFitGainRatio = fliProCameraManager.ActiveCamera.GainRatio;
                    BestFitSlopeDiffPercent = sloperatio;
                    BestFitLineOffset = Temperature1Checked ? cpvm.LineOffset1 : Temperature2Checked ? cpvm.LineOffset2 : cpvm.LineOffset3;
                    BestFitInterceptDiff = (lowline - highline) / highline;
                }

                else
                {
                    // The first pass that fails to improve releases the internal lock and applies
                    // the stored best offset.
                    InternalLockGainRatio = false;
                    if (Temperature1Checked)
                    {
                        cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else if (Temperature2Checked)
                    {
                        cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else
                    {
                        cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    // Without a user lock, the best ratio is restored and a straight line is
                    // reported only if BestFitLineOffsetFound is clear. With a user lock, the
                    // search always ends here.
                    if (!LockGainRatio)
                    {
                        fliProCameraManager.ActiveCamera.GainRatio = BestFitGainRatio;

                        if (!BestFitLineOffsetFound)
                        {
                            straightLineFound = true;
                        }
                    }
                    else
                    {
                        straightLineFound = true;
                    }
                }
            }

            else if (Math.Abs(sloperatio * 100) <= (MINIMUM_GAIN_RATIO_TARGET_PERCENT)) // Only record the gain offsets that does affect the gain ratio
            {
                // Unlocked and within MINIMUM_GAIN_RATIO_TARGET_PERCENT: marks a usable ratio as
                // seen and keeps the better pass, with the same rounded-percent tie rule as the
                // first method.
                BestFitGainRatioFound = true;
                if (Math.Abs(sloperatio) < Math.Abs(BestFitSlopeDiffPercent) ||
                    (Math.Abs(Math.Round(sloperatio * 100, 2)) <= Math.Abs(Math.Round(BestFitSlopeDiffPercent * 100, 2)) && Math.Abs((lowline - highline) / highline) < Math.Abs(BestFitInterceptDiff)))
                {
                    // There is a bug with slope diff percent where 0.0000 != -0.0000
                    BestFitGainRatio = fliProCameraManager.ActiveCamera.GainRatio;
                    BestFitSlopeDiffPercent = sloperatio;
                    BestFitLineOffset = Temperature1Checked ? cpvm.LineOffset1 : Temperature2Checked ? cpvm.LineOffset2 : cpvm.LineOffset3;
                    BestFitInterceptDiff = (lowline - highline) / highline;
                }
                else  // If this algorithm is not converging soon, set gain ratio to the best fit gain ratio that was found so far, 
                {
                    // The fallback restores the best ratio, locks it internally and clears
                    // BestFitLineOffsetFound so the offset step at the end runs. The half gap is
                    // taken before the slot is set: best 120 and current 100 give 10, leaving the
                    // slot at 130.
                    sloperatio = 0;
                    fliProCameraManager.ActiveCamera.GainRatio = BestFitGainRatio;
                    cpvm.GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio, 2);

                    InternalLockGainRatio = true;

                    BestFitLineOffsetFound = false;


                    interceptDiff = (BestFitLineOffset - fliProCameraManager.ActiveCamera.LineOffset) / 2;

                    if (Temperature1Checked)
                    {
                        cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else if (Temperature2Checked)
                    {
                        cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                    else
                    {
                        cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                        cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = (int)BestFitLineOffset;
                        fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                    }

                }

            }

            else if (BestFitGainRatioFound)
            {
                // The slope gap is now outside the target after an earlier pass met it, so the
                // same fallback runs without the improvement test.
                sloperatio = 0;
                fliProCameraManager.ActiveCamera.GainRatio = BestFitGainRatio;
                cpvm.GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio, 2);

                InternalLockGainRatio = true;
                BestFitLineOffsetFound = false;

                interceptDiff = (BestFitLineOffset - fliProCameraManager.ActiveCamera.LineOffset) / 2;

                if (Temperature1Checked)
                {
                    cpvm.Temperature1 = fliProCameraManager.ActiveCamera.Temperature1 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                    cpvm.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 = (int)BestFitLineOffset;
                    fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                }

                else if (Temperature2Checked)
                {
                    cpvm.Temperature2 = fliProCameraManager.ActiveCamera.Temperature2 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                    cpvm.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 = (int)BestFitLineOffset;
                    fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                }

                else
                {
                    cpvm.Temperature3 = fliProCameraManager.ActiveCamera.Temperature3 = Math.Round(fliProCameraManager.ActiveCamera.Temperature, 1);
                    cpvm.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 = (int)BestFitLineOffset;
                    fliProCameraManager.ActiveCamera.LineOffset = (int)BestFitLineOffset;
                }
            }

            if (straightLineFound)
            {
                PostStatus("Straight line found.");
                PostStatus("Final GainRatio: " + fliProCameraManager.ActiveCamera.GainRatio.ToString("0.00") + " Final Offset: " + BestFitLineOffset.ToString());
            }
            else
            {
                // For GSENSE6060 the printed end is the trimmed one, not the series length.
                PostStatus("High s:" + vara1.ToString("0.0000") + " i:" + highline.ToString("0.0") + " r2:" + varr2high.ToString("0.0000") + " ind:[2-" + shrinker.ToString() + ")");
                PostStatus("Low  s:" + varb1.ToString("0.0000") + " i:" + lowline.ToString("0.0") + " r2:" + varr2low.ToString("0.0000") + " ind:[" + grower.ToString() + "-" + end.ToString() + ")");
                PostStatus("sdiff:" + ((vara1 - varb1) / vara1).ToString("0.00%") + " idiff:" + ((lowline - highline) / highline).ToString("0.00%"));

                // The ratio is corrected by the slope only while no lock is set, the user's
                // lock included.
                if (!LockGainRatio && !InternalLockGainRatio && !CalculatedLockGainRatio)
                {
                    // Same proportional step as the first method: 1.50 with sloperatio 0.02
                    // becomes 1.53.
                    fliProCameraManager.ActiveCamera.GainRatio = fliProCameraManager.ActiveCamera.GainRatio + fliProCameraManager.ActiveCamera.GainRatio * sloperatio;
                    cpvm.GainRatio = Math.Round(fliProCameraManager.ActiveCamera.GainRatio, 2);
                }

                // Only apply LineOffset correction if the best fit offset has not been found yet.  The curve can still be straight with the gain ratio being wrong.
                if (!BestFitLineOffsetFound )
                {
                    if (Temperature1Checked)
                    {
                        // Same chained update as the first method, with round-half-to-even on
                        // interceptDiff.
                        fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset1 = (fliProCameraManager.ActiveCamera.LineOffset1 = fliProCameraManager.ActiveCamera.LineOffset1 + (int)Math.Round(interceptDiff, 0));
                    }
                    else if (Temperature2Checked)
                    {
                        fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset2 = (fliProCameraManager.ActiveCamera.LineOffset2 = fliProCameraManager.ActiveCamera.LineOffset2 + (int)Math.Round(interceptDiff, 0));
                    }
                    else
                    {
                        fliProCameraManager.ActiveCamera.LineOffset = cpvm.LineOffset3 = (fliProCameraManager.ActiveCamera.LineOffset3 = fliProCameraManager.ActiveCamera.LineOffset3 + (int)Math.Round(interceptDiff, 0));
                    }
                }

                PostStatus("New GainRatio: " + fliProCameraManager.ActiveCamera.GainRatio.ToString("0.000") + " New Offset:" + fliProCameraManager.ActiveCamera.LineOffset);
                

            }

            // Same drift check as the first method. On the first call for a GSENSE6060 camera, a
            // drift instead adopts the current ratio and offset as the new reference.
            if (Math.Abs(CalculatedGainRatio - fliProCameraManager.ActiveCamera.GainRatio) / CalculatedGainRatio > 0.8 || Math.Abs(CalculatedLineOffset - fliProCameraManager.ActiveCamera.LineOffset) / CalculatedLineOffset > 1)
            {
                if (   fliProCameraManager.ActiveCamera.DeviceType == DrataNo.FliPro.FPRODEVICETYPE.FPRO_CAM_DEVICE_TYPE_GSENSE6060.GetHashCode()
                    && firstTimeForList2)
                {
                    CalculatedGainRatio = fliProCameraManager.ActiveCamera.GainRatio;
                    CalculatedLineOffset = fliProCameraManager.ActiveCamera.LineOffset;
                }
                else                
                {
                    retVal = false;
                    runawayCalculation = true;
                }
            }

            // Cleared on each call that passes the index guard, so the reference reset above needs
            // this flag set again before it can recur.
            firstTimeForList2 = false;

            return retVal;
        }
    }
}
