/*
 * Drives one motor channel of a Trinamic 5031 controller by reading and writing its registers
 * through the controller's Comms object, choosing the motor 0 or motor 1 address bank on every
 * access. Public calls such as DoHoming, SetTargetPos, SetFreerun and Stop take mLock and change
 * the internal state, and most of them set the UpdateRequested event. A polling loop then calls
 * Update, which reads ramp status, position and velocity and moves homing or positioning forward
 * one step per call. The finishing states of both state machines raise HomingCompletedEvent or
 * TargetPosReachedEvent after the lock is released. Update does nothing until Open has moved the
 * driver out of Closed, and position targets are dropped until homing has succeeded.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;

namespace RENRIVAN.Hardware.Trinamic5031 {
	/// <summary>
	/// Built through the internal constructor from its controller and motor index. Fields prefixed
	/// m are changed with mLock held, apart from in the constructor, and the volatile ones are read
	/// without the lock by the property getters.
	/// </summary>
	public class Trinamic5031MotorDriver {
		/// <summary>
		/// These clamp bounds are read at each SetSpeed, SetTargetPosAndSpeed and ConfigureCurrents
		/// call, so changing these public statics changes all later clamping.
		/// </summary>
		public static int MinSpeed,MaxSpeed;
		public static int MinCurrent,MaxCurrent,DefaultHoldCurrent,DefaultRunCurrent,DefaultSpeed;

		/// <summary>
		/// Coarse state shown to callers; InternalStateToDriverState folds several InternalState
		/// steps into each value.
		/// </summary>
		public enum DriverState {
			Idle=0,
			Homing=1,
			Position=2,
			Freerun=3,
			// The state names of the earlier driver library, which 004 still compares against.
			Standstill=Idle,
			/// <summary>
			/// Because the aliases share values with the four main members, comparisons work, but
			/// Enum.ToString on such a value may print either name.
			/// </summary>
			STOP=Idle,
			TARGET_REACHED=Idle,
			TMC_5031_DRV_HOLD=Homing,
			RAMP=Freerun
		}

		/// <summary>
		/// Fine-grained steps that Update walks through; Closed holds before Open and after Close.
		/// </summary>
		private enum InternalState {
			Closed,
			Idle,
			HomingSetup,
			HomingMoveAway,
			HomingMoveHome,
			HomingComplete,
			PositioningSetup,
			PositioningMove,
			PositioningComplete,
			Freerun
		}

		private string name;

		/// <summary>
		/// Defaults for every instance: DefaultSpeed seeds mSpeed, and the two default currents are
		/// applied in Open.
		/// </summary>
		static Trinamic5031MotorDriver() {
			Trinamic5031MotorDriver.DefaultSpeed = 200000;
			Trinamic5031MotorDriver.DefaultRunCurrent = 16;
			Trinamic5031MotorDriver.DefaultHoldCurrent = 3;
			Trinamic5031MotorDriver.MaxCurrent = 31;
			Trinamic5031MotorDriver.MinCurrent = 0;
			Trinamic5031MotorDriver.MaxSpeed = 8388096;
			Trinamic5031MotorDriver.MinSpeed = 30000;
		}

		/// <summary>
		/// Closed reports as Idle, so State alone can't tell a closed driver from an idle one.
		/// </summary>
		private static DriverState InternalStateToDriverState(InternalState state) {
			switch(state) {
				case InternalState.Closed : 
				case InternalState.Idle : return DriverState.Idle;
				case InternalState.HomingSetup : 
				case InternalState.HomingMoveAway :
				case InternalState.HomingMoveHome :
				case InternalState.HomingComplete : return DriverState.Homing;
				case InternalState.PositioningSetup :
				case InternalState.PositioningMove :
				case InternalState.PositioningComplete : return DriverState.Position;
				case InternalState.Freerun : return DriverState.Freerun;
				default: return DriverState.Idle;
			}
		}

		/* private members */
		private readonly object mLock;
		/// <summary>
		/// Supplies Comms for the register reads and writes and Name for the log lines.
		/// </summary>
		private Trinamic5031Controller mController;

		/// <summary>
		/// Selects the register bank. 0 uses the lower addresses; any other value uses ramp
		/// addresses 0x20 higher and table or config addresses 0x10 higher, e.g. position 0x21
		/// versus 0x41 and 0x60 versus 0x70.
		/// </summary>
		private int mMotor;

		// internal state
		private bool mHomingSecondAttempt;
		/// <summary>
		/// True once HandlePositioningSetup has configured the ramp for the current mSpeed. A speed
		/// change, Stop, SetFreerun or DoHoming clears it, so the next target goes through setup
		/// again.
		/// </summary>
		private bool mPositioningReady;
		/// <summary>
		/// Direction of the running freerun; SetFreerun compares against it to skip a restart when
		/// the same direction is requested again.
		/// </summary>
		private bool mFreerunDirAway;
		/// <summary>
		/// Switch configuration written back to the ramp config register to clear the extra bits
		/// that homing adds; built once in the constructor.
		/// </summary>
		private uint mSWModeBase;
		/// <summary>
		/// Last ramp status read by Update; the homing and positioning handlers test its bits
		/// instead of reading the register again.
		/// </summary>
		private uint mRampStat;

		/// <summary>
		/// Set by calls that need Update to act, and reset at the start of each Update.
		/// </summary>
		private ManualResetEventSlim mUpdateRequested;

		/// <summary>
		/// Volatile so the getters can read these fields without mLock, while writes happen under
		/// the lock.
		/// </summary>
		private volatile InternalState mState;
		private volatile bool mHasHomed;
		private volatile int mTargetPos;
		private volatile int mLastPosition;
		private volatile int mSpeed;
		private volatile int mLastVelocity;
		private volatile bool mLastSwitchActive;

		/* public members */
		public DriverState State {
			get {
				var state = InternalStateToDriverState(mState);
				GC.KeepAlive(this);
				return state;
			}
		}
		public bool HasHomed {
			get { return mHasHomed; }
		}
		public int TargetPosition {
			get { return mTargetPos; }
		}
		/// <summary>
		/// Value from the latest register read by Update, Stop or positioning, so it can lag the
		/// motor between polls.
		/// </summary>
		public int Position {
			get { return mLastPosition; }
		}

		public int Speed {
			get { return mSpeed; }
		}

		/// <summary>
		/// Signed velocity from the last Update, decoded by ReadVelocity.
		/// </summary>
		public int CurrentSpeed {
			get { return mLastVelocity; }
		}

		/// <summary>
		/// Bit 0 of the last ramp status, the same bit homing treats as "on the switch".
		/// </summary>
		public bool HomingSwitchActive {
			get { return mLastSwitchActive; }
		}


		public string Name {
			get {
				return this.name;
			}
			set {
				this.name = value;
			}
		}
		public event Action<Trinamic5031MotorDriver> TargetPosReachedEvent;

		/// <summary>
		/// The delegate is copied before the null check, so an unsubscribe on another thread can't
		/// leave a null between the test and the call.
		/// </summary>
		protected void raise_TargetPosReachedEvent(Trinamic5031MotorDriver motor)
		{
			Action<Trinamic5031MotorDriver> handler = this.TargetPosReachedEvent;
			if (handler != null) {
				handler(motor);
			}
		}
		public event Action<Trinamic5031MotorDriver> HomingCompletedEvent;

		protected void raise_HomingCompletedEvent(Trinamic5031MotorDriver motor)
		{
			Action<Trinamic5031MotorDriver> handler = this.HomingCompletedEvent;
			if (handler != null) {
				handler(motor);
			}
		}

		/// <summary>
		/// Brings the motor to standstill, refreshes Position, restores the base switch
		/// configuration and returns to Idle. A homing run interrupted here leaves HasHomed false,
		/// because DoHoming cleared it.
		/// </summary>
		public void Stop() {
			var motorName = name; // cache name before locking
			System.Console.WriteLine("TMC5031["+mController.Name+"][" + motorName + "]: " + "Stop");
			lock(mLock) {
				ToStopHold();
				int posReg = (mMotor == 0) ? 0x21 : 0x41;
				mLastPosition = (int)(ReadRegister((byte)posReg));

				int rampCFGAddress = (mMotor == 0) ? 0x34 : 0x54;
				// Writing mSWModeBase drops the 0x21 bits that HandleHomingSetup ORs into the ramp
				// config.
				mController.Comms.WriteRegister((byte)(rampCFGAddress),mSWModeBase);
				GC.KeepAlive(this);
				mPositioningReady = false;
				mState = InternalState.Idle;
			}
		}

		/// <summary>
		/// Clamps to [MinSpeed, MaxSpeed]; with the defaults, 10000 becomes 30000 and 9000000
		/// becomes 8388096.
		/// </summary>
		public void SetSpeed(int speed) {
			lock(mLock) {
				if(speed < Trinamic5031MotorDriver.MinSpeed)
					speed = Trinamic5031MotorDriver.MinSpeed;
				else if(speed > Trinamic5031MotorDriver.MaxSpeed)
					speed = Trinamic5031MotorDriver.MaxSpeed;

				SetSpeedInternal(speed);
			}
		}

		/// <summary>
		/// Ignored until the motor has homed; see SetPositionInternal.
		/// </summary>
		public void SetTargetPos(int pos) {
			lock(mLock) {
				SetPositionInternal(pos);
			}
		}

		/// <summary>
		/// Speed is applied first. A changed speed clears mPositioningReady, so the move goes
		/// through PositioningSetup, which stops the motor before reconfiguring it.
		/// </summary>
		public void SetTargetPosAndSpeed(int pos,int speed) {
			lock(mLock) {
				if(speed < Trinamic5031MotorDriver.MinSpeed)
					speed = Trinamic5031MotorDriver.MinSpeed;
				else if(speed > Trinamic5031MotorDriver.MaxSpeed)
					speed = Trinamic5031MotorDriver.MaxSpeed;

				SetSpeedInternal(speed);
				SetPositionInternal(pos);
			}
		}

		/// <summary>
		/// Starts continuous motion. awayFromHome true selects ramp mode 1 and false selects mode
		/// 2, the same pair homing uses to leave the switch and to seek it.
		/// </summary>
		public void SetFreerun(bool awayFromHome) {
			lock(mLock) {
				// The same direction is already running, so repeated calls don't stop and restart
				// the motor.
				if(mState == InternalState.Freerun && mFreerunDirAway == awayFromHome)
					return;

				ToStopHold();
				int rampCFGAddress = (mMotor == 0) ? 0x34 : 0x54;
				mController.Comms.WriteRegister((byte)(rampCFGAddress),mSWModeBase);
				GC.KeepAlive(this);
				
				mFreerunDirAway = awayFromHome;
				// Acceleration is speed/40; the default 200000 gives 5000, and speeds from 2621440
				// upward exceed 65535 and are clamped inside ToVelocityMode.
				ToVelocityMode((uint)(mSpeed / 40),(uint)(mSpeed),awayFromHome);
				mPositioningReady = false;
				mState = InternalState.Freerun;
				mUpdateRequested.Set();
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Only arms the state machine; the moves happen in later Update calls, and HasHomed stays
		/// false until HandleHomingMoveHome succeeds.
		/// </summary>
		public void DoHoming() {
			System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Homing start");
			lock(mLock) {
				mHasHomed = false;
				mPositioningReady = false;
				mHomingSecondAttempt = false;
				mState = InternalState.HomingSetup;
				mUpdateRequested.Set();
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Each current is clamped to [MinCurrent, MaxCurrent] and masked to five bits before
		/// packing.
		/// </summary>
		public void ConfigureCurrents(int hold, int run) {
			lock(mLock) {
				if(hold < Trinamic5031MotorDriver.MinCurrent)
					hold = Trinamic5031MotorDriver.MinCurrent;
				else if(hold > Trinamic5031MotorDriver.MaxCurrent)
					hold = Trinamic5031MotorDriver.MaxCurrent;

				if(run < Trinamic5031MotorDriver.MinCurrent)
					run = Trinamic5031MotorDriver.MinCurrent;
				else if(run > Trinamic5031MotorDriver.MaxCurrent)
					run = Trinamic5031MotorDriver.MaxCurrent;
				System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Configure currents: hold = " + hold + ", run = " + run);

				// Run goes into bits 8-12, hold into bits 0-4 and the constant 7 into bits 16-18;
				// hold 3 with run 16 gives 0x71003.
				uint holdRunCurrents = (uint)((((run & 0x1F) | 7 << 8) << 8) | (hold & 0x1F));

				int regconf = (mMotor == 0) ? 0x30 : 0x50;
				mController.Comms.WriteRegister((byte)regconf,holdRunCurrents);
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// Leaves the driver Closed, so Update returns at once until Open runs.
		/// </summary>
		internal Trinamic5031MotorDriver(Trinamic5031Controller controller,int motorIndex,bool switchIsLeft,bool switchActiveHigh) {
			mLock = new Object();
			mController = controller;
			mMotor = motorIndex;
			mHomingSecondAttempt = false;
			mPositioningReady = false;
			mFreerunDirAway = false;
			mSWModeBase = 0;
			mRampStat = 0;

			// Starts set, so a waiter on UpdateRequested lets Update run once without a prior
			// request.
			mUpdateRequested = new ManualResetEventSlim(true);

			mState = InternalState.Closed;
			mHasHomed = false;

			mTargetPos = 0;
			mLastPosition = 0;
			mSpeed = Trinamic5031MotorDriver.DefaultSpeed;
			mLastVelocity = 0;
			mLastSwitchActive = false;

			unchecked {
				// Packs the switch options into bits 2-4: bit 4 is set when the switch is not on
				// the left, and bits 2 and 3 both follow switchActiveHigh. Left with active-high
				// gives 0xC; right with active-low gives 0x10.
				mSWModeBase = (uint)(((((switchIsLeft ? 0 : 1) << 1) | (switchActiveHigh ? 1 : 0)) << 1 | (switchActiveHigh ? 1 : 0)) << 2);
			}
		}

		/// <summary>
		/// Stops the motor, writes the fixed configuration and table values, applies the default
		/// currents and enters Idle. It returns true on every path.
		/// </summary>
		internal bool Open() {
			var motorName = name;
			System.Console.WriteLine("TMC5031["+mController.Name+"][" + motorName + "]: " + "Init of " + motorName);
			lock(mLock) {
				ToStopHold();

				int rampCFGAddress = (mMotor == 0) ? 0x34 : 0x54;
				mController.Comms.WriteRegister((byte)(rampCFGAddress),mSWModeBase);
				GC.KeepAlive(this);

				// These constants are written unchanged for both motors; only the address bank
				// differs.
				int table0Address = (mMotor == 0) ? 0x60 : 0x70;
				mController.Comms.WriteRegister((byte)(table0Address),0xAAAAB554);
				GC.KeepAlive(this);

				int table1Address = (mMotor == 0) ? 0x61 : 0x71;
				mController.Comms.WriteRegister((byte)(table1Address),0x4A9554AA);
				GC.KeepAlive(this);

				int table2Address = (mMotor == 0) ? 0x62 : 0x72;
				mController.Comms.WriteRegister((byte)(table2Address),0x24492929);
				GC.KeepAlive(this);

				int table3Address = (mMotor == 0) ? 0x63 : 0x73;
				mController.Comms.WriteRegister((byte)(table3Address),0x10104222);
				GC.KeepAlive(this);

				int table4Address = (mMotor == 0) ? 0x64 : 0x74;
				mController.Comms.WriteRegister((byte)(table4Address),0xF8000000);
				GC.KeepAlive(this);

				int table5Address = (mMotor == 0) ? 0x65 : 0x75;
				mController.Comms.WriteRegister((byte)(table5Address),0xB5BB777D);
				GC.KeepAlive(this);

				int table6Address = (mMotor == 0) ? 0x66 : 0x76;
				mController.Comms.WriteRegister((byte)(table6Address),0x49295556);
				GC.KeepAlive(this);

				int table7Address = (mMotor == 0) ? 0x67 : 0x77;
				mController.Comms.WriteRegister((byte)(table7Address),0x80404222);
				GC.KeepAlive(this);

				int tableStartAddress = (mMotor == 0) ? 0x69 : 0x79;
				mController.Comms.WriteRegister((byte)(tableStartAddress),0x00F80001);
				GC.KeepAlive(this);

				int tableSelectAddress = (mMotor == 0) ? 0x68 : 0x78;
				mController.Comms.WriteRegister((byte)(tableSelectAddress),0xFFFF9A06);
				GC.KeepAlive(this);

				int chopperConfigAddress = (mMotor == 0) ? 0x6C : 0x7C;
				mController.Comms.WriteRegister((byte)(chopperConfigAddress),0x000101D5);
				GC.KeepAlive(this);

				int coolConfigAddress = (mMotor == 0) ? 0x6D : 0x7D;
				mController.Comms.WriteRegister((byte)(coolConfigAddress),0x00000000);
				GC.KeepAlive(this);

				// Calls back into the public method while holding mLock; Monitor is reentrant on
				// the same thread, so this doesn't block.
				ConfigureCurrents(Trinamic5031MotorDriver.DefaultHoldCurrent,Trinamic5031MotorDriver.DefaultRunCurrent);

				mState = InternalState.Idle;
				System.Console.WriteLine("TMC5031["+mController.Name+"][" + motorName + "]: " + "Init of " + motorName+" completed");
				GC.KeepAlive(this);
			}
			return true;
		}

		/// <summary>
		/// Stops the motor before marking it Closed, after which Update returns without touching
		/// registers.
		/// </summary>
		internal void Close() {
			lock(mLock) {
				ToStopHold();
				mState = InternalState.Closed;
			}
		}

		/// <summary>
		/// Runs under the caller's mLock. Before homing it drops the request without storing it.
		/// Once positioning is set up, it either finishes at once, when already at the target and
		/// not moving, or writes the target and enters PositioningMove. Otherwise it defers to
		/// PositioningSetup, whose handler calls back here.
		/// </summary>
		private void SetPositionInternal(int pos) {
			if(mHasHomed) {
				mTargetPos = pos;
				if(mPositioningReady) {
					int posReg = (mMotor == 0) ? 0x21 : 0x41;
					mLastPosition = (int)(ReadRegister((byte)posReg));
					// An equal position with no move running skips the write, and the next Update
					// still raises TargetPosReachedEvent.
					if(mState != InternalState.PositioningMove && mLastPosition == mTargetPos) {
						mState = InternalState.PositioningComplete;
					} else {
						System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Writing target " + mTargetPos + " (is now at " + mLastPosition + ")");
						int xtargetAddress = (mMotor == 0) ? 0x2D : 0x4D;
						// Negative targets go out as their two's-complement bit pattern, e.g. -1
						// becomes 0xFFFFFFFF.
						uint target = unchecked((uint)mTargetPos);
						mController.Comms.WriteRegister((byte)(xtargetAddress),target);
						GC.KeepAlive(this);
						mState = InternalState.PositioningMove;
					}					
				} else {
					mState = InternalState.PositioningSetup;
				}
				mUpdateRequested.Set();
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Acts only on a changed speed. It rewrites VMAX at once while moving or freerunning, and
		/// it forces setup before the next positioning so acceleration is recomputed from the new
		/// speed.
		/// </summary>
		private void SetSpeedInternal(int speed) {
			if(mSpeed != speed) {
				System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Setting new speed: " + speed);
				mSpeed = speed;
				if(mState == InternalState.PositioningMove || mState == InternalState.Freerun) {
					int vmaxAddress = (mMotor == 0) ? 0x27 : 0x47;
					uint vmax = unchecked((uint)mSpeed);
					mController.Comms.WriteRegister((byte)(vmaxAddress),vmax);
					GC.KeepAlive(this);
				}
				mPositioningReady = false;
			}
		}

		/// <summary>
		/// Runs one step under mLock. It returns 0 after a setup step, 20 while a move or freerun
		/// is being watched, and 100 when idle, closed or just finished.
		/// </summary>
		internal uint Update() {
			Monitor.Enter(mLock);
			// Reset comes first, so a request that arrives while this step runs sets the event
			// again and isn't lost.
			mUpdateRequested.Reset();
			if(mState == InternalState.Closed) {
				Monitor.Exit(mLock);
				GC.KeepAlive(this);
				return 100;
			}

			// The setup handlers read what they need themselves, so the cached status, position
			// and velocity keep their old values on those passes.
			if(mState != InternalState.HomingSetup && mState != InternalState.PositioningSetup) {
				int rampStatesAddress = (mMotor == 0) ? 0x35 : 0x55;
				mRampStat = ReadRegister((byte)(rampStatesAddress));
				mLastSwitchActive = ((mRampStat & 0x1) != 0);
				int posReg = (mMotor == 0) ? 0x21 : 0x41;
				mLastPosition = (int)(ReadRegister((byte)posReg));
				mLastVelocity = ReadVelocity();
			}

			switch(mState) {
				case InternalState.Closed :
				case InternalState.Idle : {
					Monitor.Exit(mLock);
					return 100;
				}
				case InternalState.HomingSetup : {
					HandleHomingSetup();
					Monitor.Exit(mLock);
					return 0;
				}
				case InternalState.HomingMoveAway : {
					HandleHomingMoveAway();
					Monitor.Exit(mLock);
					return 20;
				}
				case InternalState.HomingMoveHome : {
					HandleHomingMoveHome();
					Monitor.Exit(mLock);
					return 20;
				}
				case InternalState.HomingComplete : {
					mState = InternalState.Idle;
					Monitor.Exit(mLock);
					// Handlers run after Monitor.Exit, so the lock isn't held during them. This
					// event also fires when homing failed, so subscribers must check HasHomed.
					Action<Trinamic5031MotorDriver> handler = this.HomingCompletedEvent;
					if (handler != null) {
						handler(this);
					}
					return 100;
				}
				case InternalState.PositioningSetup : {
					HandlePositioningSetup();
					Monitor.Exit(mLock);
					return 0;
				}
				case InternalState.PositioningMove : {
					HandlePositioningMove();
					Monitor.Exit(mLock);
					return 20;
				}
				case InternalState.PositioningComplete : {
					mState = InternalState.Idle;
					Monitor.Exit(mLock);
					// Fires both for a finished move and for a target that needed no move.
					Action<Trinamic5031MotorDriver> handler = this.TargetPosReachedEvent;
					if (handler != null) {
						handler(this);
					}
					return 100;
				}
				// Freerun has no end condition here; it runs until Stop, SetFreerun, DoHoming,
				// Close or a new target changes the state.
				case InternalState.Freerun : {
					Monitor.Exit(mLock);
					return 20;
				}
			}
			Monitor.Exit(mLock);
			return 100;
		}

		internal ManualResetEventSlim UpdateRequested {
			get {
				return mUpdateRequested;
			}
		}

		/// <summary>
		/// Chooses the first homing move from the ramp status. On the switch (bit 0), or with a
		/// latch flag already set (bits 2-3, the LATCH-READY flags in DebugRAMPSTAT), it drives
		/// away. Otherwise it adds the 0x21 config bits and drives toward the switch.
		/// </summary>
		private void HandleHomingSetup() {
			ToStopHold();

			if((ReadRampStat() & 0x1) != 0) {
				System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Already at home, moving away.");
				int rampCFGAddress = (mMotor == 0) ? 0x34 : 0x54;
				mController.Comms.WriteRegister((byte)(rampCFGAddress),mSWModeBase);
				GC.KeepAlive(this);
				ToVelocityMode(10000,80000,true);
				mState = InternalState.HomingMoveAway;
			} else {
				// Adds bits 0 and 5 to the base config; Stop, the move-away branch and the end of
				// homing write mSWModeBase to clear them again.
				uint rampCFG = unchecked((uint)(mSWModeBase | 0x21));
				int rampCFGAddress = (mMotor == 0) ? 0x34 : 0x54;
				mController.Comms.WriteRegister((byte)(rampCFGAddress),rampCFG);
				GC.KeepAlive(this);
				
				// The latch flags are read after the config write, and a latch already set at this
				// point is treated as being at home.
				if((ReadRampStat() & 0xC) == 0) {
					System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Moving towards home.");
					ToVelocityMode(5000,(uint)mSpeed,false);
					mState = InternalState.HomingMoveHome;
				} else {
					System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Already at home (latch flicker), moving away.");
					int rampCFGAddress2 = (mMotor == 0) ? 0x34 : 0x54;
					mController.Comms.WriteRegister((byte)(rampCFGAddress2),mSWModeBase);
					GC.KeepAlive(this);
					ToVelocityMode(10000,80000,true);
					// Blocks the polling thread for 100 ms with mLock held before HomingMoveAway
					// is first checked.
					Thread.Sleep(100);
					mState = InternalState.HomingMoveAway;
				}
			}
		}

		/// <summary>
		/// Tests the cached status from Update. Once bit 0 clears, it stops and returns to
		/// HomingSetup, which then seeks the switch from this side.
		/// </summary>
		private void HandleHomingMoveAway() {
			if((mRampStat & 0x1) == 0) {
				ToStopHold();
				mState = InternalState.HomingSetup;
				System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "No longer at home.");
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Waits for a latch flag in the cached status, then for VZERO (0x400). It reads where the
		/// motor stopped and where the switch latched, and decides from the difference.
		/// </summary>
		private void HandleHomingMoveHome() {
			if((mRampStat & 0xC) != 0) {
				int timeout = 0;
				if((ReadRampStat() & 0x400) == 0) {
					do {
						// The count is tested before each sleep, capping the wait at 40 sleeps of
						// 50 ms. A disconnected link ends the wait early, and homing continues
						// with whatever is read next.
						if(timeout++ >= 40) break;
						Thread.Sleep(50);
					} while(!mController.Comms.IsDisconnected && (ReadRampStat() & 0x400) == 0);
				}

				int rampModeAddress = mMotor == 0 ? 0x20 : 0x40;
				mController.Comms.WriteRegister((byte)(rampModeAddress),3);
				GC.KeepAlive(this);

				int readRampPositionRegister = mMotor == 0 ? 0x21 : 0x41;
				int currentPosition = (int)ReadRegister((byte)readRampPositionRegister);
				int readRefSwitchPosition = mMotor == 0 ? 0x36 : 0x56;
				int switchPosition = (int)(ReadRegister((byte)(readRefSwitchPosition)));

				// The sign depends on which side of the latched point the motor stopped; only the
				// magnitude is tested next.
				long overshoot = switchPosition - currentPosition;

				System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Homing switch was hit (current pos: " + currentPosition + ", switch pos: " + switchPosition + " => overshoot: " + overshoot + ")");

				// With the switch latched at 5000, a stop at 5300 passes (|-300| < 1000), while a
				// stop at 6500 gives 1500 and takes the retry branch.
				if(Math.Abs(overshoot) < 1000) {
					// no big overshoot, just zero here then change to target position
					int updatePosition = mMotor == 0 ? 0x21 : 0x41;
					// Writing the negated overshoot as the current position makes the switch point
					// become zero. For example, a stop at 5300 with the switch latched at 5000
					// writes 300, so the motor then drives back to 0, which is the switch point.
					mController.Comms.WriteRegister((byte)(updatePosition),(uint)(-overshoot));
					GC.KeepAlive(this);

					int rampCFGAddress = (mMotor == 0) ? 0x34 : 0x54;
					mController.Comms.WriteRegister((byte)(rampCFGAddress),mSWModeBase);
					GC.KeepAlive(this);

					int readMotorPosition = mMotor == 0 ? 0x21 : 0x41;
					// Zero means the stop was exactly on the switch point, so no correction move
					// is needed.
					if(ReadRegister((byte)(readMotorPosition)) != 0) {
						// Slow correction move with amax 1000, vmax 50000 and dmax 1000, then a
						// wait for POS-REACHED (0x200) of up to 100 polls of 20 ms.
						ToPositioningMode(1000,50000,1000);
						int targetPosition = mMotor == 0 ? 0x2D : 0x4D;
						mController.Comms.WriteRegister((byte)(targetPosition),0);
						GC.KeepAlive(this);

						timeout = 0;
						if((ReadRampStat() & 0x200) == 0) {
							do {
								if(timeout++ >= 100) break;
								Thread.Sleep(20);
							} while(!mController.Comms.IsDisconnected && (ReadRampStat() & 0x200) == 0);
						}
					}
					ToStopHold();

					int readAfterCorrectionPosition = mMotor == 0 ? 0x21 : 0x41;
					mLastPosition = (int)(ReadRegister((byte)readAfterCorrectionPosition));
					System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Homing done, overshoot was: " + overshoot + ", pos is now: " + mLastPosition);

					mHasHomed = true;
					mState = InternalState.HomingComplete;
				} else if(!mHomingSecondAttempt) {
					// Overshoot too large: zero the position counter, clear the homing config bits
					// and run the whole sequence once more.
					int readMotorPosition = mMotor == 0 ? 0x21 : 0x41;
					mController.Comms.WriteRegister((byte)(readMotorPosition),0);
					GC.KeepAlive(this);

					int rampCFGAddress = (mMotor == 0) ? 0x34 : 0x54;
					mController.Comms.WriteRegister((byte)(rampCFGAddress),mSWModeBase);
					GC.KeepAlive(this);

					mHomingSecondAttempt = true;
					mState = InternalState.HomingSetup;
					System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Homing fail, trying one more time.");
				} else {
					// Second failure: HomingComplete is entered with HasHomed still false, so
					// later targets are ignored until homing runs again.
					int readMotorPosition = mMotor == 0 ? 0x21 : 0x41;
					mController.Comms.WriteRegister((byte)(readMotorPosition),0);
					GC.KeepAlive(this);

					int rampCFGAddress = (mMotor == 0) ? 0x34 : 0x54;
					mController.Comms.WriteRegister((byte)(rampCFGAddress),mSWModeBase);
					GC.KeepAlive(this);
					System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Homing failed.");
					mState = InternalState.HomingComplete;
				}
			}
		}

		/// <summary>
		/// Runs once per configuration. It stops, clears the homing config bits, and sets the
		/// target to the current position so that entering positioning mode leaves no distance to
		/// travel. It then enables positioning with acceleration and deceleration of speed/40.
		/// </summary>
		private void HandlePositioningSetup() {
			if(!mPositioningReady) {
				ToStopHold();

				int rampCFGAddress = (mMotor == 0) ? 0x34 : 0x54;
				mController.Comms.WriteRegister((byte)(rampCFGAddress),mSWModeBase);
				GC.KeepAlive(this);

				int readMotorPosition = mMotor == 0 ? 0x21 : 0x41;
				int pos = (int)(ReadRegister((byte)(readMotorPosition)));

				int targetPosition = mMotor == 0 ? 0x2D : 0x4D;
				mController.Comms.WriteRegister((byte)(targetPosition),(uint)(pos));
				GC.KeepAlive(this);

				System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Setting up positioning mode (pos is now " + pos + ")");
				ToPositioningMode((uint)(mSpeed / 40)
							,(uint)(mSpeed)
							,(uint)(mSpeed / 40));
				mPositioningReady = true;
			}
			// Calls back with mPositioningReady now true, which writes mTargetPos or finishes
			// immediately.
			SetPositionInternal(mTargetPos);
		}

		/// <summary>
		/// Bit 0x200 is POS-REACHED in DebugRAMPSTAT's naming; the value cached in this Update pass
		/// is tested.
		/// </summary>
		private void HandlePositioningMove() {
			if((mRampStat & 0x200) != 0) {
				mState = InternalState.PositioningComplete;
				System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Position reached (target: " + mTargetPos + ", actual: " + mLastPosition + ")");
			}
			GC.KeepAlive(this);
		}

		private uint ReadRampStat() {
			int rampStatesAddress = (mMotor == 0) ? 0x35 : 0x55;
			return unchecked(ReadRegister((byte)(rampStatesAddress)));
		}

		private uint ReadDrvStatus() {
			int statusAddress = (mMotor == 0) ? 0x6F : 0x7F;
			return unchecked(ReadRegister((byte)(statusAddress)));
		}

		private int ReadPosition()
		{
			int readPosition = (mMotor == 0) ? 0x21 : 0x41;
			return (int)(ReadRegister((byte)(readPosition)));
		}

		/// <summary>
		/// The register holds a 24-bit two's-complement value, with bit 23 marking a negative.
		/// 0x00FFFFFE gives -1 - 1 = -2, and 0x00800000 gives -8388608.
		/// </summary>
		private int ReadVelocity() {
			int velocityAddress = (mMotor == 0) ? 0x22 : 0x42;
			uint rawVelocity = ReadRegister((byte)(velocityAddress));
			if((rawVelocity & 0x00800000) != 0) {
				return -1 - (~(int)rawVelocity & 0x007FFFFF);
			} else {
				return (int)rawVelocity;
			}
		}

		/// <summary>
		/// Stops by setting VMAX to 0 in ramp mode 1, waits for the STANDSTILL flag (0x80000000),
		/// then switches to ramp mode 3. On timeout or disconnect it switches anyway.
		/// </summary>
		private void ToStopHold() {
			int vMaxAddress = mMotor == 0 ? 0x27 : 0x47;
			mController.Comms.WriteRegister((byte)(vMaxAddress),0);
			GC.KeepAlive(this);

			int rampMode2 = mMotor == 0 ? 0x20 : 0x40;
			mController.Comms.WriteRegister((byte)(rampMode2),1);
			GC.KeepAlive(this);
			
			// wait up to 2 seconds for standstill
			int timeout = 0;
			if((ReadDrvStatus() & 0x80000000) == 0) {
				do {
					if(timeout++ >= 100) break;
					Thread.Sleep(20);
				} while(!mController.Comms.IsDisconnected && (ReadDrvStatus() & 0x80000000) == 0);
			}

			int rampMode3 = mMotor == 0 ? 0x20 : 0x40;
			mController.Comms.WriteRegister((byte)(rampMode3),3);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Writes every ramp parameter for a velocity move with zero start speed, then writes the
		/// ramp mode last: 1 when positive, 2 otherwise.
		/// </summary>
		private void ToVelocityMode(uint amax,uint vmax,bool positive) {
			// clamp acceleration to max value
			amax = Math.Min(amax
						   ,65535u);
			// clamp velocity to max value
			vmax = Math.Min(vmax
						   ,8388096u);

			System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Velocity mode: amax = " + amax + ", vmax = " + vmax);

			int vStart = mMotor == 0 ? 0x23 : 0x43;
			mController.Comms.WriteRegister((byte)vStart,0);
			GC.KeepAlive(this);

			int a1Address = mMotor == 0 ? 0x24 : 0x44;
			mController.Comms.WriteRegister((byte)a1Address,0);
			GC.KeepAlive(this);

			int v1Address = mMotor == 0 ? 0x25 : 0x45;
			mController.Comms.WriteRegister((byte)v1Address,0);
			GC.KeepAlive(this);

			int aMaxAddress = mMotor == 0 ? 0x26 : 0x46;
			mController.Comms.WriteRegister((byte)aMaxAddress,amax);
			GC.KeepAlive(this);

			int vMaxAddress = mMotor == 0 ? 0x27 : 0x47;
			mController.Comms.WriteRegister((byte)vMaxAddress,vmax);
			GC.KeepAlive(this);

			int dMaxAddress = mMotor == 0 ? 0x28 : 0x48;
			mController.Comms.WriteRegister((byte)dMaxAddress,0);
			GC.KeepAlive(this);

			int d1Address = mMotor == 0 ? 0x2A : 0x4A;
			mController.Comms.WriteRegister((byte)d1Address,1);
			GC.KeepAlive(this);

			int vStop = mMotor == 0 ? 0x2B : 0x4B;
			mController.Comms.WriteRegister((byte)vStop,1);
			GC.KeepAlive(this);

			int zeroWaitAddress = mMotor == 0 ? 0x2C : 0x4C;
			mController.Comms.WriteRegister((byte)zeroWaitAddress,0);
			GC.KeepAlive(this);

			uint rampMode = unchecked((!positive) ? 2u : 1u);
			int rampModeAddress = mMotor == 0 ? 0x20 : 0x40;
			mController.Comms.WriteRegister((byte)(rampModeAddress),rampMode);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Sets a start speed of 20000 and a stop speed of 20001 with the given clamped limits,
		/// then writes ramp mode 0 last, after all parameters are in place.
		/// </summary>
		private void ToPositioningMode(uint amax,uint vmax,uint dmax) {
			// clamp acceleration to max value
			amax = Math.Min(amax
						   ,65535u);
			// clamp velocity to max value
			vmax = Math.Min(vmax
						   ,8388096u);
			// clamp deceleration to max value
			dmax = Math.Min(dmax
						   ,65535u);

			System.Console.WriteLine("TMC5031["+mController.Name+"][" + name + "]: " + "Positioning mode: amax = " + amax + ", vmax = " + vmax + ", dmax = " + dmax);

			int vStart = mMotor == 0 ? 0x23 : 0x43;
			mController.Comms.WriteRegister((byte)vStart,20000);
			GC.KeepAlive(this);

			int a1Address = mMotor == 0 ? 0x24 : 0x44;
			mController.Comms.WriteRegister((byte)a1Address,0);
			GC.KeepAlive(this);

			int v1Address = mMotor == 0 ? 0x25 : 0x45;
			mController.Comms.WriteRegister((byte)v1Address,0);
			GC.KeepAlive(this);

			int aMaxAddress = mMotor == 0 ? 0x26 : 0x46;
			mController.Comms.WriteRegister((byte)aMaxAddress,amax);
			GC.KeepAlive(this);

			int vMaxAddress = mMotor == 0 ? 0x27 : 0x47;
			mController.Comms.WriteRegister((byte)vMaxAddress,vmax);
			GC.KeepAlive(this);

			int dMaxAddress = mMotor == 0 ? 0x28 : 0x48;
			mController.Comms.WriteRegister((byte)dMaxAddress,dmax);
			GC.KeepAlive(this);

			int d1Address = mMotor == 0 ? 0x2A : 0x4A;
			mController.Comms.WriteRegister((byte)d1Address,1);
			GC.KeepAlive(this);

			int vStop = mMotor == 0 ? 0x2B : 0x4B;
			mController.Comms.WriteRegister((byte)vStop,20001);
			GC.KeepAlive(this);

			int zeroWaitAddress = mMotor == 0 ? 0x2C : 0x4C;
			mController.Comms.WriteRegister((byte)zeroWaitAddress,0);
			GC.KeepAlive(this);

			int rampModeAddress = mMotor == 0 ? 0x20 : 0x40;
			mController.Comms.WriteRegister((byte)(rampModeAddress),0);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Pass-through to the controller's Comms that every register read in this class goes
		/// through; most writes call Comms directly instead of the WriteRegister helper.
		/// </summary>
		private uint ReadRegister(byte address) {
			uint result = mController.Comms.ReadRegister(address);
			GC.KeepAlive(this);
			return result;
		}

		private void WriteRegister(byte address,uint data) {
			mController.Comms.WriteRegister(address,data);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Builds a space-prefixed list of flag names, highest bit first; 0x201 yields "
		/// POS-REACHED LEFT-SWITCH".
		/// </summary>
		private string DebugRAMPSTAT(uint rampstat) {
			string result = "";
			if((rampstat & 0x800) != 0) {
				result = (result + " ZEROWAITACT");
			}
			if((rampstat & 0x400) != 0) {
				result = (result + " VZERO");
			}
			if((rampstat & 0x200) != 0) {
				result = (result + " POS-REACHED");
			}
			if((rampstat & 0x100) != 0) {
				result = (result + " VEL-REACHED");
			}
			if((rampstat & 0x80) != 0) {
				result = (result + " EVENT-POS-REACHED");
			}
			if((rampstat & 0x20) != 0) {
				result = (result + " STOP-ON-RIGHT");
			}
			if((rampstat & 0x10) != 0) {
				result = (result + " STOP-ON-LEFT");
			}
			if((rampstat & 0x8) != 0) {
				result = (result + " LATCH-RIGHT-READY");
			}
			if((rampstat & 0x4) != 0) {
				result = (result + " LATCH-LEFT-READY");
			}
			if((rampstat & 0x2) != 0) {
				result = (result + " RIGHT-SWITCH");
			}
			if((rampstat & 0x1) != 0) {
				result = (result + " LEFT-SWITCH");
			}
			GC.KeepAlive(this);
			return result;
		}

		/// <summary>
		/// STALLGUARD is reported only when STANDSTILL is clear, so 0x81000000 gives just "
		/// STANDSTILL".
		/// </summary>
		private string DebugDRVSTATUS(uint status) {
			string result = "";
			uint standstill;
			if((standstill = (status & 0x80000000)) != 0) {
				result = (result + " STANDSTILL");
			}
			if(standstill == 0 && ((status & 0x01000000) != 0)) {
				result = (result + " STALLGUARD");
			}
			GC.KeepAlive(this);
			return result;
		}
	} // end of class Trinamic5031MotorDriver
} // end of namespace RENRIVAN.Hardware.Trinamic5031
