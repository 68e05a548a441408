/*
 * Measures how far five holes on a tray appear to move over time by repeatedly centering the
 * camera on each hole and recording its stage position. Start runs the whole test. It first takes
 * a dark reference image. It then loops over the holes, calling Locate to center on each one and,
 * on the first loop only, GetZValue to find its best focus height, until the runtime is used up.
 * Locate and GetZValue read the instrument, the dark image and each hole's previous image from
 * fields that Start sets first, so Start must run before either. Progress goes to the caller
 * through one reused DriftRunProgress object, and results go to the console through WriteToLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.ImageApplications.CenterDetection;
using RENRIVAN.ImageProcessing;
using RENRIVAN.M4HardwareTool.UI;
using RENRIVAN.M4HardwareTool.UI.AutomaticCalibration;

namespace RENRIVAN.M4HardwareTool.Models
{
    /// <summary>
    /// Per-hole state lives in parallel arrays indexed 0 to NumHoles - 1 in the order of
    /// mPositionNames, so all of these arrays must keep the same length and order.
    /// </summary>
    internal class DriftRun
    {
        private const int NumHoles = 5;
        /// <summary>
        /// Lower and upper clamps for the fine focus window in GetZValue; MinZ is also where the
        /// coarse scan ends.
        /// </summary>
        private const double MinZ = 4.75;
        private const double MaxZ = 10;
        /// <summary>
        /// Height used for every hole search in Locate and for the start position in Start.
        /// </summary>
        private const double DefaultZ = 7;
        /// <summary>
        /// Step of the first-loop spiral search, so each step shifts the view by one field length.
        /// </summary>
        private const double CameraFieldLength = 0.567;  //In mm

        private IHardwareM4 mInstrument;
        /// <summary>
        /// Reference image taken without light, passed to every center and focus calculation.
        /// </summary>
        private ImageData mDarkImage;
        /// <summary>
        /// Last image taken at each hole; Locate compares against it on later loops and replaces
        /// its buffer on each successful call.
        /// </summary>
        private ImageData[] mPrevImages = new ImageData[NumHoles];
        //The physical locations of the holes
        private Point[] mStartPoints = new Point[] { new Point(0, 0), new Point(51.85, 30.75), new Point(51.85, -30.75), new Point(-51.85, -30.75), new Point(-51.85, 30.75) };
        /// <summary>
        /// Latest position found for each hole, in the same tray frame as mStartPoints; an X of
        /// -1000 means the last search failed.
        /// </summary>
        private Point[] mPositions = new Point[NumHoles];
        private string[] mPositionNames = new string[] { "center", "top left", "bottom left", "bottom right", "top right" };
        /// <summary>
        /// Best focus height per hole, measured only on the first loop and reused in every later
        /// report.
        /// </summary>
        private double[] mZValues = new double[NumHoles];
        /// <summary>
        /// Whether a hole is still tracked; once it turns false, that hole is skipped for the rest
        /// of the run.
        /// </summary>
        bool[] mFound = new bool[NumHoles];

        public DriftRun()
        {
        }

        //Starting location is with the camera centered on the middle of the tray, so that position needs to have been taught
        public async Task Start(IHardwareM4 instrument, TimeSpan runtime, CancellationToken cancel, IProgress<DriftRunProgress> progress, bool checkZ = true)
        {
            try
            {
                cancel.ThrowIfCancellationRequested();

                // Hole 0 starts as InProgress because it is visited first; the others have no
                // status yet.
                ProgressStep[] steps = new ProgressStep[NumHoles];
                for (int i = 0; i < NumHoles; i++)
                {
                    if (i == 0)
                    {
                        steps[i] = new ProgressStep { ProgressStatus = StepStatus.InProgress };
                    }
                    else
                    {
                        steps[i] = new ProgressStep { ProgressStatus = StepStatus.NoStatus };
                    }
                }
                // This one object is mutated for the whole run, and each Report hands over the
                // same instance.
                var result = new DriftRunProgress { HoleProgress = steps, generalMessage = "Loops completed: 0" };
                progress.Report(result);

                mInstrument = instrument;
                // Auto exposure off and a fixed 5 ms exposure apply to every snapshot in the run,
                // including the dark image.
                mInstrument.Camera.AutoExposure = false;
                mInstrument.Camera.ExposureTimeMs = 5;
                // Stage coordinates are tray coordinates plus StageToBodyPosition; this start
                // point lies 20 mm below the tray center in Y.
                StagePosition startPosition = new StagePosition
                {
                    X = 0 + mInstrument.StageToBodyPosition.Position.X,
                    Y = -20 + mInstrument.StageToBodyPosition.Position.Y,
                    Z = DefaultZ
                };
                await mInstrument.Stage.GotoAsync(startPosition, cancel);

                //Take an image without light to be the dark image
                IntPtr darkImageBuffer = Marshal.AllocHGlobal(mInstrument.Camera.RequiredBufferSizeBytes);
                if (!mInstrument.Camera.TakeSnapshot(darkImageBuffer, false))
                {
                    throw new CameraException("Camera error when taking a dark image");
                }
                // The last argument is a callback that frees the unmanaged buffer, which makes
                // this ImageData the buffer's owner.
                mDarkImage = new ImageData(mInstrument.Camera.ImageWidth,
                                            mInstrument.Camera.ImageHeight,
                                            darkImageBuffer,
                                            mInstrument.Camera.ImageWidth,
                                            mInstrument.Camera.PixelFormat,
                                            () => { Marshal.FreeHGlobal(darkImageBuffer); });

                var driftPoints = new List<Point>[NumHoles];
                for (int i = 0; i < NumHoles; i++)
                {
                    driftPoints[i] = new List<Point>();
                    mFound[i] = true;
                    mPositions[i] = mStartPoints[i];
                    // These buffers hold no picture yet; the first loop calls Locate with
                    // firstTime true, which skips the comparison and swaps in a real image.
                    mPrevImages[i] = new ImageData(mInstrument.Camera.ImageWidth,
                                            mInstrument.Camera.ImageHeight,
                                            Marshal.AllocHGlobal(mInstrument.Camera.RequiredBufferSizeBytes),
                                            mInstrument.Camera.ImageWidth,
                                            mInstrument.Camera.PixelFormat);
                }
                int numLoops = 0;
                WriteToLog("--New run started--");
                DateTime startTime = DateTime.Now;
                string driftString = "";
                // Duration of the latest loop, used by the loop condition to predict whether one
                // more loop fits in the runtime.
                TimeSpan loopTime = TimeSpan.FromMinutes(0);
                // Runs while elapsed time plus the last loop's duration stays under runtime, and
                // always runs at least two loops because of numLoops <= 1. Example: with a 60 min
                // runtime and 25 min loops, after loop one 25 + 25 = 50 is under 60, so it
                // continues; after loop two 50 + 25 = 75 is not under 60, so the run stops.
                do
                {
                    DateTime loopStartTime = DateTime.Now;
                    for (int hole = 0; hole < NumHoles; hole++)
                    {
                        if (mFound[hole])
                        {
                            result.HoleProgress[hole].ProgressStatus = StepStatus.InProgress;
                            progress.Report(result);
                            // Each hole restarts from its last found position, so drift between
                            // visits shows as the change from one entry to the next in
                            // driftPoints.
                            mPositions[hole] = await Locate(mPositions[hole], numLoops == 0, mPrevImages[hole], mPositionNames[hole] + numLoops.ToString(), cancel);

                            // Locate returns (-1000, -1000) when no hole is detected; only X is
                            // checked here.
                            if (mPositions[hole].X == -1000)
                            {
                                mFound[hole] = false;
                                // A lost hole is searched for only on the first loop; on later
                                // loops it stays lost.
                                if (numLoops == 0)
                                {
                                    Point tmpPosition = mStartPoints[hole];
                                    // Square spiral around the mapped point: j gives leg lengths
                                    // 1,1,2,2,3,3,…, alternating Y (even j) and X (odd j), with
                                    // the sign pattern + + - - repeating. The moves are therefore
                                    // +Y1, +X1, -Y2, -X2, +Y3, +X3 and so on, and 20 legs give at
                                    // most 110 positions, each one field length apart.
                                    for (int j = 0; j < 20; j++)         //Try to find it in a spiral
                                    {
                                        int jumps = j / 2 + 1;
                                        int sign = j % 4 < 2 ? 1 : -1;
                                        for (int i = 1; i <= jumps; i++)
                                        {
                                            if (j % 2 == 0)
                                            {
                                                tmpPosition.Y += CameraFieldLength * sign;
                                            }
                                            else
                                            {
                                                tmpPosition.X += CameraFieldLength * sign;
                                            }
                                            mPositions[hole] = await Locate(tmpPosition, numLoops == 0, mPrevImages[hole], mPositionNames[hole] + numLoops.ToString(), cancel);
                                            // This break leaves only the current leg; the check
                                            // below ends the outer loop as well.
                                            if (mPositions[hole].X != -1000)
                                            {
                                                mFound[hole] = true;
                                                break;
                                            }
                                        }
                                        if (mPositions[hole].X != -1000)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }

                            if (!mFound[hole])
                            {
                                result.HoleProgress[hole].ProgressStatus = StepStatus.Failed;
                                result.HoleProgress[hole].DetailValues = "Unable to detect the hole";
                                progress.Report(result);
                            }
                            else
                            {
                                // A found hole gets exactly one point per loop and a lost one is
                                // never visited again, so while it is tracked the list holds
                                // numLoops + 1 entries and ElementAt(numLoops) is the newest.
                                driftPoints[hole].Add(mPositions[hole]);
                                if (checkZ)
                                {
                                    if (numLoops == 0)
                                    {
                                        // Focus is measured once per hole on the first loop; later
                                        // reports reuse mZValues.
                                        mZValues[hole] = await GetZValue(mPositions[hole], mPositionNames[hole] + numLoops.ToString(), cancel);
                                        // On the first loop the shown distance is from the mapped
                                        // point in µm. For example, an offset of (0.003, 0.004) mm
                                        // gives 0.005 × 1000 = 5.0 µm.
                                        driftString = "Distance from map: " + string.Format("{0:N1}", (driftPoints[hole].First() - mStartPoints[hole]).Length * 1000)
                                            + " µm " + GetArrow(driftPoints[hole].First() - mStartPoints[hole]) + ", Z: "
                                            + string.Format("{0:N3}", mZValues[hole]) + " mm";
                                    }
                                    else
                                    {
                                        // Later loops show the move since the previous visit
                                        // instead.
                                        driftString = "Drift: " + string.Format("{0:N1}", (driftPoints[hole].ElementAt(numLoops) - driftPoints[hole].ElementAt(numLoops - 1)).Length * 1000)
                                            + " µm " + GetArrow(driftPoints[hole].ElementAt(numLoops) - driftPoints[hole].ElementAt(numLoops - 1))
                                            + ", Z: " + string.Format("{0:N3}", mZValues[hole]) + " mm";
                                    }
                                }
                                else
                                {
                                    if (numLoops == 0)
                                    {
                                        driftString = "Distance from map: " + string.Format("{0:N1}", (driftPoints[hole].First() - mStartPoints[hole]).Length * 1000)
                                            + " µm " + GetArrow(driftPoints[hole].First() - mStartPoints[hole]);
                                    }
                                    else
                                    {
                                        driftString = "Drift: " + string.Format("{0:N1}", (driftPoints[hole].ElementAt(numLoops) - driftPoints[hole].ElementAt(numLoops - 1)).Length * 1000)
                                            + " µm " + GetArrow(driftPoints[hole].ElementAt(numLoops) - driftPoints[hole].ElementAt(numLoops - 1));
                                    }
                                }

                                // NoStatus clears the InProgress mark once the hole has been
                                // visited.
                                result.HoleProgress[hole].ProgressStatus = StepStatus.NoStatus;
                                result.HoleProgress[hole].DetailValues = driftString;
                                progress.Report(result);
                            }
                        }
                    }
                    loopTime = DateTime.Now - loopStartTime;
                    numLoops++;
                    // Elapsed minutes use N0 formatting, so they are rounded to whole minutes.
                    result.generalMessage = "Loops completed: " + numLoops.ToString() + Environment.NewLine + "(After " + string.Format("{0:N0}", (DateTime.Now - startTime).TotalMinutes) + " minutes)";
                    progress.Report(result);
                    // The check runs after the whole loop, so a loop finishes even if holes are
                    // lost in it; fewer than three tracked holes ends the run with DriftException.
                    if (mFound.Where(c => c).Count() < 3)
                    {
                        throw new DriftException("To many tracked holes has drifted out of view");
                    }
                } while ((DateTime.Now - startTime) + loopTime < runtime || numLoops <= 1);

                TimeSpan totalTime = DateTime.Now - startTime;

                Vector initialDriftVector = new Vector(0, 0);
                double initialDriftAbs = 0;
                Vector totalDriftVector = new Vector(0, 0);
                Vector[] totalDrift = new Vector[NumHoles];
                for (int i = 0; i < NumHoles; i++)
                {
                    // The offset from the mapped points averages over all five holes, found or
                    // not; a hole that never had a point added is skipped.
                    if (driftPoints[i].Count == 0)
                    {
                        continue;
                    }
                    // Multiplying by 1000 turns mm into µm.
                    initialDriftVector += (driftPoints[i].First() - mStartPoints[i]) * 1000;
                    initialDriftAbs += (driftPoints[i].First() - mStartPoints[i]).Length * 1000;
                    // Total drift per hole is the last position minus the first, whatever path
                    // lies between.
                    totalDrift[i] = (driftPoints[i].Last() - driftPoints[i].First()) * 1000;
                    totalDriftVector += totalDrift[i];
                }
                initialDriftVector /= NumHoles;
                initialDriftAbs /= NumHoles;
                totalDriftVector /= NumHoles;

                // Average length of each move between consecutive visits over the tracked holes.
                // For example, moves of 0.002 and 0.004 mm give 0.006 × 1000 / 2 = 3 µm.
                double meanAbsDriftPerLoop = 0;
                int count = 0;
                for (int hole = 0; hole < NumHoles; hole++)
                {
                    // Holes lost by the end are left out, even if they have points from earlier
                    // loops.
                    if (mFound[hole])
                    {
                        for (int loop = 1; loop < driftPoints[hole].Count; loop++)
                        {
                            meanAbsDriftPerLoop += (driftPoints[hole][loop] - driftPoints[hole][loop - 1]).Length;
                            count++;
                        }
                    }
                }
                meanAbsDriftPerLoop *= 1000.0 / count;

                WriteToLog("", false);
                WriteToLog("--Results--");

                // Z values are logged only when checkZ is set; otherwise mZValues was never
                // filled.
                if (checkZ)
                {
                    for (int i = 0; i < NumHoles; i++)
                    {
                        WriteToLog("Z Focus level at " + mPositionNames[i] + " (mm): " + string.Format("{0:N3}", mZValues[i]), false);
                    }
                    WriteToLog("", false);
                }
                WriteToLog("Initial offset (µm): " + string.Format("{0:N2}", initialDriftVector.X) + ", " + string.Format("{0:N2}", initialDriftVector.Y)
                        + " (Abs: " + string.Format("{0:N2}", initialDriftAbs) + ")", false);
                WriteToLog("", false);
                for (int hole = 0; hole < NumHoles; hole++)
                {
                    if (mFound[hole])
                    {
                        // Every hole still marked found has points, so totalDrift holds a real
                        // value for it here.
                        WriteToLog("Total drift " + mPositionNames[hole] + " (µm): " + string.Format("{0:N2}", totalDrift[hole].X) + ", " + string.Format("{0:N2}", totalDrift[hole].Y), false);
                    }
                    else
                    {
                        WriteToLog(mPositionNames[hole] + " drifted out of camera", false);
                    }
                }
                WriteToLog("", false);
                WriteToLog("Total drift average (µm): " + string.Format("{0:N2}", totalDriftVector.X) + ", " + string.Format("{0:N2}", totalDriftVector.Y), false);
                WriteToLog("Mean abs drift (µm): " + string.Format("{0:N2}", meanAbsDriftPerLoop), false);
                WriteToLog("", false);
                WriteToLog("Total loops: " + numLoops.ToString(), false);
                // The "c" format gives the constant [d.]hh:mm:ss form.
                WriteToLog("Total run time: " + totalTime.ToString("c"), false);
                WriteToLog("-----------", false);

                // Only tracked holes are marked Passed; lost holes keep the Failed status set
                // during the loop.
                for (int hole = 0; hole < NumHoles; hole++)
                {
                    if (mFound[hole])
                    {
                        if (checkZ)
                        {
                            result.HoleProgress[hole].ProgressStatus = StepStatus.Passed;
                            result.HoleProgress[hole].DetailValues = "Total drift: " + string.Format("{0:N1}", ((driftPoints[hole].Last() - driftPoints[hole].First()).Length) * 1000)
                                + " µm " + GetArrow(driftPoints[hole].Last() - driftPoints[hole].First())
                                + ", Z: " + string.Format("{0:N3}", mZValues[hole]) + " mm";
                        }
                        else
                        {
                            result.HoleProgress[hole].ProgressStatus = StepStatus.Passed;
                            result.HoleProgress[hole].DetailValues = "Total drift: " + string.Format("{0:N1}", ((driftPoints[hole].Last() - driftPoints[hole].First()).Length) * 1000)
                                + " µm " + GetArrow(driftPoints[hole].Last() - driftPoints[hole].First());
                        }
                    }
                }
                // The hh\:mm\:ss format shows only the hours component, so whole days of runtime
                // do not appear here.
                result.generalMessage = "Mean drift from start x: " + string.Format("{0:N1}", totalDriftVector.X) + " µm, y: " + string.Format("{0:N1}", totalDriftVector.Y) + " µm" + Environment.NewLine
                     + "Mean drift per visit: " + string.Format("{0:N1}", meanAbsDriftPerLoop) + " µm" + Environment.NewLine
                     + "Total loops: " + numLoops.ToString() + Environment.NewLine
                     + "Total run time: " + totalTime.ToString(@"hh\:mm\:ss");
                progress.Report(result);
               // Each buffer here is the last hole image Locate handed over, or the initial buffer
               // if Locate never succeeded for that hole.
               for (int i = 0; i < NumHoles; i++)
                {
                    Marshal.FreeHGlobal(mPrevImages[i].Data);
                }
            }
            catch (OperationCanceledException)
            {
                // A bare throw keeps the original stack trace.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Centers the camera on the hole near findPoint and returns its tray position in mm, or
        /// (-1000, -1000) if no hole is detected. After a successful search it replaces prevImage's
        /// buffer with the final image, so the caller's ImageData changes in place.
        /// </summary>
        private async Task<Point> Locate(Point findPoint, bool firstTime, ImageData prevImage, string locationName = null, CancellationToken cancel = default)
        {
            // With zero tolerance the loop ends early only when the detected center lands exactly
            // on the image center pixel; otherwise all 16 iterations run.
            const int tolerance = 0;
            const int maxIterations = 16;
            const double pixelLengthX = 0.0006728;      //The size of a pixel, in mm.
            // X and Y pixel sizes differ, so each axis has its own conversion factor.
            const double pixelLengthY = 0.0005878;

            Point finalPoint;

            try
            {
                StagePosition visitPosition = new StagePosition
                {
                    X = findPoint.X + mInstrument.StageToBodyPosition.Position.X,
                    Y = findPoint.Y + mInstrument.StageToBodyPosition.Position.Y,
                    Z = DefaultZ
                };

                // Take pictures until centered
                IntPtr holeImageBuffer = Marshal.AllocHGlobal(mInstrument.Camera.RequiredBufferSizeBytes);

                IPInputImage holeInputImage;
                ImageData holeImage = null;
                var centerHandler = new CenterDetectionHandler();
                // The dark image wraps mDarkImage's buffer, so Start must have set that field
                // first.
                var darkInputImage = new IPInputImage(mDarkImage.Width, mDarkImage.Height, IPImage.DataFormat.Gray1, mDarkImage.Data, mDarkImage.DataRowStridePixels) { Min = 0, Max = 255 };
                IntPoint centerOffset;
                for (int i = 0; i < maxIterations; i++)
                {
                    // Each pass moves to the corrected position and takes a new picture into the
                    // same buffer.
                    await mInstrument.Stage.GotoAsync(visitPosition, cancel);
                    if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
                    {
                        throw new CameraException("Camera error when taking an image searching for a hole");
                    }
                    holeImage = new ImageData(mInstrument.Camera.ImageWidth, mInstrument.Camera.ImageHeight, holeImageBuffer, mInstrument.Camera.ImageWidth, mInstrument.Camera.PixelFormat);
                    holeInputImage = new IPInputImage(holeImage.Width, holeImage.Height, IPImage.DataFormat.Gray1, holeImage.Data, holeImage.DataRowStridePixels) { Min = 0, Max = 255 };
                    centerOffset = centerHandler.CalcCenterPointByLight(holeInputImage, darkInputImage);
                    // (-1000, -1000) from CalcCenterPointByLight means no hole was found; the
                    // buffer is freed here because it will not be handed to prevImage.
                    if (centerOffset.x == -1000 && centerOffset.y == -1000)
                    {
                        Marshal.FreeHGlobal(holeImageBuffer);
                        return new Point(-1000, -1000);
                    }
                    // The pixel offset from the image center is turned into mm and added. For
                    // example, a center 10 px right of the middle moves X by 10 × 0.0006728 =
                    // 0.0067 mm.
                    visitPosition.X += (centerOffset.x - mInstrument.Camera.ImageWidth / 2) * pixelLengthX;
                    visitPosition.Y += (centerOffset.y - mInstrument.Camera.ImageHeight / 2) * pixelLengthY;
                    if (Math.Abs(centerOffset.x - mInstrument.Camera.ImageWidth / 2) <= tolerance && Math.Abs(centerOffset.y - mInstrument.Camera.ImageHeight / 2) <= tolerance)
                    {
                        break;
                    }
                }
                // On the first visit prevImage holds no real picture yet, so the comparison runs
                // only from the second loop on.
                if (!firstTime)
                {
                    //Adjust exact location by comparing to previous pictures
                    await mInstrument.Stage.GotoAsync(visitPosition, cancel);
                    if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
                    {
                        throw new CameraException("Camera error when taking an image searching for a hole");
                    }
                    holeImage = new ImageData(mInstrument.Camera.ImageWidth, mInstrument.Camera.ImageHeight, holeImageBuffer, mInstrument.Camera.ImageWidth, mInstrument.Camera.PixelFormat);
                    holeInputImage = new IPInputImage(holeImage.Width, holeImage.Height, IPImage.DataFormat.Gray1, holeImage.Data, holeImage.DataRowStridePixels) { Min = 0, Max = 255 };
                    var prevInputImage = new IPInputImage(prevImage.Width, prevImage.Height, IPImage.DataFormat.Gray1, prevImage.Data, prevImage.DataRowStridePixels) { Min = 0, Max = 255 };
                    // Compares the new image with the one from the last visit to find the
                    // remaining offset, applied with the same pixel-to-mm factors as above.
                    centerOffset = centerHandler.CalcCenterPointByComparing(holeInputImage, prevInputImage, darkInputImage);

                    visitPosition.X += (centerOffset.x - mInstrument.Camera.ImageWidth / 2) * pixelLengthX;
                    visitPosition.Y += (centerOffset.y - mInstrument.Camera.ImageHeight / 2) * pixelLengthY;
                    WriteToLog("Adjusted postition by " + (centerOffset.x - mInstrument.Camera.ImageWidth / 2).ToString() + ", " + (centerOffset.y - mInstrument.Camera.ImageHeight / 2).ToString());
                }
                // Removing the body offset gives the position in the same tray frame as
                // mStartPoints.
                finalPoint = new Point(visitPosition.X - mInstrument.StageToBodyPosition.Position.X, visitPosition.Y - mInstrument.StageToBodyPosition.Position.Y);
                // A last picture at the final position becomes the reference for the next visit.
                await mInstrument.Stage.GotoAsync(visitPosition, cancel);
                if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
                {
                    throw new CameraException("Camera error when taking an image searching for a hole");
                }
                // The old buffer is freed and the new one is handed over, so prevImage now owns
                // holeImageBuffer.
                Marshal.FreeHGlobal(prevImage.Data);
                prevImage.Data = holeImageBuffer;
                DebugSaveImageToFile(prevImage, locationName);
                // Deltas are measured from where this search started, the previous position, and
                // are given in µm.
                double deltaX = (finalPoint.X - findPoint.X) * 1000;        //In microns
                double deltaY = (finalPoint.Y - findPoint.Y) * 1000;
                WriteToLog("Drift " + (locationName != null ? "at " + locationName + " " : "") + "(µm): " + string.Format("{0:N3}", deltaX) + ", : " + string.Format("{0:N2}", deltaY));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }

            return finalPoint;
        }

        /// <summary>
        /// Finds the focus height at a hole with a coarse and then a fine scan over Z, returning
        /// the Z with the largest CalcZVal score.
        /// </summary>
        private async Task<double> GetZValue(Point findPoint, string locationName = null, CancellationToken cancel = default)
        {
            ImageData holeImage = null;
            var centerHandler = new CenterDetectionHandler();
            var darkInputImage = new IPInputImage(mDarkImage.Width, mDarkImage.Height, IPImage.DataFormat.Gray1, mDarkImage.Data, mDarkImage.DataRowStridePixels) { Min = 0, Max = 255 };
            IntPtr holeImageBuffer = Marshal.AllocHGlobal(mInstrument.Camera.RequiredBufferSizeBytes);

            // The coarse scan runs downward from 9 mm to MinZ: stepSize = (4.75 - 9) / 20 =
            // -0.2125 mm, giving 9, 8.7875, …, 4.75.
            double minFocus = 9;
            double maxFocus = MinZ;
            int numTestVals = 21;
            double stepSize = (maxFocus - minFocus) / (numTestVals - 1);
            double[] zVals = new double[numTestVals];
            double[] zFocusVals = new double[numTestVals];
            // If no score in either scan is above zero, MinZ is returned.
            double maxZVal = maxFocus;
            double maxZFocusVal = 0;

            //First a coarse scan
            for (int i = 0; i < numTestVals; i++)
            {
                zVals[i] = minFocus + stepSize * i;
                StagePosition visitPosition = new StagePosition
                {
                    X = findPoint.X + mInstrument.StageToBodyPosition.Position.X,
                    Y = findPoint.Y + mInstrument.StageToBodyPosition.Position.Y,
                    Z = zVals[i]
                };
                await mInstrument.Stage.GotoAsync(visitPosition, cancel);
                if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
                {
                    throw new CameraException("Camera error when taking an image searching for Z focus");
                }
                holeImage = new ImageData(mInstrument.Camera.ImageWidth, mInstrument.Camera.ImageHeight, holeImageBuffer, mInstrument.Camera.ImageWidth, mInstrument.Camera.PixelFormat);
                var holeInputImage = new IPInputImage(holeImage.Width, holeImage.Height, IPImage.DataFormat.Gray1, holeImage.Data, holeImage.DataRowStridePixels) { Min = 0, Max = 255 };
                zFocusVals[i] = centerHandler.CalcZVal(holeInputImage, darkInputImage);
                if (zFocusVals[i] > maxZFocusVal)
                {
                    maxZFocusVal = zFocusVals[i];
                    maxZVal = zVals[i];
                }
            }

            //Then a fine scan around the best value
            minFocus = Math.Max(maxZVal - Math.Abs(stepSize), MinZ);
            // The fine window spans one coarse step on each side of the best value, clamped to
            // [MinZ, MaxZ]; Math.Abs is needed because the coarse step is negative. For example, a
            // best value of 7.0875 gives a window from 6.875 to 7.3 in steps of 0.02125 mm.
            maxFocus = Math.Min(maxZVal + Math.Abs(stepSize), MaxZ);
            stepSize = (maxFocus - minFocus) / (numTestVals - 1);
            // The reset lets the fine scan pick its own best; maxZVal keeps the coarse best until
            // some fine score is above zero.
            maxZFocusVal = 0;

            for (int i = 0; i < numTestVals; i++)
            {
                zVals[i] = minFocus + stepSize * i;
                StagePosition visitPosition = new StagePosition
                {
                    X = findPoint.X + mInstrument.StageToBodyPosition.Position.X,
                    Y = findPoint.Y + mInstrument.StageToBodyPosition.Position.Y,
                    Z = zVals[i]
                };
                await mInstrument.Stage.GotoAsync(visitPosition, cancel);
                if (!mInstrument.Camera.TakeSnapshot(holeImageBuffer, false))
                {
                    throw new CameraException("Camera error when taking an image searching for Z focus");
                }
                holeImage = new ImageData(mInstrument.Camera.ImageWidth, mInstrument.Camera.ImageHeight, holeImageBuffer, mInstrument.Camera.ImageWidth, mInstrument.Camera.PixelFormat);
                var holeInputImage = new IPInputImage(holeImage.Width, holeImage.Height, IPImage.DataFormat.Gray1, holeImage.Data, holeImage.DataRowStridePixels) { Min = 0, Max = 255 };
                zFocusVals[i] = centerHandler.CalcZVal(holeInputImage, darkInputImage);
                if (zFocusVals[i] > maxZFocusVal)
                {
                    maxZFocusVal = zFocusVals[i];
                    maxZVal = zVals[i];
                }
            }
            // The saved image is the last one of the fine scan, named after its Z.
            DebugSaveImageToFile(holeImage, "zCalImage_" + locationName + "_" + string.Format("{0:N2}", zVals[numTestVals - 1]));
            Marshal.FreeHGlobal(holeImageBuffer);

            return maxZVal;
        }

        /// <summary>
        /// Writes to the console; with showTimeStamp the local long time is appended in
        /// parentheses.
        /// </summary>
        private void WriteToLog(string logMessage, bool showTimeStamp = true)
        {
            string message;
            string time = DateTime.Now.ToLongTimeString();
            if (showTimeStamp)
            {
                message = logMessage + " (" + time + ")";
            }
            else
            {
                message = logMessage;
            }
            Console.WriteLine(message);
        }

        /// <summary>
        /// Maps a drift vector to one of eight arrows by its angle from +X, in 45° sectors centered
        /// on the axes. Vector.AngleBetween gives -180 to 180, which the next line shifts to 0 to
        /// 360. The arrows run mirrored in X: (1, 0) at 0° gives ←, (0, 1) at 90° gives ↑, and (1,
        /// 1) at 45° gives ↖.
        /// </summary>
        private string GetArrow(Vector vector)
        {
            double angle = Vector.AngleBetween(new Vector(1, 0), vector);
            angle = (angle + 360) % 360;
            if (angle > 22.5 && angle <= 67.5)
            {
                return "↖";
            }
            else if (angle > 67.5 && angle <= 112.5)
            {
                return "↑";
            }
            else if (angle > 112.5 && angle <= 157.5)
            {
                return "↗";
            }
            else if (angle > 157.5 && angle <= 202.5)
            {
                return "→";
            }
            else if (angle > 202.5 && angle <= 247.5)
            {
                return "↘";
            }
            else if (angle > 247.5 && angle <= 292.5)
            {
                return "↓";
            }
            else if (angle > 292.5 && angle <= 337.5)
            {
                return "↙";
            }
            else if (angle > 337.5 || angle <= 22.5)
            {
                return "←";
            }
            // Reached only when the angle is NaN, since every number falls into one of the sectors
            // above.
            return " ";
        }

        private void DebugSaveImageToFile(ImageData imageData, string filename)
        {
        }
    }
}
