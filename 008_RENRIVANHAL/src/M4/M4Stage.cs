/*
 * Drives a three-axis motorized stage, or an emulated one, in millimetre coordinates, converting
 * to and from per-axis motor step counts with the stage settings and rounding to whole steps. A
 * move follows one path: the destination is clamped into range, TravelTo writes the step targets
 * to the three motor drivers under the shared mutex, a background poll refreshes CurrentPosition,
 * and HandleHardwareInPosition completes the pending wait once all three axes match the
 * destination. Homing must succeed before TargetPosition or the travel-time tests can be used.
 * Initialization runs homing and then travel-time tests that fit a linear time model per axis for
 * EstimateTravelTime. The flags mStopping, mWritingTarget and mUpdatePositionTaskRunning keep
 * stop, target writes and polling from overlapping, and EEPROM access closes the motor connection
 * for its duration.
 */
using RENRIVAN.Common;
using RENRIVAN.Hardware.FTDI;
using RENRIVAN.Hardware.M4;
using RENRIVAN.Hardware.Trinamic5031;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.HAL.M4
{
  /// <summary>
  /// Public members that take a CancellationToken run through AsyncOperation from the base class;
  /// the private *Internal methods hold the actual sequences and are also called directly during
  /// initialization.
  /// </summary>
  public class M4Stage : HardwareBase, IStage
  {
    private readonly M4              mM4;
    private readonly M4.M4DeviceInfo mDeviceInfo;
    /// <summary>
    /// Per-axis settings from the device info. This is null when the device info has no settings,
    /// in which case OpenHardware refuses to open; every step conversion below reads it.
    /// </summary>
    private readonly M4Settings.StageSettings
                     mSettings;

    /// <summary>
    /// Raw motor step counts for the three axes. Because this is a struct, copies such as `var next
    /// = startPos` are independent, and the default Equals compares all three fields, which
    /// PositionsEqualWithinTolerance and WriteTargetPositionAsync rely on.
    /// </summary>
    private struct StepPosition
    {
      public int X;
      public int Y;
      public int Z;

      public StepPosition(int x, int y, int z)
      {
        X = x;
        Y = y;
        Z = z;
      }

      public override string ToString()
      {
        return $"({X},{Y},{Z})";
      }

      /// <summary>
      /// Any axis other than X or Y selects Z; SetStep below uses the same mapping.
      /// </summary>
      public int GetStep(Axis axis)
      {
        switch (axis)
        {
          case Axis.X: return X;
          case Axis.Y: return Y;
          default: return Z;
        }
      }

      public void SetStep(Axis axis, int step)
      {
        switch (axis)
        {
          case Axis.X: X = step; break;
          case Axis.Y: Y = step; break;
          default: Z = step; break;
        }
      }
    }

    /// <summary>
    /// Wraps one motor driver and holds the speed used for both homing and moves. It re-raises the
    /// driver's homing-done and target-reached events as parameterless events for the stage.
    /// </summary>
    private class StageAxis
    {
      public Trinamic5031MotorDriver Motor;
      public int                     Speed;

      public event Action HomingComplete;
      public event Action InPosition;

      public StageAxis(Trinamic5031MotorDriver motor)
      {
        Motor = motor;

        Motor.HomingCompletedEvent += HandleHomingCompleted;
        Motor.TargetPosReachedEvent += HandlePosReached;
      }

      /// <summary>
      /// Unsubscribes from the driver and drops its own subscribers, so a closed axis can no longer
      /// call back into the stage. CloseMotorizedTable calls this before closing the hardware.
      /// </summary>
      public void Dispose()
      {
        Motor.HomingCompletedEvent -= HandleHomingCompleted;
        Motor.TargetPosReachedEvent -= HandlePosReached;

        InPosition = null;
        HomingComplete = null;
      }

      public void StartHoming()
      {
        Motor.SetSpeed(Speed);
        Motor.DoHoming();
      }

      public void GoTo(int pos)
      {
        Motor.SetTargetPosAndSpeed(pos, Speed);
      }

      public void Stop()
      {
        Motor.Stop();
      }

      private void HandleHomingCompleted(Trinamic5031MotorDriver motor)
      {
        HomingComplete?.Invoke();
      }

      private void HandlePosReached(Trinamic5031MotorDriver motor)
      {
        InPosition?.Invoke();
      }
    }

    private enum Axis
    {
      X,
      Y,
      Z
    }

    /// <summary>
    /// Linear timing model for one axis: a move of n steps takes about OverheadTimeMs + n *
    /// TimePerStepMs. Both values stay zero until DoTravelTimeTestsInternalAsync fills them.
    /// </summary>
    private struct AxisTravelTime
    {
      public double OverheadTimeMs;
      public double TimePerStepMs;
    }

    /// <summary>
    /// The numeric values are passed to FTDIUtils.EEPROMReadValues as the field selector, so each
    /// alias member reads the same field as the member it equals.
    /// </summary>
    public enum EEPROMValue
    {
      Manufacturer = 0,
      ManufacturerID = 1,
      Serial = 2,
      Description = 3,
      // The names the hardware tool's storage pages use.
      ManufacturerName = Manufacturer,
      SerialNumber = Serial,
      StageSerialNumber = Serial
    }

    /// <summary>
    /// Destination and completion source of the move that TravelTo is waiting for.
    /// HandleHardwareInPosition reads both to decide when that move is done; the source is null
    /// outside a move.
    /// </summary>
    private StagePosition mTravelToDestination;
    private TaskCompletionSource<bool> mTravelToTCS;

    /// <summary>
    /// Computed from the settings on every read.
    /// </summary>
    public StagePosition Range => GetMaxPosition();

    private StagePosition mCurrentPosition;
    public StagePosition CurrentPosition
    {
      get => mCurrentPosition;
      private set => SetProperty(ref mCurrentPosition, value);
    }

    private StagePosition mTargetPosition;
    public StagePosition TargetPosition
    {
      get => mTargetPosition;
      set
      {
        if (!mHasHomed)
          throw new InvalidOperationException("Stage is not homed");
        // The value is clamped and snapped to whole steps before it is stored. The hardware write
        // and the InPosition notification follow only when SetProperty reports a change.
        // WriteTargetPositionAsync is not awaited, so its exceptions stay in its task and do not
        // reach the setter's caller.
        if (SetProperty(ref mTargetPosition, CoerceStagePosition(value)))
        {
          WriteTargetPositionAsync();
          NotifyPropertyChanged(nameof(InPosition), true);
        }
      }
    }

    /// <summary>
    /// Fixed step coordinates converted through the current settings, so the millimetre result
    /// depends on MinStep, MaxStep, StepsPerMm and Reversed.
    /// </summary>
    public StagePosition RemovalPosition => ToStagePosition(new StepPosition(4675000, 1410000, 0));

    /// <summary>
    /// Compares at whole-step resolution: both positions are rounded to steps and must match on all
    /// three axes. This is also the stop condition of the polling loop in
    /// UpdateCurrentPositionAsync.
    /// </summary>
    public bool InPosition => PositionsEqualWithinTolerance(CurrentPosition, TargetPosition);

    /// <summary>
    /// Only a non-empty device path counts; OpenMotorizedTable parses this path for the board
    /// serial.
    /// </summary>
    public bool HasDeviceInfo => !string.IsNullOrEmpty(mDeviceInfo.StageDevicePath);

    /// <summary>
    /// Set only by a successful homing. It gates TargetPosition, WriteTargetPositionAsync and
    /// DoTravelTimeTests.
    /// </summary>
    private bool mHasHomed;
    private bool mWritingTarget;
    private bool mStopping;

    public M4Stage(M4 m4, M4.M4DeviceInfo info)
    {
      mM4 = m4;
      mDeviceInfo = info;
      // Settings may be null here; OpenHardware checks for this and posts StageSettingsMissing.
      mSettings = mDeviceInfo.Settings?.Stage;
    }

    public Task DoHomingAsync(CancellationToken cancel)
    {
      return AsyncOperation(async c => await DoHomingInternalAsync(c), cancel, true);
    }

    public async Task MoveToRemovalAsync(CancellationToken cancel)
    {
      await GotoAsync(RemovalPosition, cancel);
    }

    /// <summary>
    /// The homing check runs before AsyncOperation, so its exception is thrown directly from this
    /// call rather than from the returned task.
    /// </summary>
    public Task DoTravelTimeTests(CancellationToken cancel)
    {
      if (!mHasHomed)
        throw new InvalidOperationException("Stage is not homed");
      return AsyncOperation(async c => await DoTravelTimeTestsInternalAsync(c), cancel, true);
    }

    public Task GotoAsync(StagePosition destination, CancellationToken cancel)
    {
      return AsyncOperation(async c => await GotoInternalAsync(destination, null, c), cancel, true);
    }

    /// <summary>
    /// Waypoints in via are visited in order before the destination, and each is clamped into range
    /// first.
    /// </summary>
    public Task GotoAsync(StagePosition destination, IEnumerable<StagePosition> via, CancellationToken cancel)
    {
      return AsyncOperation(async c => await GotoInternalAsync(destination, via, c), cancel, true);
    }

    /// <summary>
    /// Guarded by mStopping, so an overlapping call returns at once. Cancelling mTravelToTCS makes
    /// a waiting TravelTo fail with OperationCanceledException; its own token is not cancelled in
    /// that case, so TravelTo does not call StopAsync again.
    /// </summary>
    public async Task StopAsync()
    {
      using (mMutex.Lock())
      {
        if (!IsOpenAndNotDetached())
          return;
      }

      if (mStopping)
        return;

      mStopping = true;
      try
      {
        mTravelToTCS?.TrySetCanceled();
        CurrentPosition = ToStagePosition(await Task.Run(() =>
        {
          using (mMutex.Lock())
          {
            HardwareStop();
            return HardwareReadPosition();
          }
        }));
        // Setting the target to the position where the stage stopped makes InPosition true, which
        // ends any polling loop in UpdateCurrentPositionAsync. While mStopping is set,
        // WriteTargetPositionAsync and the emulation loop also abandon their pending move.
        mTargetPosition = CurrentPosition;
        NotifyPropertyChanged(nameof(TargetPosition), true);
        NotifyPropertyChanged(nameof(InPosition), true);
      }
      finally
      {
        mStopping = false;
      }
    }

    /// <summary>
    /// Returns the first non-zero of the four FTDI status codes, checked in the order
    /// read/SPI-read, read/SPI-write, write/SPI-read, write/SPI-write, and logs all four when any
    /// is non-zero. It returns 0 when all are zero, and 500 when there is no hardware object or
    /// when reading the status throws.
    /// </summary>
    public uint GetFTDIComunicationStatus()
    {
      try
      {
        uint buffSerialDisconnectionState = 0;
        if (mHW != null)

        {
          FTDI_Read_Write_Status ftdiStatus = mHW.GetFtdiReadWriteStatus();

          if (ftdiStatus.ftdi_Read_SpiRead_Status != 0 ||
              ftdiStatus.ftdi_Write_SpiRead_Status != 0 ||
              ftdiStatus.ftdi_Write_SpiWrite_Status != 0 ||
              ftdiStatus.ftdi_Read_SpiWrite_Status != 0)
          {
            Console.WriteLine("Received following M4MotorizedTable FTDICommunications status:");
            Console.WriteLine("Ftdi_Read_SpiRead_Status:   " +
                                GetStringifiedStatus(ftdiStatus.ftdi_Read_SpiRead_Status) +
                              ", Ftdi_Read_SpiWrite_Status:  " +
                                GetStringifiedStatus(ftdiStatus.ftdi_Read_SpiWrite_Status) + ", ");
            Console.WriteLine("Ftdi_Write_SpiRead_Status:  " +
                                GetStringifiedStatus(ftdiStatus.ftdi_Write_SpiRead_Status) +
                              ", Ftdi_Write_SpiWrite_Status: " +
                                GetStringifiedStatus(ftdiStatus.ftdi_Write_SpiWrite_Status) + ", ");
            
            // Example: read/SPI-read 0, read/SPI-write 0, write/SPI-read 7 and write/SPI-write 3
            // give 7.
            buffSerialDisconnectionState = (ftdiStatus.ftdi_Read_SpiRead_Status != 0)
                  ? ftdiStatus.ftdi_Read_SpiRead_Status
                  : ftdiStatus.ftdi_Read_SpiWrite_Status != 0
                    ? ftdiStatus.ftdi_Read_SpiWrite_Status
                    :ftdiStatus.ftdi_Write_SpiRead_Status != 0
                      ? ftdiStatus.ftdi_Write_SpiRead_Status
                      : ftdiStatus.ftdi_Write_SpiWrite_Status;
            
            Console.WriteLine($"M4MotorizedTable FTDICommunications status error, Lost connectiontatus {buffSerialDisconnectionState} = > {GetStringifiedStatus(buffSerialDisconnectionState)}");
          }

          return buffSerialDisconnectionState;
        }
        else
          return 500;
      }
      catch (Exception)
      {
        Console.WriteLine("Did not managed to read FTDI status!");
      }

      return 500;
    }

    /// <summary>
    /// A value with no matching DeviceStatus member prints as its number, as Enum.ToString does for
    /// undefined values.
    /// </summary>
    private string GetStringifiedStatus(uint resStatus)
    {
      return ((DeviceStatus)resStatus).ToString();
    }

    /// <summary>
    /// The hardware object is notified under the mutex, but Detach runs after the lock is released.
    /// </summary>
    public void NotifyDeviceDisconnected(bool isForced = false)
    {
      using (mMutex.Lock())
      {
        if (mHW != null)
          mHW.NotifyDeviceDisconnected();
      }
      Detach(isForced);
    }

    public StagePosition ToStagePosition(int stepX, int stepY, int stepZ)
    {
      return ToStagePosition(new StepPosition(stepX, stepY, stepZ));
    }

    public M4MotorizedTable GetStageHardware()
    {
      ThrowOnDetachedOrClosed(false);
      return mHW;
    }

    /// <summary>
    /// Tolerance comes only from rounding to whole steps. Example with MinStep 0 and StepsPerMm
    /// 1000: 1.0002 mm and 0.9998 mm both round to step 1000 and compare equal, while 1.0006 mm
    /// rounds to 1001 and does not. With compareZ false, the Z steps are ignored.
    /// </summary>
    public bool PositionsEqualWithinTolerance(StagePosition p1, StagePosition p2, bool compareZ = true)
    {
      if (compareZ)
      {
        var steps1 = ToStepPosition(p1);
        var steps2 = ToStepPosition(p2);

        return steps1.Equals(steps2);
      }
      else
      {
        var steps1 = ToStepPosition(p1);
        var steps2 = ToStepPosition(p2);

        return steps1.X.Equals(steps2.X) && steps1.Y.Equals(steps2.Y);
      }
    }

    /// <summary>
    /// Each axis is estimated separately and the slowest one gives the result. Example: X has 50 ms
    /// overhead at 0.01 ms/step over 10000 steps, giving 150 ms. Y has 40 ms at 0.02 ms/step over
    /// 2000 steps, giving 80 ms. Z does not move, so it costs only its overhead, say 30 ms. The
    /// estimate is 150 ms. Before the travel-time tests run, every coefficient is zero and so is
    /// the estimate.
    /// </summary>
    public TimeSpan EstimateTravelTime(StagePosition start, StagePosition finish)
    {
      var s = ToStepPosition(start);
      var f = ToStepPosition(finish);

      double timeXMs = mXTravelTime.OverheadTimeMs + Math.Abs(f.X - s.X) * mXTravelTime.TimePerStepMs;
      double timeYMs = mYTravelTime.OverheadTimeMs + Math.Abs(f.Y - s.Y) * mYTravelTime.TimePerStepMs;
      double timeZMs = mZTravelTime.OverheadTimeMs + Math.Abs(f.Z - s.Z) * mZTravelTime.TimePerStepMs;

      return TimeSpan.FromMilliseconds(new[] { timeXMs, timeYMs, timeZMs }.Max());
    }

    /// <summary>
    /// Returns null in emulation. If the motor table connection was open, it is closed around the
    /// EEPROM access and reopened afterwards, which rebuilds mHW and the three StageAxis objects.
    /// </summary>
    public unsafe byte[] ReadEEPROMUserArea()
    {
      using (mMutex.Lock())
      {
        ThrowOnDetachedOrClosed(false);
        if (mDeviceInfo.IsEmulation)
          return null;

        byte[] buffer = new byte[FTDIUtils.UserAreaSize];
        // The zeroed managed buffer is copied in so the unmanaged block starts out zeroed rather
        // than holding whatever AllocHGlobal returned.
        IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(buffer.Length);
        System.Runtime.InteropServices.Marshal.Copy(buffer, 0, ptr, buffer.Length);

        // GetDevice matches on mHW.Config, so it has to run before CloseMotorizedTable sets mHW to
        // null.
        FTDIUtils.FT2232DeviceInfo device = GetDevice();
        bool wasOpen = device.IsOpen;
        if (wasOpen)
          CloseMotorizedTable();

        FTDIUtils.EEPROMReadUserAreaFT2232(device.ChannelADevice, (byte*)ptr.ToPointer());

        System.Runtime.InteropServices.Marshal.Copy(ptr, buffer, 0, FTDIUtils.UserAreaSize);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);

        if (wasOpen)
          OpenMotorizedTable();

        return buffer;
      }
    }

    /// <summary>
    /// Read-modify-write: the current user area is read first, data is overlaid starting at offset,
    /// and bytes that would fall past the end of the area are dropped. Example: with offset 4,
    /// data[0] lands in buffer[4], and copying stops at the first i where i + 4 reaches the buffer
    /// length. Emulation returns without touching anything.
    /// </summary>
    public unsafe void WriteEEPROMUserArea(byte[] data, uint offset = 0)
    {
      ThrowOnDetachedOrClosed(false);
      if (mDeviceInfo.IsEmulation)
        return;

      // ReadEEPROMUserArea takes the mutex and closes and reopens the table itself, so the table
      // is cycled once there and once more below.
      byte[] buffer = ReadEEPROMUserArea();
      for (int i = 0; i < data.Length; ++i)
      {
        if (i + offset >= buffer.Length)
          break;
        buffer[i + offset] = data[i];
      }

      IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(buffer.Length);
      System.Runtime.InteropServices.Marshal.Copy(buffer, 0, ptr, buffer.Length);

      FTDIUtils.FT2232DeviceInfo device = GetDevice();
      bool wasOpen = device.IsOpen;
      if (wasOpen)
        CloseMotorizedTable();

      FTDIUtils.EEPROMWriteUserAreaFT2232(device.ChannelADevice, (byte*)ptr.ToPointer());

      System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);

      if (wasOpen)
        OpenMotorizedTable();


    }

    /// <summary>
    /// Returns null in emulation. Like the user-area calls, it closes the table during the read and
    /// reopens it if it had been open.
    /// </summary>
    public string ReadEEPROMValue(EEPROMValue infoType)
    {
      using (mMutex.Lock())
      {
        ThrowOnDetachedOrClosed(false);
        if (mDeviceInfo.IsEmulation)
          return null;

        var device = GetDevice();
        bool wasOpen = device.IsOpen;
        if (wasOpen)
          CloseMotorizedTable();

        string read = FTDIUtils.EEPROMReadValues(device.ChannelADevice, (int)infoType);

        if (wasOpen)
          OpenMotorizedTable();

        return read;
      }
    }

    /// <summary>
    /// Each failure path posts its own event code and returns false: missing settings, a missing
    /// device path, a failed open, or any exception while opening, which also closes the partly
    /// opened table. Emulation skips the hardware and reports a fixed serial.
    /// </summary>
    protected override bool OpenHardware(CancellationToken cancel)
    {
      if (mSettings == null)
      {
        Console.WriteLine("M4Stage: Settings missing, cannot open.");
        mM4.PostEvent(M4EventCodes.StageSettingsMissing);
        return false;
      }

      if (!mDeviceInfo.IsEmulation)
      {
        if (!HasDeviceInfo)
        {
          Console.WriteLine("M4Stage: Missing device, cannot open.");
          mM4.PostEvent(M4EventCodes.StageDeviceNotFound);
          return false;
        }

        try
        {
          if (!OpenMotorizedTable())
          {
            mM4.PostEvent(M4EventCodes.StageConnectFailed);
            return false;
          }
          ModelName = "M4Stage";
          SerialNumber = ReadMotorizedTableSerial();
        }
        catch
        {
          CloseMotorizedTable();
          mM4.PostEvent(M4EventCodes.StageConnectFailed);
          return false;
        }
      }
      else
      {
        ModelName = "M4Stage";
        SerialNumber = "1000";
      }

      // The target starts equal to the position just read, so InPosition is true right after
      // opening and no move is pending.
      CurrentPosition = ToStagePosition(HardwareReadPosition());
      mTargetPosition = CurrentPosition;
      NotifyPropertyChanged(nameof(TargetPosition), true);

      // The running flag keeps a reopen from starting a second emulation loop; the loop's task is
      // not awaited.
      if (mDeviceInfo.IsEmulation && !mEmulationTaskRunning)
      {
        mEmulationTaskRunning = true;
        EmulationMoveTask();
      }

      return true;
    }

    /// <summary>
    /// In emulation, clearing the flag lets EmulationMoveTask's outer loop end at its next check.
    /// On hardware, CloseMotorizedTable detaches the axes and closes the table.
    /// </summary>
    protected override void CloseHardware()
    {
      if (!mDeviceInfo.IsEmulation)
        CloseMotorizedTable();
      else
        mEmulationTaskRunning = false;
    }

    /// <summary>
    /// Homing runs first and sets mHasHomed; the travel-time tests then move every axis to measure
    /// timing.
    /// </summary>
    protected override async Task InitializeHardwareAsync(CancellationToken cancel)
    {
      await DoHomingInternalAsync(cancel);
      await DoTravelTimeTestsInternalAsync(cancel);
    }



    /// <summary>
    /// The destination is coerced before comparing, so a request outside the range that clamps to
    /// the current target is treated as already there once InPosition holds. TargetPosition is set to the final
    /// destination before the waypoints are travelled.
    /// </summary>
    private async Task GotoInternalAsync(StagePosition destination, IEnumerable<StagePosition> via, CancellationToken cancel)
    {
      destination = CoerceStagePosition(destination);
      if (PositionsEqualWithinTolerance(destination, mTargetPosition) && InPosition)
        return;

      // mTargetPosition is written directly, not through the property, so no
      // WriteTargetPositionAsync is started; TravelTo issues the hardware writes for each waypoint
      // and for the destination.
      mTargetPosition = destination;
      NotifyPropertyChanged(nameof(TargetPosition), true);
      NotifyPropertyChanged(nameof(InPosition), true);

      if (via != null)
      {
        foreach (var position in via.Select(p => CoerceStagePosition(p)))
        {
          // Cancellation is checked before each leg, so a cancel between legs does not start
          // another move.
          cancel.ThrowIfCancellationRequested();
          await TravelTo(position, cancel).ConfigureAwait(false);
        }
      }
      cancel.ThrowIfCancellationRequested();
      await TravelTo(destination, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// Every leg goes through here. The step target is written on a pool thread under the mutex,
    /// polling of CurrentPosition is started without being awaited, and the call then waits up to
    /// 60 s for mTravelToTCS. HandleHardwareInPosition completes that source; StopAsync or the
    /// token cancels it.
    /// </summary>
    private async Task TravelTo(StagePosition destination, CancellationToken cancel)
    {
      // Both fields are set before the write, so an in-position event raised as soon as the motors
      // finish already sees this destination.
      mTravelToTCS = new TaskCompletionSource<bool>();
      mTravelToDestination = destination;

      var destinationStep = ToStepPosition(mTravelToDestination);

      try
      {
        await Task.Run(() =>
        {
          using (mMutex.Lock())
          {
            HardwareWritePosition(destinationStep);
          }
        });
        UpdateCurrentPositionAsync();
        await AsyncUtils.TimedCall(async c =>
        {
          using (cancel.Register(() => mTravelToTCS.TrySetCanceled()))
            await mTravelToTCS.Task;
        }, cancel, TimeSpan.FromSeconds(60.0));

        // A wait that ends without the stage matching the destination raises a WarningException.
        // The general catch below logs it, posts it as StageMoveError and rethrows.
        if (!PositionsEqualWithinTolerance(CurrentPosition, mTravelToDestination))
        {
          Console.WriteLine("Travel position not reached");
          Console.WriteLine("Destination  X: " + mTravelToDestination.X.ToString("0.#####") + " Y: " + mTravelToDestination.Y.ToString("0.#####") + " Z: " + mTravelToDestination.Z.ToString("0.#####"));
          Console.WriteLine("     Current X: " + CurrentPosition.X.ToString("0.#####") +    " Y: " + CurrentPosition.Y.ToString("0.#####") + " Z: " + CurrentPosition.Z.ToString("0.#####"));
          Console.WriteLine("     Target  X: " + TargetPosition.X.ToString("0.#####") +     " Y: " + TargetPosition.Y.ToString("0.#####") + " Z: " + TargetPosition.Z.ToString("0.#####"));
          Console.WriteLine("Stage is in position: " + (InPosition ? "yes" : "no"));
          Console.WriteLine("Emulator stage: " + (mDeviceInfo.IsEmulation ? "yes":"no" ));
          Console.WriteLine("FTDI Comunication Status: "+GetFTDIComunicationStatus());
          throw new WarningException();
        }
      }
      catch (OperationCanceledException)
      {
        // The hardware is stopped only when this call's token was cancelled; a cancel that came
        // from StopAsync has already stopped it.
        if (cancel.IsCancellationRequested)
          await StopAsync();
        throw;
      }
      catch (TimeoutException)
      {
        Console.WriteLine("M4Stage: Move timeout.");
        mM4?.PostEvent(M4EventCodes.StageMoveTimeout);
        throw;
      }
      catch (Exception e)
      {
        Console.WriteLine("M4Stage: Move error: " + e.Message);
        mM4?.PostEvent(M4EventCodes.StageMoveError, e.Message);
        throw;
      }
      finally
      {
        // Cleared so that in-position events arriving outside a move do not complete a finished
        // move's source.
        mTravelToTCS = null;
      }
    }

    /// <summary>
    /// Coalesces rapid TargetPosition changes. A call made while a write is running returns at
    /// once, and the running loop rereads mTargetPosition after each write, writing again until the
    /// value it wrote is still current. Example: target A is written and target B arrives
    /// meanwhile; the loop sees B differs from A, writes B, and stops once no newer value has
    /// arrived. A stop in progress also ends the loop.
    /// </summary>
    private async Task WriteTargetPositionAsync()
    {
      if (mWritingTarget)
        return;
      if (!mHasHomed)
        throw new InvalidOperationException("Stage is not homed");

      mWritingTarget = true;

      StepPosition target = ToStepPosition(mTargetPosition);
      StepPosition written;

      try
      {
        do
        {
          if (mStopping)
            break;
          written = target;
          await Task.Run(() =>
          {
            using (mMutex.Lock())
            {
              HardwareWritePosition(target);
            }
          });
          UpdateCurrentPositionAsync();
          target = ToStepPosition(mTargetPosition);
        } while (!written.Equals(target));
      }
      finally
      {
        mWritingTarget = false;
      }
    }

    /// <summary>
    /// Raised by each axis's target-reached event and by the emulation loop. The pending move
    /// completes only when all three axes match mTravelToDestination, so an axis that arrives early
    /// just refreshes CurrentPosition.
    /// </summary>
    private void HandleHardwareInPosition()
    {
      bool isInPosition = false;
      using (mMutex.Lock())
      {
        CurrentPosition = ToStagePosition(HardwareReadPosition());
        if (PositionsEqualWithinTolerance(CurrentPosition, mTravelToDestination))
          isInPosition = true;
      }

      if (isInPosition)
        mTravelToTCS?.TrySetResult(true);

      NotifyPropertyChanged(nameof(InPosition), true);
    }

    private bool mUpdatePositionTaskRunning;
    /// <summary>
    /// Only one poll loop runs at a time; extra calls return immediately. The loop rereads the
    /// hardware every 100 ms until InPosition holds, and checks InPosition again after taking the
    /// mutex before each read.
    /// </summary>
    private async Task UpdateCurrentPositionAsync()
    {
      if (mUpdatePositionTaskRunning)
        return;
      mUpdatePositionTaskRunning = true;

      try
      {
        await Task.Run(() =>
        {
          while (!InPosition)
          {
            Thread.Sleep(100);
            using (mMutex.Lock())
            {
              if (!InPosition)
                CurrentPosition = ToStagePosition(HardwareReadPosition());
            }
          }
        });
      }
      finally
      {
        mUpdatePositionTaskRunning = false;
      }
    }

    /// <summary>
    /// mHasHomed is cleared first, so a homing that times out after 45 s, fails or is cancelled
    /// leaves the stage un-homed. TargetPosition and DoTravelTimeTests then stay unusable until
    /// homing succeeds.
    /// </summary>
    private async Task DoHomingInternalAsync(CancellationToken cancel)
    {
      try
      {
        mHasHomed = false;
        await AsyncUtils.TimedCall(async c =>
        {
          await PerformHomingAsync(c);
        }, cancel, TimeSpan.FromSeconds(45.0));
        mHasHomed = true;
      }
      catch (OperationCanceledException)
      {
        Console.WriteLine("M4Stage: Homing cancelled.");
        throw;
      }
      catch (TimeoutException)
      {
        Console.WriteLine("M4HWStage: Timeout during homing.");
        mM4?.PostEvent(M4EventCodes.StageHomingTimeout);
        throw;
      }
      catch (Exception e)
      {
        Console.WriteLine("M4Stage: Homing error: " + e.Message);
        mM4?.PostEvent(M4EventCodes.StageHomingError, e.Message);
        throw;
      }
    }

    /// <summary>
    /// Z homes alone first; X and Y then home together, and both must finish. Emulation just waits
    /// one second.
    /// </summary>
    private async Task PerformHomingAsync(CancellationToken cancel)
    {
      if (mDeviceInfo.IsEmulation)
      {
        await Task.Delay(1000, cancel);
        return;
      }

      await HomeMotorAsync( mZAxis, cancel);
      await Task.WhenAll(HomeMotorAsync(mXAxis, cancel), HomeMotorAsync(mYAxis, cancel));
    }

    /// <summary>
    /// The handler is attached before StartHoming so a completion raised right away is not missed,
    /// and removed in finally so repeated homings do not pile up handlers. A cancel completes the
    /// wait as cancelled and stops the motor.
    /// </summary>
    private async Task HomeMotorAsync(StageAxis motor, CancellationToken cancel)
    {
      var tcs = new TaskCompletionSource<bool>();
      
      Action handler = () => tcs.TrySetResult(true);
      motor.HomingComplete += handler;
      try
      {
        using (cancel.Register(() => tcs.TrySetCanceled()))
        {
          motor.StartHoming();
          await tcs.Task.ConfigureAwait(false);
        }
      }
      catch (OperationCanceledException)
      { 
        motor.Stop();
        throw;
      }
      finally
      {
        motor.HomingComplete -= handler;
      }
    }

    /// <summary>
    /// Measures the axes in the order Z, X, Y, each test starting from wherever the previous one
    /// left the stage. Z moves 1 mm up, or, when that would pass the range, the stage first moves
    /// to 1 mm below the top so the test still covers 1 mm. X and Y move 30 mm forward, or 30 mm
    /// back when forward would pass the range.
    /// </summary>
    private async Task DoTravelTimeTestsInternalAsync(CancellationToken cancel)
    {
      double tx = mCurrentPosition.X;
      double ty = mCurrentPosition.Y;
      double tz = mCurrentPosition.Z;

      Console.WriteLine("M4Stage: Performing travel time tests.");

      var target = new StagePosition(mCurrentPosition.X, mCurrentPosition.Y, tz + 1);
      if (target.Z > Range.Z)
      {
        target.Z = Range.Z;
        await TravelTo(new StagePosition(tx, ty, Range.Z - 1), cancel).ConfigureAwait(false);
      }
      {
        var result = await TravelTimeTestsAxisAsync(Axis.Z, target, cancel).ConfigureAwait(false);
        mZTravelTime.OverheadTimeMs = result.Item1;
        mZTravelTime.TimePerStepMs = result.Item2;
      }
      target = new StagePosition(tx + 30, mCurrentPosition.Y, mCurrentPosition.Z);
      if (target.X > Range.X)
        target.X = tx - 30;
      {
        var result = await TravelTimeTestsAxisAsync(Axis.X, target, cancel).ConfigureAwait(false);
        mXTravelTime.OverheadTimeMs = result.Item1;
        mXTravelTime.TimePerStepMs = result.Item2;
      }
      target = new StagePosition(mCurrentPosition.X, ty + 30, mCurrentPosition.Z);
      if (target.Y > Range.Y)
        target.Y = ty - 30;
      {
        var result = await TravelTimeTestsAxisAsync(Axis.Y, target, cancel).ConfigureAwait(false);
        mYTravelTime.OverheadTimeMs = result.Item1;
        mYTravelTime.TimePerStepMs = result.Item2;
      }

      Console.WriteLine("M4Stage: Travel time tests completed.");
      Console.WriteLine($"M4Stage:   X: {mXTravelTime.OverheadTimeMs.ToString()} + {mXTravelTime.TimePerStepMs.ToString()} * <steps> ms");
      Console.WriteLine($"M4Stage:   Y: {mYTravelTime.OverheadTimeMs.ToString()} + {mYTravelTime.TimePerStepMs.ToString()} * <steps> ms");
      Console.WriteLine($"M4Stage:   Z: {mZTravelTime.OverheadTimeMs.ToString()} + {mZTravelTime.TimePerStepMs.ToString()} * <steps> ms");
    }

    /// <summary>
    /// Splits the move into five legs of 5, 10, 15, 20 and 50 percent of the distance, times each
    /// leg with TravelTo, and fits time against step count by linear regression. Example: start
    /// 1000 and delta 10000 give positions 1000, 1500, 2500, 4000, 6000, 11000 and legs of 500,
    /// 1000, 1500, 2000, 5000 steps. The other axes stay at their start steps.
    /// </summary>
    private async Task<(double, double)> TravelTimeTestsAxisAsync(Axis axis, StagePosition destination, CancellationToken cancel)
    {
      StepPosition startPos = ToStepPosition(mCurrentPosition);
      StepPosition destPos = ToStepPosition(destination);

      int start = startPos.GetStep(axis);
      int delta = destPos.GetStep(axis) - start;

      int[] positions = new int[6];
      positions[0] = start;
      // Each position is truncated to an int and builds on the previous one, so truncation
      // accumulates across legs.
      positions[1] = (int)(positions[0] + 0.05 * delta);
      positions[2] = (int)(positions[1] + 0.10 * delta);
      positions[3] = (int)(positions[2] + 0.15 * delta);
      positions[4] = (int)(positions[3] + 0.20 * delta);
      positions[5] = (int)(positions[4] + 0.50 * delta);

      double[] steps = new double[positions.Length - 1];
      for (int i = 0; i < steps.Length; ++i)
        steps[i] = Math.Abs(positions[i + 1] - positions[i]);

      double[] times = new double[positions.Length - 1];
      for (int i = 0; i < times.Length; ++i)
      {
        var next = startPos;
        next.SetStep(axis, positions[i + 1]);
        // The target is set directly, as in GotoInternalAsync, so only TravelTo writes to the
        // hardware.
        mTargetPosition = ToStagePosition(next);
        NotifyPropertyChanged(nameof(TargetPosition), true);
        NotifyPropertyChanged(nameof(InPosition), true);
        var startTime = DateTime.Now;
        await TravelTo(ToStagePosition(next), cancel).ConfigureAwait(false);
        var elapsed = (DateTime.Now - startTime);
        times[i] = elapsed.TotalMilliseconds;
      }

      // Of the regression outputs, the second is kept as the overhead per move and the third as
      // the time per step; negative fits are clamped to zero.
      CommonUtils.LinearRegression(steps, times, 0, times.Length, out double _, out double time, out double timePerStep);
      if (time < 0)
        time = 0;
      if (timePerStep < 0)
        timePerStep = 0;

      return (time, timePerStep);
    }

    private StepPosition ToStepPosition(StagePosition mmPos)
    {
      return new StepPosition(
        ToStepPosition(mmPos.X, mSettings.X),
        ToStepPosition(mmPos.Y, mSettings.Y),
        ToStepPosition(mmPos.Z, mSettings.Z));
    }

    /// <summary>
    /// Non-reversed axes count up from MinStep and reversed axes count down from MaxStep. Example:
    /// MinStep 100, StepsPerMm 200 and 2.5 mm give step 600; reversed with MaxStep 10000, the same
    /// input gives 9500.
    /// </summary>
    private int ToStepPosition(double mmPos, M4Settings.StageSettings.AxisSetting settings)
    {
      if (!settings.Reversed)
        return (int)Math.Round(settings.MinStep + mmPos * settings.StepsPerMm);
      else
        return (int)Math.Round(settings.MaxStep - mmPos * settings.StepsPerMm);
    }

    private StagePosition ToStagePosition(StepPosition stepPos)
    {
      return new StagePosition(
        ToStagePosition(stepPos.X, mSettings.X),
        ToStagePosition(stepPos.Y, mSettings.Y),
        ToStagePosition(stepPos.Z, mSettings.Z));
    }

    /// <summary>
    /// Inverse of the step conversion above, without rounding. Example: MinStep 100, StepsPerMm 200
    /// and step 1100 give 5 mm.
    /// </summary>
    private double ToStagePosition(int stepPos, M4Settings.StageSettings.AxisSetting settings)
    {
      if (!settings.Reversed)
        return (stepPos - settings.MinStep) / settings.StepsPerMm;
      else
        return (settings.MaxStep - stepPos) / settings.StepsPerMm;
    }

    /// <summary>
    /// Upper end of the millimetre range per axis. Non-reversed axes convert MaxStep, giving
    /// (MaxStep - MinStep) / StepsPerMm; reversed axes convert step 0, giving MaxStep / StepsPerMm.
    /// CoerceStagePosition takes 0 mm as the lower end.
    /// </summary>
    private StagePosition GetMaxPosition()
    {
      return ToStagePosition(new StepPosition(
        mSettings.X.Reversed ? 0 : mSettings.X.MaxStep,
        mSettings.Y.Reversed ? 0 : mSettings.Y.MaxStep,
        mSettings.Z.Reversed ? 0 : mSettings.Z.MaxStep));
    }

    /// <summary>
    /// Clamps each axis to the range 0 to GetMaxPosition, then round-trips through step counts so
    /// the result sits exactly on a step and later converts back to the same steps.
    /// </summary>
    private StagePosition CoerceStagePosition(StagePosition position)
    {
      var maxPosition = GetMaxPosition();
      if (position.X < 0.0)
        position.X = 0;
      else if (position.X > maxPosition.X)
        position.X = maxPosition.X;
      if (position.Y < 0.0)
        position.Y = 0;
      else if (position.Y > maxPosition.Y)
        position.Y = maxPosition.Y;
      if (position.Z < 0.0)
        position.Z = 0;
      else if (position.Z > maxPosition.Z)
        position.Z = maxPosition.Z;
      return ToStagePosition(ToStepPosition(position));
    }

    private M4MotorizedTable mHW;
    private StageAxis mXAxis;
    private StageAxis mYAxis;
    private StageAxis mZAxis;
    private AxisTravelTime mXTravelTime;
    private AxisTravelTime mYTravelTime;
    private AxisTravelTime mZTravelTime;

    /// <summary>
    /// Reads the drivers' step counters; in emulation it returns the simulated position that
    /// EmulationMoveTask advances.
    /// </summary>
    private StepPosition HardwareReadPosition()
    {
      if (mDeviceInfo.IsEmulation)
        return mEmulationCurrent;

      return new StepPosition(
        mXAxis.Motor.Position,
        mYAxis.Motor.Position,
        mZAxis.Motor.Position);
    }

    /// <summary>
    /// Every caller here holds the mutex. In emulation, the new target is handed to
    /// EmulationMoveTask through mEmulationTarget and mEmulationTargetSet after a short delay.
    /// </summary>
    private void HardwareWritePosition(StepPosition pos)
    {
      if (mDeviceInfo.IsEmulation)
      {
        Thread.Sleep(50);
        mEmulationTarget = pos;
        mEmulationTargetSet = true;
        return;
      }

      mXAxis.GoTo(pos.X);
      mYAxis.GoTo(pos.Y);
      mZAxis.GoTo(pos.Z);
    }

    /// <summary>
    /// In emulation, the pending target is replaced with the current position, so the simulated
    /// move ends where it is.
    /// </summary>
    private void HardwareStop()
    {
      if (mDeviceInfo.IsEmulation)
      {
        mEmulationTarget = mEmulationCurrent;
        Thread.Sleep(150);
        return;
      }
      
      mXAxis.Stop();
      mYAxis.Stop();
      mZAxis.Stop();
    }

    /// <summary>
    /// Builds the board configuration from the device path: the third '#'-separated field,
    /// upper-cased, names the board and, with A and B appended, its two FTDI channels. The open
    /// counts as failed unless the X, Y and Z motors all exist; currents, base speeds and
    /// in-position handlers are then set per axis.
    /// </summary>
    private bool OpenMotorizedTable()
    {
      string serial = mDeviceInfo.StageDevicePath.Split('#')[2].ToUpper();

      var config = M4MotorizedTableConfigs.BoardConfigR0;
      config.ConfigName = serial;
      config.FTDIChannel1Serial = serial + "A";
      config.FTDIChannel2Serial = serial + "B";

      mHW = new M4MotorizedTable(config);
      if (!mHW.Open())
        return false;

      if (mHW.XMotor == null || mHW.YMotor == null || mHW.ZMotor == null)
      {
        Console.WriteLine("M4Stage: Configuration error, stage should be XYZ.");
        return false;
      }

      mHW.XMotor.ConfigureCurrents(mSettings.X.HoldCurrent, mSettings.X.RunCurrent);
      mHW.YMotor.ConfigureCurrents(mSettings.Y.HoldCurrent, mSettings.Y.RunCurrent);
      mHW.ZMotor.ConfigureCurrents(mSettings.Z.HoldCurrent, mSettings.Z.RunCurrent);

      mXAxis = new StageAxis(mHW.XMotor) { Speed = mSettings.X.BaseSpeed };
      mYAxis = new StageAxis(mHW.YMotor) { Speed = mSettings.Y.BaseSpeed };
      mZAxis = new StageAxis(mHW.ZMotor) { Speed = mSettings.Z.BaseSpeed };

      mXAxis.InPosition += HandleHardwareInPosition;
      mYAxis.InPosition += HandleHardwareInPosition;
      mZAxis.InPosition += HandleHardwareInPosition;
      return true;
    }

    /// <summary>
    /// Does nothing when no table is open. Otherwise it detaches the axes from their drivers before
    /// closing, then drops mHW, which GetDevice and ReadMotorizedTableSerial need.
    /// </summary>
    private void CloseMotorizedTable()
    {
      if (mHW != null)
      {
        mXAxis?.Dispose();
        mYAxis?.Dispose();
        mZAxis?.Dispose();

        mHW.Close();
        mHW = null;
      }
    }

    /// <summary>
    /// Takes the three characters after the first five of the channel-1 serial and returns them as
    /// a number, so leading zeros are dropped, as in '012' giving '12'. It returns null when the
    /// serial is shorter than eight characters or those characters do not parse as an unsigned
    /// integer.
    /// </summary>
    private string ReadMotorizedTableSerial()
    {
      string tableConfigName = mHW.Config.FTDIChannel1Serial;
      if (tableConfigName != null && tableConfigName.Length >= 8)
      {
        uint serial = 0;
        if (uint.TryParse(tableConfigName.Substring(5, 3), out serial))
          return serial.ToString();
      }
      return null;
    }

    /// <summary>
    /// Picks the first FT2232 device whose serial equals the board name; First throws
    /// InvalidOperationException when none matches.
    /// </summary>
    private FTDIUtils.FT2232DeviceInfo GetDevice()
    {
      return FTDIUtils.GetAllFT2232Devices().Where(d => d.Serial == mHW.Config.ConfigName).First();
    }

    /// <summary>
    /// Simulated current and target positions, a flag marking a newly written target, and the run
    /// flag of the emulation loop.
    /// </summary>
    private StepPosition mEmulationCurrent;
    private StepPosition mEmulationTarget;
    private bool mEmulationTargetSet = false;
    private bool mEmulationTaskRunning = false;

    /// <summary>
    /// Simulates motion. It waits for a written target and computes the slowest axis's travel time
    /// as step distance divided by base speed. It then waits a tenth of that in 20 ms ticks before
    /// jumping to the target and running the in-position handling. Example: 10000 steps at speed
    /// 5000 give 2000 ms, and 2000 / 20 / 10 = 10 ticks, about 200 ms.
    /// </summary>
    private async Task EmulationMoveTask()
    {
      while (mEmulationTaskRunning)
      {
        while (!mEmulationTargetSet)
          await Task.Delay(100);
        mEmulationTargetSet = false;

        var target = mEmulationTarget;
        double[] delays = new double[] {
          Math.Abs((double)(mEmulationCurrent.X - mEmulationTarget.X) / mSettings.X.BaseSpeed),
          Math.Abs((double)(mEmulationCurrent.Y - mEmulationTarget.Y) / mSettings.Y.BaseSpeed),
          Math.Abs((double)(mEmulationCurrent.Z - mEmulationTarget.Z) / mSettings.Z.BaseSpeed),
        };
        int delayMs = (int)(1000.0 * delays.Max());
        int mss = 0;
        int totalMss = delayMs / 20;
        totalMss /= 10;
        // A stop ends the wait early and skips the arrival below.
        while (mss < totalMss && !mStopping)
        {
          ++mss;
          await Task.Delay(20);
          if (!target.Equals(mEmulationTarget))
          {
            target = mEmulationTarget;
            mss = 0;          // Reset delay
          }
        }
        if (!mStopping)
        {
          // Arrival uses the latest target, which may have changed during the wait.
          mEmulationCurrent = mEmulationTarget;
          HandleHardwareInPosition();
        }
      }
    }
  }
}
