/*
 * Wraps one M4 laser device. WaitForConnection polls for device paths every two seconds, claims
 * one that no other instance has claimed, and opens it. SetCurrentAsync and
 * SetAndStabilizeTemperatureAsync drive the open laser under time limits. When the laser reports a
 * disconnect, the unit closes it, releases the path and clears Laser. The claimed-path list is
 * static, so it is shared by every instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.HAL.M4Laser;

namespace RENRIVAN.Capture.Instrument.Laser
{
    public class M4LaserUnit : NotifyPropertyBase, IDisposable
    {
        /// <summary>
        /// Paths claimed by any M4LaserUnit. A unit skips paths that are in this list.
        /// </summary>
        private static List<string> _usedDevicePaths = new List<string>();


        private string mDevicePath;


        public bool IsConnected { get; private set; }
        public IM4Laser Laser { get; private set; }

        public M4LaserUnit() : base(null)
        {
        }

        /// <summary>
        /// The path is released only if a laser was connected.
        /// </summary>
        public void Dispose()
        {
            if(Laser != null)
            {
                Laser.Close();
                _usedDevicePaths.Remove(mDevicePath);
            }
        }


        public async Task WaitForConnection(CancellationToken cancel)
        {
            // Captured on the caller's thread, because the open call below runs on a pool thread,
            // where Current differs.
            var context = SynchronizationContext.Current;

            try
            {
                do
                {
                    foreach (var devicePath in M4Laser.ScanForDevicePaths())
                    {
                        if(!_usedDevicePaths.Contains(devicePath))
                        {
                            // The path is claimed before opening, so other instances skip it while
                            // the open is in progress.
                            _usedDevicePaths.Add(devicePath);

                            var laser = new M4Laser(devicePath);
                            try
                            {
                                await Task.Run(() =>
                                {
                                    laser.Open(cancel, context);
                                    if (!laser.IsOpen)
                                    {
                                        laser.Close();
                                    }
                                });
                            }
                            catch
                            {
                                // On an exception, the laser is closed and the path released
                                // before rethrowing. The outer catch then logs the error, and the
                                // method returns with Laser still null.
                                laser.Close();
                                _usedDevicePaths.Remove(devicePath);
                                throw;
                            }

                            if(laser.IsOpen)
                            {
                                mDevicePath = devicePath;
                                Laser = laser;
                                Laser.PropertyChanged += HandleLaserPropertyChanged;
                                IsConnected = Laser.IsConnected;
                                // Stops scanning further paths; the outer loop then ends because
                                // Laser is set.
                                break;
                            }
                            else
                            {
                                _usedDevicePaths.Remove(devicePath);
                            }
                        }
                    }

                    if(Laser == null)
                    {
                        // Retries every two seconds until a device opens or the token is
                        // cancelled.
                        await Task.Delay(2000, cancel);
                    }

                } while (Laser == null);
            }
            catch (Exception ex)
            {
                // Every exception is swallowed, so callers learn the outcome only from Laser and
                // IsConnected.
                if (ex is OperationCanceledException)
                {
                    Console.WriteLine("LaserCalibration: LookingForLaserUnit - Cancelled.");
                }
                else
                {
                    Console.WriteLine("LaserCalibration: LookingForLaserUnit - Error: " + ex);
                }
            }
        }

        public Task SetCurrentAsync(float currentMa, CancellationToken cancel)
        {
            // The current is set on a pool thread and the call is abandoned after 5 seconds.
            return AsyncUtils.TimedCall(
                c => Task
                    .Run(()
                        => Laser.SetLaserCurrentMa(currentMa, c)),
                    cancel,
                    TimeSpan.FromSeconds(5));
        }

        public Task SetAndStabilizeTemperatureAsync(float temp, CancellationToken cancel)
        {
            // Allows up to 180 seconds for the whole stabilize-and-hold loop.
            return AsyncUtils.TimedCall(c => SetAndStabilizeTemperatureUntimedAsync(temp, c), cancel, TimeSpan.FromSeconds(180));
        }

        public async Task SetAndStabilizeTemperatureUntimedAsync(float temp, CancellationToken cancel)
        {
            Laser.TargetTemperature = temp;

            // The laser counts as stable when it is on and within 0.04 °C of its target. While the
            // laser is off, the wait continues until the 180 s limit.
            Predicate<IM4Laser> isStable = (l => l.IsLaserOn && Math.Abs(l.TargetTemperature - l.LaserTemperature) < 0.04f);

            bool held = false;
            while (!held)
            {
                while (!isStable(Laser))
                {
                    await AsyncUtils.WaitForPropertyChangedAsync(Laser, cancel);
                }

                try
                {
                    // Waits up to 5 s for stability to be lost. If it is lost, the outer loop
                    // waits for stability again. If the 5 s expire, the TimeoutException means the
                    // temperature held and the method returns.
                    await AsyncUtils.TimedCall(async c =>
                        {
                            while (isStable(Laser))
                            {
                                await AsyncUtils.WaitForPropertyChangedAsync(Laser, c);
                            }
                        },
                        cancel,
                        TimeSpan.FromSeconds(5));
                }
                catch (TimeoutException)
                {
                    held = true;
                }
            }
        }

        private void HandleLaserPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // On a disconnect, the laser is closed, its path released and Laser cleared. A later
            // WaitForConnection can then find the device again.
            if (e.PropertyName == nameof(Laser.IsConnected))
            {
                IsConnected = Laser.IsConnected;
                if(!IsConnected && Laser != null)
                {
                    Laser.Close();
                    _usedDevicePaths.Remove(mDevicePath);
                    Laser = null;
                }
            }
        }
    }
}
